/*
 * Turns one linear move given in polar interpolation coordinates into machine XYZABC steps. The
 * constructor captures the machine pose before the move, the program start and end points, a Z
 * offset and the polar axis pairing. Step generation runs through ActBuilders with
 * GetActMcXyzabcSteps_Internal as the generator, and BuildNativeArgs packs the same state into a
 * native block.
 */
using DrameLio.Args;
using DrameLio.MachiningMotionResolutionUtils;
using Hi.Geom;
using Hi.Common;
using System;
using System.Collections.Generic;
using App.Motion;
using App.Selection;
using App.Localization;

namespace DrameLio.Acts;

public class ActMcPolarLinearContour : IActDuration, IActMcXyzabcContour, IMcXyzabcStepSource
{
    #region Accessor

    /// <summary>
    /// Machine pose before the move: its Point is the base for every step's position, and its
    /// Normal supplies the starting rotary angle and the base for ComposeAbc.
    /// </summary>
    private dvec3d_t preMcXyzabc_rad;

    private double zCoordinateOffset;

    internal dvec3d_t GetPreMcXyzabc() => preMcXyzabc_rad;

    /// <summary>
    /// pre is the program point where the move starts, cur where it ends.
    /// </summary>
    public SeqPair<vec3d_t> ProgramPolarXczSeq { get; set; }

    public TimeSpan ActDuration { get; set; }

    internal double GetZCoordinateOffset() => zCoordinateOffset;

    public PolarModeDirEnum PolarDir { get; }

    #endregion

    public ActMcPolarLinearContour(
        dvec3d_t preMcXyzabc_rad,
        SeqPair<vec3d_t> programPolarXczSeq,
        TimeSpan duration,
        double zCoordinateOffset,
        PolarModeDirEnum polarDir = PolarModeDirEnum.XC)
    {
        this.preMcXyzabc_rad = preMcXyzabc_rad;
        ProgramPolarXczSeq = programPolarXczSeq;
        ActDuration = duration;
        this.zCoordinateOffset = zCoordinateOffset;
        PolarDir = polarDir;
    }

    /// <summary>
    /// Passes no resolution state; the interface method below is otherwise identical and forwards
    /// the caller's resolutionState.
    /// </summary>
    public IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength, Action<object> coordinateConversionFailedAction)
        => ActBuilders.BuildXyzabcSteps(this, null, false, null, ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction,
            () => GetActMcXyzabcSteps_Internal(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), null);

    IEnumerable<ActMcXyzabcStep> IMcXyzabcStepSource.GenerateMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength, Action<object> coordinateConversionFailedAction, ResolutionState resolutionState)
        => ActBuilders.BuildXyzabcSteps(this, null, false, null, ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction,
            () => GetActMcXyzabcSteps_Internal(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), resolutionState);

    #region native args

    /// <summary>
    /// Puts the pre pose into Points, program start and end into the first two Normals slots, the Z
    /// offset into Feedrate and the polar pairing into ActKind.
    /// </summary>
    internal CoreInterop.ExpansionAct BuildNativeArgs()
    {
        var act = ActConverter.CreateBlock(ProfileCode.Option37, ActDuration.Ticks);
        UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref act.Points) = GetPreMcXyzabc();
        UnsafeSpans.AsRef<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals) = ProgramPolarXczSeq.pre;
        UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 1) = ProgramPolarXczSeq.cur;
        act.Feedrate = GetZCoordinateOffset();
        act.ActKind = (int)PolarDir;
        return act;
    }

    #endregion

    #region action=act move

    private IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps_Internal(
        IMachiningMotionResolution ncResolution,
        double spindleMountToToolTipLength,
        Action<object> coordinateConversionFailedAction)
    {
        // Zero steps gives an empty sequence and keeps the division below from using a zero
        // divisor.
        var stepNum = ActUtil.GetStepNumOnPolarInterpolationMode(ProgramPolarXczSeq, ncResolution);
        if (stepNum == 0) yield break;

        // Each step gets an equal share, for example 100 ms over 4 steps gives 25 ms per step.
        var stepDuration = ActDuration / stepNum;

        var polarDefDim = PolarPairDef.FromMode(PolarDir);

        // These hold the previous step's program point and rotary angle, starting from the move's
        // start, so each conversion continues from the last.
        var destXc = ProgramPolarXczSeq.pre;
        var destRotary_rad = polarDefDim.GetRotary_rad(GetPreMcXyzabc().Normal);
        for (int i = 1; i <= stepNum; i++)
        {
            // The fraction runs from 1/stepNum to 1, so the start is not emitted and the last step
            // lands on cur; 4 steps give 0.25, 0.5, 0.75, 1. The double cast stops integer
            // truncation.
            var interpoledCc = MathUtil.Interpolate(ProgramPolarXczSeq.pre, ProgramPolarXczSeq.cur, (double)i / stepNum);
            var xcCc = MechNcUtil.GetNoInterpolationOrdinaryProgramXcz_rad(interpoledCc, destRotary_rad, destXc);

            yield return new ActMcXyzabcStep(new dvec3d_t(polarDefDim.ComposePoint(xcCc.X, xcCc.Z + GetZCoordinateOffset(), GetPreMcXyzabc().Point),
                polarDefDim.ComposeAbc(xcCc.Y, GetPreMcXyzabc().Normal)), stepDuration);
            destXc = interpoledCc;
            destRotary_rad = xcCc.Y;
        }
    }
    #endregion

    #region text I/O

    public override string ToString() => $"{StringTable.acD()}{StringTable.ga()}{ProgramPolarXczSeq.pre.ToString(StringTable.CachedString943()).PadRight(26)}{StringTable.CachedText96()}{ProgramPolarXczSeq.cur.ToString(StringTable.CachedString943()).PadRight(26)}{StringTable.CachedText96()}{ActDuration}{StringTable.CachedText110()}";
    #endregion
}
