/*
 * Produces timed machine steps along a spiral or helical arc given in program positions.
 * GetDerivative measures the path: the begin and end radii around a center on the begin plane, the
 * sweep about CenterNormal including extra full turns, the axial travel and an approximate length.
 * GetActMcXyzabcSteps turns that length and angle into a step count against the NC resolutions. It
 * computes each point with Lerp, or with a straight line when a radius is near zero, and maps it
 * through ProgramPosToMcFunc. GetNcDerivative builds the axis and center from plane index,
 * direction and 2D center arguments, then calls GetDerivative.
 */
using Hi.Common;
using Hi.Geom;
using DrameLio.Xyzabc;
using DrameLio.MachiningMotionResolutionUtils;

namespace DrameLio.Acts
{
    public class ActSpiralMcXyzContour : IActDuration, IActMcXyzabcContour
    {
        public Vec3d ProgramPosBegin { get; set; } //machine frame program position
        public Vec3d ProgramPosEnd { get; set; } //machine frame program position

        public Vec3d ProgramPosCenterOnBeginPlane { get; set; }//machine frame program position
        /// <summary>
        /// Its largest-magnitude component picks the coordinate dropped when projecting the end
        /// point, and its direction sets the turning sense of the sweep.
        /// </summary>
        public Vec3d CenterNormal { get; set; }
        /// <summary>
        /// Each extra circle adds 2π to the wrapped begin-to-end angle.
        /// </summary>
        public int AdditionalCircleNum { get; set; }

        
        public TimeSpan ActDuration { get; set; }
        /// <summary>
        /// Converts each interpolated program position into the machine pose that a step carries.
        /// </summary>
        public Func<Vec3d, DVec3d> ProgramPosToMcFunc { get; set; }
        public ActSpiralMcXyzContour(Vec3d programPosBegin, Vec3d programPosEnd, Vec3d programPosCenterOnBeginPlane, Vec3d centerNormal, int additionalCircleNum, TimeSpan actDuration, Func<Vec3d, DVec3d> programPosToMcFunc)
        {
            ProgramPosBegin = programPosBegin;
            ProgramPosEnd = programPosEnd;
            ProgramPosCenterOnBeginPlane = programPosCenterOnBeginPlane;
            CenterNormal = centerNormal;
            AdditionalCircleNum = additionalCircleNum;
            ActDuration = actDuration;
            ProgramPosToMcFunc = programPosToMcFunc;
        }

        public IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleBuckleToToolTipLength, Action<object> coordinateConversionFailedAction)
        {            
            GetDerivative(ProgramPosBegin, ProgramPosEnd, ProgramPosCenterOnBeginPlane, CenterNormal, AdditionalCircleNum,
                        out var arrowBeginOnProj, out double r0, out double r1, out var axialMove, out double angleOnProj, out double curveLen);

            // Ceiling rounds a partial step up. For example, 0.5 mm at 0.2 mm resolution gives 3
            // steps, and the larger of the linear and rotary counts wins.
            int stepNumOnLinear = (int)Math.Ceiling(curveLen / ncResolution.LinearResolution_mm);
            int stepNumOnRotary = (int)Math.Ceiling(angleOnProj / ncResolution.RotaryResolution_rad);
            int stepNum = Math.Max(stepNumOnLinear, stepNumOnRotary);
            // Zero steps happens when there is no motion between begin and end, or when an end lies
            // on the center and the radii differ by more than 0.016 (no defined path).
            if(stepNum == 0) yield break;
            TimeSpan durPerStep = ActDuration / stepNum;
            // This is the unit vector from the center toward ProgramPosBegin, which Lerp rotates
            // and scales.
            Vec3d centerNormalNormalized = arrowBeginOnProj.GetNormalized();
            for(int i = 1; i <= stepNum; ++i)
            {
                // A near-zero radius gives no direction to rotate, so the point moves on the
                // straight chord instead.
                Vec3d progPos = (r0 < 1e-7 || r1 < 1e-7)
                    ? ProgramPosBegin + (ProgramPosEnd - ProgramPosBegin) * ((double)i/stepNum)
                    : Lerp(ProgramPosBegin, ProgramPosEnd, ProgramPosCenterOnBeginPlane, CenterNormal, centerNormalNormalized, r0, r1, axialMove, angleOnProj, (double)i/stepNum);
                yield return new ActMcXyzabcStep(ProgramPosToMcFunc.Invoke(progPos), durPerStep);
            }
        }

        /// <summary>
        /// The point at fraction t is the begin direction rotated by t times the sweep about
        /// centerNormal and scaled by a radius going linearly from r0 to r1. It is then placed at
        /// center and shifted by t of axialMove. For example, with r0 10, r1 20 and t 0.5, the
        /// radius is 15 at half the sweep.
        /// </summary>
        static Vec3d Lerp(Vec3d begin, Vec3d end, Vec3d center, Vec3d centerNormal, Vec3d centerNormalNormalized, double r0, double r1, Vec3d axialMove, double angleOnProj, double t)
        {
            // Returning the exact endpoints here stops rounding from rotation and scaling from
            // moving the first or last point.
            if(t <= 0) return begin;
            if(t >= 1) return end;
            Mat4d rot = new Mat4d(centerNormal, t * angleOnProj);
            double r = (r1-r0)*t + r0;
            return centerNormalNormalized * r * rot + center + axialMove * t;
        }
        
        static public void GetDerivative(Vec3d begin, Vec3d end, Vec3d centerOnBeginPlane, Vec3d centerNormal, int additionalCircleNum, 
                        out Vec3d arrowBeginOnProj, out double r0, out double r1, out Vec3d axialMove, out double angleOnProj, out double approxCurveLength)
        {
            int noIdx = centerNormal.MaxAbsDir;
            arrowBeginOnProj = begin - centerOnBeginPlane;
            Vec3d arrowEndOnProj = end - centerOnBeginPlane;
            // Dropping the component along that dominant axis measures the end radius in the begin
            // plane, while the axial difference is carried separately by axialMove.
            arrowEndOnProj.At(noIdx) = 0;
            r0 = arrowBeginOnProj.Length;
            r1 = arrowEndOnProj.Length;
            // Only the part of end minus begin along CenterNormal counts as axial travel.
            axialMove = centerNormal * centerNormal.Dot(end - begin);
            // Near-zero radii leave no direction to measure an angle from, so the sweep is set to
            // zero and the length is the straight distance from begin to end, or zero when the
            // radii differ by more than 0.016 (see ArcRadialClosure).
            if(r0 < 1e-7 || r1 < 1e-7) 
            {
                angleOnProj = 0;
                approxCurveLength = Math.Abs(r1 - r0) > 0.016 ? 0 : (end - begin).Length;
                return;
            }
            angleOnProj = MathUtil.Cycle(arrowBeginOnProj.GetRadian(arrowEndOnProj, centerNormal), 0, 2*Math.PI); // 0 ~ +2pi
            angleOnProj = angleOnProj + (2*Math.PI)*additionalCircleNum;
            // The mean radius times the sweep gives the planar arc, and Pythagoras adds the axial
            // travel. For example, r0 = r1 = 10, a sweep of π/2 and axial travel 5 give
            // sqrt(15.708² + 5²) ≈ 16.48.
            double splittedArc = (r0+r1)/2*angleOnProj;
            approxCurveLength = Math.Sqrt(splittedArc*splittedArc + axialMove.LengthSquare);
        }

        static public void GetNcDerivative(Vec3d ncBegin, Vec3d ncEnd, Vec2d ncCenterVec2d, int planeNormalDir, bool isCcw, int additionalCircleNum, 
                        out Vec3d arrowBeginOnProj, out double r0, out double r1, out Vec3d axialMove, out double angleOnProj, out double approxCurveLength)
        {
            // The axis is built by passing planeNormalDir with +1 or -1 chosen by isCcw. The
            // center then takes the begin point's coordinate on that axis together with the 2D
            // center.
            Vec3d centerNormal = new Vec3d(planeNormalDir, isCcw?1:-1, 0, 0);
            double xyz = ncBegin.At(planeNormalDir);
            Vec3d centerOnBeginPlane = new Vec3d(planeNormalDir, xyz, ncCenterVec2d.x, ncCenterVec2d.y);
            GetDerivative(ncBegin, ncEnd, centerOnBeginPlane, centerNormal, additionalCircleNum,
                        out arrowBeginOnProj, out r0, out r1, out axialMove, out angleOnProj, out approxCurveLength);
        }

        public override string ToString()
        {
            // Only the type name and duration are printed; the geometry is omitted.
            return $"{GetType().Name}, {ActDuration}";
        }
    }
}
