/*
 * Produces timed steps for a move that interpolates all six xyzabc machine coordinates between
 * McSeq.pre and McSeq.cur through MathUtil.InterpolateWithinBoundary. The step count comes from
 * ActUtil.GetStepNum, which is the only place CoordinateConverter is used; the steps themselves
 * need no frame conversion.
 */
using Hi.Common;
using DrameLio.Xyzabc;
using Hi.Geom;
using DVec3d = Hi.Geom.dvec3d_t;
using DrameLio.MachiningMotionResolutionUtils;

namespace DrameLio.Acts
{
    public class ActMcXyzabcOrientableLinearContour : IActDuration, IActMcXyzabcContour
    {
        public SeqPair<DVec3d> McSeq { get; set; } // 5축 ABC, and xyz
        public TimeSpan ActDuration { get; set; }
        public IMachineKinematics CoordinateConverter { get; set; }

        public ActMcXyzabcOrientableLinearContour(SeqPair<DVec3d> mcSeq, TimeSpan duration, IMachineKinematics coordinateConverter)
        {
            McSeq = mcSeq;
            ActDuration = duration;
            CoordinateConverter = coordinateConverter;
        }

        public IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleBuckleToToolTipLength, Action<object> coordinateConversionFailedAction)
        {
            int stepNum = ActUtil.GetStepNum(this.McSeq, this.CoordinateConverter, spindleBuckleToToolTipLength, ncResolution, ActDuration);
            if(stepNum == 0) yield break;
            // Fractions run from 1/n to 1, so the start pose is not repeated and the final step is
            // taken at fraction 1.
            TimeSpan durPerStep = ActDuration / stepNum;
            for(int i = 1; i <= stepNum; ++i)
            {
                DVec3d mcRes = MathUtil.InterpolateWithinBoundary(McSeq.pre, McSeq.cur, (double)i/stepNum);
                yield return new ActMcXyzabcStep(mcRes, durPerStep);
            }
        }

        public override string ToString()
        {
            // Padding each pose to 26 characters keeps successive acts aligned in columns.
            return $"{GetType().Name}, {McSeq.pre.ToString().PadRight(26)}, {McSeq.cur.ToString().PadRight(26)}, {ActDuration}";
        }
    }
}
