/*
 * Produces timed xyzabc machine steps for a move in which the tool orientation and the controller
 * Cl point both change linearly. GetActMcXyzabcSteps takes its step count from ActUtil.GetStepNum
 * and interpolates the McSeq normal and the Cl point at each fraction. It moves the normal into
 * the Pn frame through CoordinateConverter, offsets the Cl point along it by ControllerToolOffset
 * and converts that pose back with PnToMc. A pose that fails to convert goes to the callback.
 */
using Hi.Common;
using DrameLio.Xyzabc;
using Hi.Geom;
using Vec3d = Hi.Geom.vec3d_t;
using DVec3d = Hi.Geom.dvec3d_t;
using DrameLio.MachiningMotionResolutionUtils;

namespace DrameLio.Acts
{
    public class ActLinearClAndLinearMcAbcMcXyzabcContour : IActDuration, IActMcXyzabcContour
    {
        public SeqPair<DVec3d> McSeq { get; set; } 
        public SeqPair<Vec3d> ControllerClPointSeq { get; set; }
        public double ControllerToolOffset { get; set; }
        public IMachineKinematics CoordinateConverter { get; set; }
        public TimeSpan ActDuration { get; set; }

        public ActLinearClAndLinearMcAbcMcXyzabcContour(SeqPair<DVec3d> mcSeq, SeqPair<Vec3d> controllerClPointSeq, double controllerToolOffset, TimeSpan duration, IMachineKinematics coordinateConverter)
        {
            McSeq = mcSeq;
            ControllerClPointSeq = controllerClPointSeq;
            ControllerToolOffset = controllerToolOffset;
            ActDuration = duration;
            CoordinateConverter = coordinateConverter;
        }

        public IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleBuckleToToolTipLength, Action<object> coordinateConversionFailedAction)
        {
            // A zero duration yields no steps, even when the positions differ.
            if(ActDuration == TimeSpan.Zero) yield break;
            int stepNum = ActUtil.GetStepNum(this.McSeq, this.CoordinateConverter, spindleBuckleToToolTipLength, ncResolution, ActDuration); // spindle tip point로 보간
            if(stepNum == 0) yield break;
            // Each step gets an equal share of the time. For example, 1 s over 4 steps gives 250
            // ms at fractions 0.25, 0.5, 0.75 and 1, so the start pose is not emitted and the last
            // step lands on the end values.
            TimeSpan durPerStep = ActDuration / stepNum;
            for(int i = 1; i <= stepNum; ++i)
            {
                double t_oneBased = (double)i / stepNum; 
                
                Vec3d normalVector = Vec3d.Interpolate(McSeq.pre.Normal, McSeq.cur.Normal, t_oneBased);
                Vec3d controllerClPoint = Vec3d.Interpolate(ControllerClPointSeq.pre, ControllerClPointSeq.cur, t_oneBased);

                // Only the Normal of the converted pose is read, so the zero position does not
                // reach the result.
                Vec3d workplaneNormal = CoordinateConverter.McToPn(new DVec3d(0, 0, 0, normalVector.x, normalVector.y, normalVector.z)).Normal;

                DVec3d controllerClPoseNum = new DVec3d(controllerClPoint + workplaneNormal*ControllerToolOffset, workplaneNormal);
                // A failed conversion drops that step, so the emitted durations then sum to less
                // than ActDuration.
                if(CoordinateConverter.PnToMc(controllerClPoseNum, out var res)) 
                    yield return new ActMcXyzabcStep(res, durPerStep);
                else coordinateConversionFailedAction?.Invoke(controllerClPoseNum);
            }            
        }

        public override string ToString()
        {
            return $"{GetType().Name}"
                + $", {McSeq.pre.ToString().PadRight(26)}, {McSeq.cur.ToString().PadRight(26)}"
                + $", {ControllerClPointSeq.pre.ToString().PadRight(26)}, {ControllerClPointSeq.cur.ToString().PadRight(26)}"
                + $", {ActDuration}";
        }
    }
}
