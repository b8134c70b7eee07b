/*
 * Splits one tool-centre contour move into timed machine-axis steps. Rotary angles come from the
 * machine pose pair and tool-centre points from the controller pair, both interpolated by the same
 * factor. Each blended pose is solved back to machine axes through the kinematics, and the
 * duration is shared equally between the steps.
 */
namespace DrameLio.Acts
{
    using Common;
    using Geom;
    using MachiningMotionResolutionUtils;
    using Xyzabc;
    using static ActUtil;

    /// <summary>
    /// 刀具中心编程逆变换活动
    /// </summary>
    /// <param name="mcSeq"></param>
    /// <param name="controllerClPointSeq"></param>
    /// <param name="controllerToolOffset"></param>
    /// <param name="duration">本次行程用时</param>
    /// <param name="coordinateConverter"></param>
    public class ActClDerivedMcXyzabcContour(
        SeqPair<DVec3d> mcSeq,
        SeqPair<Vec3d> controllerClPointSeq,
        double controllerToolOffset,
        TimeSpan duration,
        IMachineKinematics coordinateConverter) : IActMcXyzabcContour
    {
        /// <summary>
        /// 机床位置
        /// </summary>
        public SeqPair<DVec3d> McSeq { get; set; } = mcSeq;

        /// <summary>
        /// 刀位源点(位于控制器坐标系, X中心)
        /// </summary>
        public SeqPair<Vec3d> ControllerClPointSeq { get; set; } = controllerClPointSeq;

        /// <summary>
        /// 逆变换时用的刀补
        /// </summary>
        public double ControllerToolOffset { get; set; } = controllerToolOffset;

        /// <summary>
        /// 数控系统机床运动学
        /// </summary>
        public IMachineKinematics CoordinateConverter { get; set; } = coordinateConverter;

        /// <summary>
        /// 本步预计用时
        /// </summary>
        public TimeSpan ActDuration { get; set; } = duration;
        
        /// <summary>
        /// 获取实际活动
        /// </summary>
        /// <param name="ncResolution">数控系统理论分辨率</param>
        /// <param name="spindleBuckleToToolTipLength"></param>
        /// <param name="coordinateConversionFailedAction">坐标转换出错时执行的操作</param>
        /// <returns></returns>
        public IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(
            IMachiningMotionResolution ncResolution,
            double spindleBuckleToToolTipLength, Action<object>? coordinateConversionFailedAction)
        {
            // A zero-duration move yields no steps, even when the positions differ.
            if (ActDuration == TimeSpan.Zero)
            {
                yield break;
            }

            var steps = ActUtil.GetStepNum(McSeq, CoordinateConverter,
                spindleBuckleToToolTipLength, ncResolution);

            // Zero steps ends the sequence, which keeps the division below from dividing by zero.
            if (steps == 0)
            {
                yield break;
            }

            // Example: 1 s over 4 steps gives 250 ms per step.
            var eachDuration = ActDuration / steps;

            // Starting at 1 skips the start pose. With 4 steps the factors are 0.25, 0.5, 0.75 and
            // 1.0, so the last step lands exactly on the current pose.
            for (var step = 1; step <= steps; step++)
            {
                var lerpFactor = (double)step / steps;
                var normal = Vec3d.Interpolate(McSeq.pre.Normal, McSeq.cur.Normal, lerpFactor);
                var clPoint = Vec3d.Interpolate(ControllerClPointSeq.pre, ControllerClPointSeq.cur, lerpFactor);
                
                // Only the rotary angles are passed in, with the linear axes at zero, so the
                // converted result is used just for its direction.
                var curTriangleNormal = CoordinateConverter.McToPn(new DVec3d(0, 0, 0, normal.x, normal.y, normal.z))
                    .Normal;
                // The tool-centre point is shifted along that direction by the controller tool
                // offset before it is solved back to machine axes.
                var pnUnknownCoor = new DVec3d(clPoint + curTriangleNormal * ControllerToolOffset,
                    curTriangleNormal);
                
                if (CoordinateConverter.PnToMc(pnUnknownCoor, out var interpCoor))
                {
                    // Each solved rotary angle goes through MathUtil.Cycle2Pi_rad with the
                    // matching interpolated angle as its reference.
                    interpCoor.Normal=new Vec3d(
                        MathUtil.Cycle2Pi_rad(interpCoor.Normal.X, normal.X,false),
                        MathUtil.Cycle2Pi_rad(interpCoor.Normal.Y, normal.Y,false), 
                        MathUtil.Cycle2Pi_rad(interpCoor.Normal.Z, normal.Z,false));

                    yield return new ActMcXyzabcStep(interpCoor, eachDuration);
                }
                else
                {
                    // A failed solve emits no step, and its share of the duration is not passed to
                    // the other steps. The callback, if one is given, receives the unsolved pose.
                    coordinateConversionFailedAction?.Invoke(pnUnknownCoor);
                }
            }

        }

        /// <summary>
        /// 打印运行指令
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{nameof(ActClDerivedMcXyzabcContour)} " +
                $"{{ {McSeq.pre.ToString(ActUtil.StdVecFormat).PadRight(26)} ~ {McSeq.cur.ToString(ActUtil.StdVecFormat).PadRight(26)} " +
                $"~ {ControllerClPointSeq.pre.ToString(ActUtil.StdVecFormat).PadRight(26)} " +
                $"~ {ControllerClPointSeq.cur.ToString(ActUtil.StdVecFormat).PadRight(26)} ~ {ActDuration} }} ";
        }
    }
}
