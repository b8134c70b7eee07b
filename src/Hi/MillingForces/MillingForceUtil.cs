/*
 * Computes milling force for one machine motion step by collecting cutter geometry,
 * workpiece-to-tool transforms, feed and spindle data and a physics pack, then passing them to
 * native routines in MillingNative. The public and internal GetMillingFoce overloads fill in
 * defaults and chain down to the widest one: a zero native handle, no matrix, no step segment, no
 * payload and no truncation table. The widest overload either repairs a result from a native
 * handle plus payload, or computes a fresh result with an optional chip truncation table copied
 * into a native buffer. A separate overload searches for a rotation index, and another method
 * gives cutter beam compliance in mm per N.
 */
using System;
using App.Motion;
using App.Selection;
using Hi.Common;
using Hi.Geom;
using NormeTo;
using Hi.MachiningSteps;
using Hi.MillingForces.Fittings;
using Hi.Milling;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.Milling.FluteContours;
using Hi.Milling.MillingTools;
using DrameLio;

namespace Hi.MillingForces;

/// <summary>
/// 铣削力类静态工具类
/// </summary>
public static class MillingForceUtil
{
    /// <summary>
    /// 计算铣削力.
    /// </summary>
    /// <param name="trialClippingHeight_mm">试切高度，毫米.</param>
    /// <param name="enableCalculatingReliefColliding">计算铣削力时是否计算碰撞.</param>
    public static void GetMillingFoce(ICuttingPara millingPara, IMachiningTool millingTool, MachineMotionStep machineStep,
        LayerMillingEngagement engagement, out MillingForceBrief brief, out MillingForceLuggage luggage,
        double trialClippingHeight_mm, bool enableCalculatingReliefColliding, int rotationDivisionNum,
        MillingToolPhysicsPack? physicsPack = null)
    {
        // Passes a zero native handle and no matrix, so this goes through the next internal
        // overload and always ends in compute mode, never repair mode.
        GetMillingFoce(millingPara, millingTool, machineStep, engagement, out brief, out luggage, trialClippingHeight_mm,
            enableCalculatingReliefColliding, rotationDivisionNum, physicsPack, 0, null);
    }

    public static void GetMillingFoce(ICuttingPara millingPara, IMachiningTool millingTool, MachineMotionStep machineStep,
        LayerMillingEngagement engagement, out MillingForceBrief brief, out MillingForceLuggage luggage,
        double trialClippingHeight_mm, bool enableCalculatingReliefColliding, int rotationDivisionNum,
        MillingToolPhysicsPack? physicsPack,
        ChipTruncationTable? chipTruncation)
    {
        // Calls the widest overload directly with no handle, matrix, segment or payload, and
        // discards the payload buffer and trial clipping height outputs.
        GetMillingFoce(millingPara, millingTool, machineStep, engagement, out brief, out luggage, trialClippingHeight_mm,
            enableCalculatingReliefColliding, rotationDivisionNum, physicsPack, 0, null, null, null, chipTruncation,
            out _,
            out _);
    }

    internal static void GetMillingFoce(ICuttingPara millingPara, IMachiningTool millingTool,
        MachineMotionStep machineStep,
        LayerMillingEngagement engagement, out MillingForceBrief brief, out MillingForceLuggage luggage,
        double trialClippingHeight_mm, bool enableCalculatingReliefColliding, int rotationDivisionNum,
        MillingToolPhysicsPack? physicsPack, nint nativeHandle,
        mat4d_t? mat = null, MachiningNative.StepSegment? stepSegment = null)
    {
        // Adds a null payload, so repair mode stays off even when nativeHandle is non-zero.
        GetMillingFoce(millingPara, millingTool, machineStep, engagement, out brief, out luggage, trialClippingHeight_mm,
            enableCalculatingReliefColliding, rotationDivisionNum, physicsPack, nativeHandle, mat, stepSegment, null, out _, out _);
    }

    internal static void GetMillingFoce(ICuttingPara millingPara, IMachiningTool millingTool,
        MachineMotionStep machineStep,
        LayerMillingEngagement engagement, out MillingForceBrief brief, out MillingForceLuggage luggage,
        double trialClippingHeight_mm, bool enableCalculatingReliefColliding, int rotationDivisionNum,
        MillingToolPhysicsPack? physicsPack, nint nativeHandle,
        mat4d_t? mat, MachiningNative.StepSegment? stepSegment, MillingNative.EngagementPayload? port,
        out byte[]? portBuffer,
        out double? trialClippingHeight_mm_t)
    {
        GetMillingFoce(millingPara, millingTool, machineStep, engagement, out brief, out luggage, trialClippingHeight_mm,
            enableCalculatingReliefColliding, rotationDivisionNum, physicsPack, nativeHandle, mat, stepSegment, port, null,
            out portBuffer, out trialClippingHeight_mm_t);
    }

    internal static void GetMillingFoce(ICuttingPara millingPara, IMachiningTool millingTool,
        MachineMotionStep machineStep,
        LayerMillingEngagement engagement, out MillingForceBrief brief, out MillingForceLuggage luggage,
        double trialClippingHeight_mm, bool enableCalculatingReliefColliding, int rotationDivisionNum,
        MillingToolPhysicsPack? physicsPack, nint nativeHandle,
        mat4d_t? mat, MachiningNative.StepSegment? stepSegment, MillingNative.EngagementPayload? port, ChipTruncationTable? chipTruncation,
        out byte[]? portBuffer,
        out double? trialClippingHeight_mm_t)
    {
        // All outputs are cleared first, so every early return below leaves them null.
        brief = null;
        luggage = null;
        portBuffer = null;
        trialClippingHeight_mm_t = null;
        ArgumentOutOfRangeException.ThrowIfLessThan(rotationDivisionNum, 1);
        // A truncation table is tied to the number of rotation steps it was built for, so a table
        // built for 36 divisions with rotationDivisionNum 72 is rejected here.
        if (chipTruncation != null && chipTruncation.RotationDivisionNum != rotationDivisionNum)
        {
            throw new ArgumentException(
                $"ChipTruncationTable.RotationDivisionNum ({chipTruncation.RotationDivisionNum}) does not match rotationDivisionNum ({rotationDivisionNum}",
                nameof(chipTruncation));
        }

        // Repair mode needs both a live native handle and a payload; with either missing, the
        // method computes from the engagement instead.
        var repairTool = nativeHandle != 0
                         && port != null;
        // A non-milling cutter is not an error; the caller just gets null brief and luggage.
        if (millingTool.Cutter is not MillingCutter millingCutter)
        {
            return;
        }

        // The Rz value falls back to 0 when the shaper profile is not an APT profile or has no APT
        // data.
        var generalApt = (millingCutter.ShaperProfile as AptProfile)?.Apt?.GetGeneralApt();
        var profileRz_mm = generalApt != null
            ? GeneralApt.SelfAgreeingRz_mm(generalApt.Rr_mm, generalApt.Rc_mm, generalApt.Alpha_rad)
            : 0;
        SeqPair<mat4d_t> transforms;
        double arcDuration_s;
        // A step segment supplies both transforms and the tooth arc duration and takes precedence;
        // otherwise mat, if given, replaces the step's current transform before the previous and
        // current pair is derived.
        if (stepSegment != null)
        {
            var segment = stepSegment.Value;
            transforms = new SeqPair<mat4d_t>(segment.MatD, segment.MatC);
            arcDuration_s = segment.ScalarD;
        }
        else
        {
            var transform = mat ?? machineStep.CdnTransformWorkpieceGeomToToolRunning;
            transforms = machineStep.GetPreAndCurTransformWorkpieceGeomToToolRunning(millingTool, in transform);
            arcDuration_s = machineStep.GetToothArcDuration_s(millingTool);
        }

        var fluting = millingCutter.Fluting;
        // The pack's minimum uncut chip thickness is reused only when the pack was built for this
        // same parameter set and tool; otherwise the cutter computes it from millingPara.
        var clippingHeight_mm = physicsPack != null
                                && physicsPack.Para == millingPara
                                && physicsPack.Tool == millingTool
            ? physicsPack.MinimumUncutChipThickness_mm
            : millingCutter.GetMinimumUncutChipThickness_mm(millingPara);
        brief = null;
        luggage = null;
        // Without an engagement only repair mode has input to work from, so compute mode returns
        // here with null outputs.
        if (engagement == null && !repairTool)
        {
            return;
        }

        // These checks run before any native call so that NaN feed or speed and a stopped spindle
        // fail with a clear message.
        if (double.IsNaN(machineStep.ActualTipFeedrate_mmds))
        {
            throw new Exception("Tip feedrate is NaN.");
        }

        if (double.IsNaN(machineStep.SpindleSpeed_radds))
        {
            throw new Exception("Spindle speed is NaN.");
        }

        if (!NumericUtil.IsRotating(machineStep.SpindleDirection))
        {
            throw new Exception("No spindle direction.");
        }

        if (fluting == null)
        {
            throw new Exception("No fluting.");
        }

        // A null parameter set returns quietly with null outputs after the step checks have
        // passed.
        if (millingPara == null)
        {
            return;
        }


        // A supplied pack is reused only if both its Para and Tool are set and match; otherwise
        // the factory provides one, which may be null.
        var pack = physicsPack is {Para: {} para2, Tool: {} tool2}
                   && para2 == millingPara
                   && tool2 == millingTool
            ? physicsPack
            : PhysicsPackFactory.GetOrBuild(millingTool, millingPara);
        // A null pack skips both native paths and falls to the final check below.
        if (pack != null)
        {
            if (repairTool)
            {
                // The payload's luggage byte count tells the native side how much stored data to
                // rebuild from; the spindle direction is reduced to a clockwise flag.
                if (
                    MillingNative.TryRepairMillingForce(
                        pack, millingCutter, millingPara, nativeHandle,
                        port!.ReadLuggageByteCount(), profileRz_mm, ((IGetZrList) millingCutter.ShaperProfile)?.GetZrList(),
                        transforms.pre, transforms.cur, arcDuration_s,
                        machineStep.ActualTipFeedrate_mmds, machineStep.SpindleSpeed_radds,
                        machineStep.SpindleDirection == SpindleDirection.ClockWise,
                        trialClippingHeight_mm, enableCalculatingReliefColliding, clippingHeight_mm,
                        rotationDivisionNum,
                        out brief, out luggage, out var trialClippingHeight_mm_s,
                        out portBuffer))
                {
                    // Only repair mode reports the trial clipping height actually used, and it
                    // does not set the engaged edge height.
                    trialClippingHeight_mm_t = trialClippingHeight_mm_s;
                    return;
                }
            }
            else
            {
                // A zero pointer tells the native compute call that no truncation table applies.
                nint truncationPtr = nint.Zero;
                if (chipTruncation != null)
                {
                    var bytes = chipTruncation.ToBytes();
                    truncationPtr = MillingNative.ChipTruncationNewByBytes(bytes, bytes.Length);
                    if (truncationPtr == nint.Zero)
                        throw new InvalidOperationException("Failed to allocate ChipTruncationTable native buffer.");
                }

                // The finally block frees the native table whether the compute call succeeds,
                // fails or throws, so the buffer never outlives this call.
                try
                {
                    if (
                        MillingNative.TryComputeMillingForceWithTruncation(
                            pack, millingCutter, millingPara, engagement, transforms.pre, transforms.cur, arcDuration_s,
                            machineStep.ActualTipFeedrate_mmds, machineStep.SpindleSpeed_radds,
                            machineStep.SpindleDirection == SpindleDirection.ClockWise,
                            trialClippingHeight_mm, enableCalculatingReliefColliding, clippingHeight_mm,
                            rotationDivisionNum, nativeHandle,
                            nint.Zero, truncationPtr, nint.Zero, out brief, out luggage))
                    {
                        // Edge height is set only after a successful compute, because it needs the
                        // brief the native call filled.
                        SetEngagedEdgeHeightFromToolTip_mm(brief, millingCutter, engagement, trialClippingHeight_mm,
                            transforms, profileRz_mm);
                        return;
                    }
                }
                finally
                {
                    if (truncationPtr != nint.Zero) MillingNative.ChipTruncationDelete(truncationPtr);
                }
            }
        }

        // Reaching here with no engagement implies repair mode, since compute mode returned
        // earlier; an empty payload means nothing to rebuild, so null outputs are returned instead
        // of an error.
        if (engagement == null && !(repairTool && port!.HasLuggage()))
        {
            return;
        }

        throw new InvalidOperationException("Failed to compiling native code.");
    }

    /// <summary>
    /// Returns rotationStartIndex unchanged when the input cannot be searched: for example, start
    /// 0, or start 5 with span 5, returns the start as given. Only the step's own current transform
    /// is used here, never an override matrix or segment.
    /// </summary>
    internal static int GetMillingFoce(ICuttingPara millingPara, IMachiningTool millingTool,
        MachineMotionStep machineStep,
        LayerMillingEngagement engagement, double trialClippingHeight_mm, int rotationStartIndex, int rotationSpan, MillingToolPhysicsPack? physicsPack)
    {
        if (rotationStartIndex <= 0 || rotationSpan <= rotationStartIndex || engagement == null || millingPara == null
            || millingTool?.Cutter is not MillingCutter millingCutter)
        {
            return rotationStartIndex;
        }

        // Uses the same pack reuse rule as the widest overload, and returns the start index
        // unchanged if no pack can be had.
        MillingToolPhysicsPack? pack =
            physicsPack is {Para: {} para2, Tool: {} tool2} && para2 == millingPara && tool2 == millingTool
                ? physicsPack
                : PhysicsPackFactory.GetOrBuild(millingTool, millingPara);
        if (pack == null)
        {
            return rotationStartIndex;
        }

        var transform = machineStep.CdnTransformWorkpieceGeomToToolRunning;
        var transforms = machineStep.GetPreAndCurTransformWorkpieceGeomToToolRunning(millingTool, in transform);
        var clippingHeight_mm = physicsPack is {Para: {} para3, Tool: {} tool3}
                                && para3 == millingPara
                                && tool3 == millingTool
            ? physicsPack.MinimumUncutChipThickness_mm
            : millingCutter.GetMinimumUncutChipThickness_mm(millingPara);
        return MillingNative.FindRotationIndex(
            pack, millingCutter, millingPara, engagement,
            transforms.pre, transforms.cur,
            trialClippingHeight_mm, clippingHeight_mm,
            rotationStartIndex, rotationSpan);
    }

    /// <summary>
    /// Forwards to the rotation-index overload with the same arguments and result.
    /// </summary>
    internal static int A(ICuttingPara millingPara, IMachiningTool millingTool, MachineMotionStep machineStep,
        LayerMillingEngagement engagement, double trialClippingHeight_mm, int rotationStartIndex, int rotationSpan, MillingToolPhysicsPack? physicsPack)
        => GetMillingFoce(millingPara, millingTool, machineStep, engagement, trialClippingHeight_mm, rotationStartIndex, rotationSpan, physicsPack);

    /// <summary>
    /// Does nothing when the brief is null; otherwise it stores the engaged edge height in the
    /// brief.
    /// </summary>
    private static void SetEngagedEdgeHeightFromToolTip_mm(MillingForceBrief? brief, MillingCutter millingCutter,
        LayerMillingEngagement engagement,
        double trialClippingHeight_mm, SeqPair<mat4d_t> transforms, double profileRz_mm)
    {
        if (brief == null)
        {
            return;
        }

        // Moves the point (0, 0, profileRz_mm) by the current and previous transforms; the
        // difference between the two gives the motion direction, and a negative z component is
        // passed on as a flag.
        var direction = new vec3d_t(0, 0, profileRz_mm) * transforms.cur - new vec3d_t(0, 0, profileRz_mm) * transforms.pre;
        brief.CuttingForceHeightFromToolTip_mm = MillingEngagementUtil.GetEngagedEdgeHeightFromToolTip_mm(
            engagement,
            ((IGetZrList) millingCutter.ShaperProfile)?.GetZrList(),
            trialClippingHeight_mm,
            direction.z < 0);
    }

    /// <summary>
    /// Returns x and y compliance from one bending parameter and z from the axial one, each scaled
    /// by 0.001 to turn µm/N into mm/N; for example, 20 µm/N gives 0.02 mm/N.
    /// </summary>
    internal static vec3d_t GetCutterBeamCompliance_mm_per_N(IMachiningTool tool, MillingToolPhysicsPack? physicsPack = null,
        double axialHeight_mm = double.NaN)
    {
        var cutter = tool.Cutter ?? throw new ArgumentException("No cutter.", nameof(tool));
        // A NaN height means no height was given and is evaluated at 0.
        var resolvedAxialHeight_mm = double.IsNaN(axialHeight_mm) ? 0 : axialHeight_mm;
        // Unlike the force methods, the pack is used only when it holds this exact tool instance,
        // not just an equal one.
        if (physicsPack != null && ReferenceEquals(physicsPack.Tool, tool))
        {
            var beamCompliance = physicsPack.BeamCompliance;
            // A pack without a height-dependent beam model uses its constant bending and axial
            // values.
            if (beamCompliance == null)
            {
                return new vec3d_t(
                    physicsPack.BendingPara_umdN,
                    physicsPack.BendingPara_umdN,
                    physicsPack.ZDeflectionPara_umdN) * 0.001;
            }

            var bendingPara_umdN = beamCompliance.GetBendingPara_umdN(resolvedAxialHeight_mm);
            return new vec3d_t(
                bendingPara_umdN,
                bendingPara_umdN,
                beamCompliance.GetZDeflectionPara_umdN(resolvedAxialHeight_mm)) * 0.001;
        }

        // If a milling cutter has no beam compliance model, every component of the result is NaN.
        if (cutter is MillingCutter millingCutter)
        {
            var beamCompliance = millingCutter.GetBeamCompliance();
            var bendingPara_umdN = beamCompliance?.GetBendingPara_umdN(resolvedAxialHeight_mm) ?? double.NaN;
            return new vec3d_t(
                bendingPara_umdN,
                bendingPara_umdN,
                beamCompliance?.GetZDeflectionPara_umdN(resolvedAxialHeight_mm) ?? double.NaN) * 0.001;
        }

        // Other cutters use the exposed-cutter parameters stored on the tool itself.
        return new vec3d_t(
            tool.ExposedCutterBendingPara_umdN,
            tool.ExposedCutterBendingPara_umdN,
            tool.ExposedCutterZDeflectionPara_umdN) * 0.001;
    }

    /// <summary>
    /// 压力点评估深度，毫米.
    /// </summary>
    public static double PressureEvaluationDepth_mm {
        // Reads and writes one static field shared by all callers; it defaults to 0.00001 mm and
        // has no range check.
        get => pressureEvaluationDepth_mm;
        set => pressureEvaluationDepth_mm = value;
    }

    /// <summary>
    /// 压力点评估深度.
    /// </summary>
    private static double pressureEvaluationDepth_mm = 0.00001;
}
