/*
 * Expands a timed circular-arc move, whose tool path lies in part coordinates and whose
 * machine-axis endpoints sit in McSeq, into machine XYZ plus rotary steps. Both step entry points
 * hand EnumerateSteps to ActBuilders.BuildXyzabcSteps as a deferred lambda and differ only in
 * whether a ResolutionState is passed. EnumerateSteps samples the arc, offsets each sample along
 * its normal, converts it with CoordinateConverter and relates rotary angles to the previous
 * step's. ToNativeMotionBlock packs the same data into a CoreInterop.ExpansionAct.
 */
using App.Motion;
using App.Selection;
using Hi.CutterLocations.ClPath;
using Hi.Common;
using Hi.Geom;
using DrameLio.MachiningMotionResolutionUtils;
using DrameLio.Xyzabc;

namespace DrameLio.Acts;

public class ActClArcMcXyzabcContour(
    ClCircleArc clArcOnPn,
    SeqPair<dvec3d_t> mcSeq,
    double controllerToolOffset,
    TimeSpan duration,
    IMachineKinematics coordinateConverter)
    : IActDuration, IActMcXyzabcContour, IMcXyzabcStepSource
{
    public ClCircleArc ClArcOnPn { get; set; } = clArcOnPn;
    public SeqPair<dvec3d_t> McSeq { get; set; } = mcSeq;
    public double ControllerToolOffset { get; set; } = controllerToolOffset;
    public IMachineKinematics CoordinateConverter { get; set; } = coordinateConverter;
    public TimeSpan ActDuration { get; set; } = duration;

    public IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(
        IMachiningMotionResolution ncResolution,
        double spindleMountToToolTipLength,
        Action<object>? coordinateConversionFailedAction)
    {
        return ActBuilders.BuildXyzabcSteps(this, () => CoordinateConverter, true, null, ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction, () => EnumerateSteps(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), null);
    }

    IEnumerable<ActMcXyzabcStep> IMcXyzabcStepSource.GenerateMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength, Action<object>? coordinateConversionFailedAction, ResolutionState resolutionState)
    {
        return ActBuilders.BuildXyzabcSteps(this, () => CoordinateConverter, true, null, ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction, () => EnumerateSteps(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), resolutionState);
    }

    internal CoreInterop.ExpansionAct ToNativeMotionBlock()
    {
        var d = ActConverter.CreateBlock(ProfileCode.Option33, ActDuration.Ticks);
        // Slots 0 to 2 carry the arc geometry and slots 3 and 4 the machine-coordinate start and
        // end, so this slot order defines the block layout.
        UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref d.Points) = ClArcOnPn.CircleCenterAxis;
        UnsafeSpans.RefAtOffset<CoreInterop.DVec3Buffer, dvec3d_t>(ref d.Points, 1) = ClArcOnPn.Begin;
        UnsafeSpans.RefAtOffset<CoreInterop.DVec3Buffer, dvec3d_t>(ref d.Points, 2) = ClArcOnPn.End;
        d.ActKind = ClArcOnPn.CircleNum;
        UnsafeSpans.RefAtOffset<CoreInterop.DVec3Buffer, dvec3d_t>(ref d.Points, 3) = McSeq.pre;
        UnsafeSpans.RefAtOffset<CoreInterop.DVec3Buffer, dvec3d_t>(ref d.Points, 4) = McSeq.cur;
        d.Feedrate = ControllerToolOffset;
        return d;
    }

    private IEnumerable<ActMcXyzabcStep> EnumerateSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength, Action<object>? coordinateConversionFailedAction)
    {
        if (ActDuration == TimeSpan.Zero)
            yield break;

        // McSeq の示す区間が周り軸の逆回転を含む場合は、2πの修正をしないといけない
        var stepNum = GetStepNum(ncResolution);
        // A zero step count yields nothing, which also keeps the division below from being by
        // zero.
        if (stepNum == 0)
            yield break;
        TimeSpan perActDuration = ActDuration / stepNum;

        // The previous angle is NaN when McSeq.pre lacks that axis, and the raw angle is then
        // kept; otherwise Cycle2Pi_rad relates it to the previous step's angle, as the note above
        // requires.
        double Fix2Pi(double curAngle, double preAngle)
        {
            return double.IsNaN(preAngle) ? curAngle : MathUtil.Cycle2Pi_rad(curAngle, preAngle);
        }

        vec3d_t preNormalWithoutStopTime = McSeq.pre.Normal;
        // Starting at 1 leaves out the arc start, and i == stepNum lands exactly on the end; with
        // stepNum 4 the samples are at 0.25, 0.5, 0.75 and 1.0, each lasting ActDuration / 4.
        for (int i = 1; i <= stepNum; ++i)
        {
            var pnIntermediate = ClArcOnPn.At((double)i / stepNum);
            // Shifts the sample along its normal by ControllerToolOffset: point (0,0,0), normal
            // (0,0,1) and offset 5 give (0,0,5).
            var pn = new dvec3d_t(pnIntermediate.Point + pnIntermediate.Normal * ControllerToolOffset, pnIntermediate.Normal);
            if (!CoordinateConverter.PnToMc(pn, out var mc))
            {
                coordinateConversionFailedAction?.Invoke(pn);
                // A failed sample is skipped and preNormalWithoutStopTime stays unchanged, so the
                // next angles are related to the last converted step.
                continue;
            }

            mc.Normal = new vec3d_t(
                Fix2Pi(mc.Normal.X, preNormalWithoutStopTime.X),
                Fix2Pi(mc.Normal.Y, preNormalWithoutStopTime.Y),
                Fix2Pi(mc.Normal.Z, preNormalWithoutStopTime.Z));
            
            preNormalWithoutStopTime = mc.Normal;
            yield return new ActMcXyzabcStep(mc, perActDuration);
        }
    }

    /// <summary>
    /// Takes the largest step count demanded by arc length, projected arc angle and each rotary
    /// axis's travel between McSeq.pre and McSeq.cur; a 10 mm arc at 0.5 mm linear resolution
    /// passes 20 to ActUtil.ToStepNum, and a larger count from any rotary axis replaces it.
    /// </summary>
    private int GetStepNum(IMachiningMotionResolution ncResolution)
    {
        var stepNum =
            Math.Max(
                ActUtil.ToStepNum(ClArcOnPn.CurveLength / ncResolution.LinearResolution_mm),
                ActUtil.ToStepNum(ClArcOnPn.AngleOnProj / ncResolution.RotaryResolution_rad));

        var deltaAbs = (McSeq.cur.Normal - McSeq.pre.Normal).GetEachValueAbs();
        for (int i = 0; i < 3; ++i)
        {
            var deltaAbsOne = deltaAbs.At(i);
            if (double.IsNaN(deltaAbsOne))
                continue;
            var stepNumOneAxis = ActUtil.ToStepNum(deltaAbsOne / ncResolution.RotaryAxisResolution_rad);
            if (stepNumOneAxis > stepNum)
                stepNum = stepNumOneAxis;
        }

        return stepNum;
    }

    public override string ToString() 
        =>
        $"{nameof(ActClArcMcXyzabcContour)}    {ClArcOnPn}    {McSeq.pre.ToString(ClUtil.DispNumberFormat)}    {McSeq.cur.ToString(ClUtil.DispNumberFormat)}    {ActDuration}{Environment.NewLine}";
}
