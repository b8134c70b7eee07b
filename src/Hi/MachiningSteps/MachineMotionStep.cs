using System;
using App.Motion;
using App.Selection;
using DrameLio;
using Hi.Common;
using Hi.Geom;
using Hi.Milling.FluteContours;
using NormeTo;

namespace Hi.MachiningSteps;

/// <summary>
/// The kinematic part of a machining step: the tool, the time span, the spindle, coolant and feed
/// state, the machine axis values and the tool poses on workpiece geometry.
/// </summary>
public class MachineMotionStep
{
    public MachineMotionStep() { }

    public MachineMotionStep(MachineMotionStep src)
    {
        ToolId = src.ToolId;
        BeginTimecode = src.BeginTimecode;
        EndTimecode = src.EndTimecode;
        SpindleSpeed_radds = src.SpindleSpeed_radds;
        SpindleDirection = src.SpindleDirection;
        CoolantMode = src.CoolantMode;
        IsRapid = src.IsRapid;
        Feedrate_mmds = src.Feedrate_mmds;
        ActualTipFeedrate_mmds = src.ActualTipFeedrate_mmds;
        McValues = src.McValues;
        SeqOnWorkpieceGeomCoordinate = src.SeqOnWorkpieceGeomCoordinate;
        CdnTransformWorkpieceGeomToToolRunning = src.CdnTransformWorkpieceGeomToToolRunning;
        ProgramZeroLegs = src.ProgramZeroLegs;
    }

    public int ToolId { get; init; }
    public TimeSpan BeginTimecode { get; init; }
    public TimeSpan EndTimecode { get; init; }
    public TimeSpan StepDuration => EndTimecode - BeginTimecode;

    public double SpindleSpeed_radds { get; init; }
    public double SpindleSpeed_rpm => MathUtil.Convert_radds_To_rpm(SpindleSpeed_radds);
    public double SpindleSpeed_cycleds => SpindleSpeed_radds / (2 * Math.PI);
    public SpindleDirection SpindleDirection { get; init; }
    public SpindleDirection GetSpindleDirection() => SpindleDirection;
    public CoolantMode CoolantMode { get; init; }

    public bool IsRapid { get; init; }
    /// <summary>Commanded feedrate [mm/s].</summary>
    public double Feedrate_mmds { get; init; }
    /// <summary>Tool-tip travel over the step duration [mm/s]; the commanded feedrate when the travel is not known.</summary>
    public double ActualTipFeedrate_mmds { get; init; }

    /// <summary>Machine axis values in the order of the chain's McCodes.</summary>
    public double[]? McValues { get; init; }
    /// <summary>The (pre, cur) tool poses on workpiece-geometry coordinates.</summary>
    public SeqPair<mat4d_t>? SeqOnWorkpieceGeomCoordinate { get; init; }
    public mat4d_t CdnTransformWorkpieceGeomToToolRunning { get; init; } = mat4d_t.Idt;
    public ProgramZeroLegs ProgramZeroLegs { get; init; } = ProgramZeroLegs.Identity;

    public mat4d_t CdnTransformToolRunningToWorkpieceGeom => CdnTransformWorkpieceGeomToToolRunning.GetInverse();
    public mat4d_t CdnTransformToolRunningToProgram => CdnTransformToolRunningToWorkpieceGeom * ProgramZeroLegs.WorkpieceGeomToProgramZeroMat4d;

    public SeqPair<mat4d_t>? SeqOnToolRunningCoordinate => SeqOnWorkpieceGeomCoordinate is { } s
        ? new SeqPair<mat4d_t>(s.pre * CdnTransformWorkpieceGeomToToolRunning, s.cur * CdnTransformWorkpieceGeomToToolRunning)
        : null;

    /// <summary>Unit direction of the tip move on workpiece geometry; zero for no move.</summary>
    public vec3d_t MovingDirectionOnWorkpieceGeomCoordinate
    {
        get
        {
            if (SeqOnWorkpieceGeomCoordinate is not { } s)
                return new vec3d_t(0, 0, 0);
            NativeMotionApi.MotionStepMove(s.pre, s.cur, ProgramZeroLegs.ProgramZeroToWorkpieceGeomMat4d, out _, out _, out _, out var direction);
            return direction;
        }
    }

    public double CyclePeriod_s => NativeMotionApi.MotionStepCyclePeriodS(SpindleSpeed_radds);

    public double GetToothArcDuration_s(IGetFluteNum? tool)
        => NativeMotionApi.MotionStepToothArcDurationS(SpindleSpeed_radds, Math.Max(tool?.GetFluteNum() ?? 1, 1));

    public double GetFeedPerTooth_mm(IMachiningTool? tool)
        => NativeMotionApi.MotionStepFeedPerToothMm(ActualTipFeedrate_mmds, SpindleSpeed_radds, tool?.GetFluteNum() ?? 0);

    /// <summary>The chip thickness the tool's physics pack resolves as its least uncut chip (mm); NaN without a pack.</summary>
    internal static double A(IMachiningTool? tool, Hi.Milling.MillingTools.MillingToolPhysicsPack? pack)
        => pack?.MinimumUncutChipThickness_mm ?? double.NaN;

    public IMachiningTool? GetMachiningTool(MachiningToolHouse? house)
        => house != null && house.TryGetValue(ToolId, out var tool) ? tool : null;

    /// <summary>The tool poses of the tooth pass ending at the step end (one tooth-arc duration long) on the tool-running frame <paramref name="transform"/>.</summary>
    public SeqPair<mat4d_t> GetPreAndCurTransformWorkpieceGeomToToolRunning(IGetFluteNum? tool, in mat4d_t transform)
    {
        var seq = SeqOnWorkpieceGeomCoordinate ?? new SeqPair<mat4d_t>(mat4d_t.Idt, mat4d_t.Idt);
        var noCl = new dvec3d_t(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
        NativeMotionApi.MotionStepToothSeqOnToolRunningByFrame(seq.pre, seq.cur, noCl, GetToothArcDuration_s(tool), transform, StepDuration.TotalSeconds, out var pre, out var cur);
        return new SeqPair<mat4d_t>(pre, cur);
    }

    /// <summary>The step's frame changes as the native step processor gives them: MatA workpiece geometry to tool running, MatB the reverse, MatD/MatC the tooth pass and ScalarD its duration.</summary>
    internal MachiningNative.StepSegment ToStepSegment(IMachiningTool? tool)
    {
        var tooth = GetPreAndCurTransformWorkpieceGeomToToolRunning(tool, CdnTransformWorkpieceGeomToToolRunning);
        return new MachiningNative.StepSegment
        {
            MatA = CdnTransformWorkpieceGeomToToolRunning,
            MatB = CdnTransformToolRunningToWorkpieceGeom,
            MatC = tooth.cur,
            MatD = tooth.pre,
            ScalarD = GetToothArcDuration_s(tool),
        };
    }

    /// <summary>Tool-tip travel over the duration; <paramref name="fallback_mmds"/> when a pose or the duration is missing.</summary>
    internal static double MeasureTipFeedrate_mmds(SeqPair<mat4d_t>? seq, TimeSpan duration, double fallback_mmds)
    {
        var pre = seq?.pre.Trans ?? default;
        var cur = seq?.cur.Trans ?? default;
        return NativeMotionApi.MotionStepMeasureActualTipFeedrateMmds(pre, seq != null ? 1 : 0, cur, seq != null ? 1 : 0, duration.Ticks, 1, fallback_mmds);
    }
}
