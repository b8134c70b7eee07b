/*
 * Expands a timed linear move into machine XYZ plus rotary steps, interpolating the machine rotary
 * angles in McSeq and the controller tool-tip points in ControllerClPointSeq with the same
 * parameter. Each sample turns the interpolated angles into a tool direction, offsets the
 * interpolated point along it, converts back with CoordinateConverter and relates the resulting
 * angles to the interpolated ones. As in the arc variant, both step entry points defer
 * EnumerateSteps to ActBuilders.BuildXyzabcSteps, and ToNativeMotionBlock packs the endpoints into
 * a CoreInterop.ExpansionAct.
 */
using App.Motion;
using App.Selection;
using Hi.Common;
using Hi.Geom;
using DrameLio.MachiningMotionResolutionUtils;
using DrameLio.Xyzabc;

namespace DrameLio.Acts;

/// <summary>
/// ControllerClPointSeqの中でmcSeqの示す区間の工具先端点を返す。姿勢は線形補間とする。
/// </summary>
public class ActClLinearMcXyzabcContour(SeqPair<dvec3d_t> mcSeq,
    SeqPair<vec3d_t> controllerClPointSeq, double controllerToolOffset, TimeSpan duration, IMachineKinematics coordinateConverter)
    : IActDuration, IActMcXyzabcContour, IMcXyzabcStepSource
{
    public SeqPair<dvec3d_t> McSeq { get; set; } = mcSeq;
    public SeqPair<vec3d_t> ControllerClPointSeq { get; set; } = controllerClPointSeq;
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
        var d = ActConverter.CreateBlock(ProfileCode.Option32, ActDuration.Ticks);
        UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref d.Points) = McSeq.pre;
        UnsafeSpans.RefAtOffset<CoreInterop.DVec3Buffer, dvec3d_t>(ref d.Points, 1) = McSeq.cur;
        // The controller tool-tip points go in the Normals buffer, slots 0 and 1, while the
        // machine endpoints go in Points.
        UnsafeSpans.AsRef<CoreInterop.Vec3Buffer, vec3d_t>(ref d.Normals) = ControllerClPointSeq.pre;
        UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref d.Normals, 1) = ControllerClPointSeq.cur;
        d.Feedrate = ControllerToolOffset;
        return d;
    }

    private IEnumerable<ActMcXyzabcStep> EnumerateSteps(IMachiningMotionResolution ncResolution,
        double spindleMountToToolTipLength, Action<object>? coordinateConversionFailedAction)
    {
        if (ActDuration == TimeSpan.Zero)
            yield break;
        // Unlike the arc variant's local computation, the count comes from ActUtil.GetStepNum,
        // which also receives the converter and the spindle-mount-to-tool-tip length.
        var stepNum = ActUtil.GetStepNum(McSeq, CoordinateConverter, spindleMountToToolTipLength,
            ncResolution, duration: ActDuration);
        if (stepNum == 0)
            yield break;
        var perActDuration = ActDuration / stepNum;

        // Runs from t = 1/stepNum up to exactly 1, so the start pose is not emitted; stepNum 2
        // gives t values 0.5 and 1.0.
        for (int i = 1; i <= stepNum; ++i)
        {
            var t = (double)i / stepNum;

            var n = vec3d_t.Interpolate(McSeq.pre.Normal, McSeq.cur.Normal, t);
            var controllerClPoint = vec3d_t.Interpolate(ControllerClPointSeq.pre, ControllerClPointSeq.cur, t);

            // Converting only the angles, at a zero position, yields the tool direction for those
            // rotary angles, which serves both as the offset direction and as the part-side
            // normal.
            var tool = CoordinateConverter.McToPn(new dvec3d_t(0, 0, 0, n.x, n.y, n.z)).Normal;

            var pn = new dvec3d_t(controllerClPoint + tool * ControllerToolOffset, tool);
            if (!CoordinateConverter.PnToMc(pn, out var mc))
            {
                coordinateConversionFailedAction?.Invoke(pn);
                // A failed sample is skipped along with its share of ActDuration.
                continue;
            }

            // Each angle is related to the interpolated angle of the same step rather than to the
            // previous step, so no state carries between iterations.
            mc.Normal = new vec3d_t(
                MathUtil.Cycle2Pi_rad(mc.Normal.X, n.X),
                MathUtil.Cycle2Pi_rad(mc.Normal.Y, n.Y),
                MathUtil.Cycle2Pi_rad(mc.Normal.Z, n.Z));

            yield return new ActMcXyzabcStep(mc, perActDuration);
        }
    }

    public override string ToString() 
        =>
        $"{nameof(ActClLinearMcXyzabcContour)}    {McSeq.pre.ToString(ClUtil.DispNumberFormat).PadRight(26)}    {McSeq.cur.ToString(ClUtil.DispNumberFormat).PadRight(26)}    {ControllerClPointSeq.pre.ToString(ClUtil.DispNumberFormat).PadRight(26)}    {ControllerClPointSeq.cur.ToString(ClUtil.DispNumberFormat).PadRight(26)}    {ActDuration}{Environment.NewLine}";
}
