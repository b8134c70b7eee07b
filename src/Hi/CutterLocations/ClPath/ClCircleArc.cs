/*
 * Represents a tool-location move around an axis as a helix-like arc whose radius, height along
 * the axis and tool orientation all change from the begin pose to the end pose. The constructor
 * works out every derived quantity once: the radius at each end, the travel along the axis, the
 * total swept angle, the tilt between the two orientations, and an approximate path length. At
 * then rebuilds any pose in between from these values by linear interpolation, so the object never
 * changes after it is built.
 */
using Hi.Geom;
using System;
using System.Collections.Concurrent;

namespace Hi.CutterLocations.ClPath
{
    public class ClCircleArc : IClPath
    {
        private readonly dvec3d_t begin;
        private readonly dvec3d_t end;

        private readonly dvec3d_t circleCenterAxis;

        private readonly double radiusBegin;
        private readonly double radiusEnd;
        private readonly int circleNum;

        private readonly vec3d_t axialMove;

        private readonly double angleOnProj;

        private readonly vec3d_t axialTiltAxis;

        private readonly double angleOnAxialTilt;

        private readonly double curveLength;

        /// <summary>
        /// circleNum adds full turns on top of the sweep from begin to end, so 1 is the plain arc.
        /// </summary>
        public ClCircleArc(dvec3d_t circleCenterAxis,
            dvec3d_t begin, dvec3d_t end, int circleNum = 1)
        {
            this.begin = begin;
            this.end = end;
            this.circleCenterAxis = circleCenterAxis;
            this.circleNum = circleNum;

            // For a unit axis normal, n × ((p − c) × n) is the part of p − c perpendicular to the
            // axis, that is, the radius vector from the axis to the point.
            var normalRadiusVector_begin = circleCenterAxis.Normal.
            GetCross((begin.Point - circleCenterAxis.Point).
            GetCross(circleCenterAxis.Normal));
            var normalRadiusVector_end = circleCenterAxis.Normal.
            GetCross((end.Point - circleCenterAxis.Point).
            GetCross(circleCenterAxis.Normal));

            this.radiusBegin = normalRadiusVector_begin.Length;
            this.radiusEnd = normalRadiusVector_end.Length;

            // Only the component of the begin-to-end displacement along the axis is kept, as the
            // helix rise.
            this.axialMove = circleCenterAxis.Normal * circleCenterAxis.
                Normal.Dot(end.Point - begin.Point);

            this.angleOnProj = normalRadiusVector_begin.GetRadian(
                normalRadiusVector_end,
                circleCenterAxis.Normal);
            // When the projected begin and end directions coincide, the sweep counts as a full
            // turn instead of zero, so a closed circle can be described.
            if (this.angleOnProj == 0)
            {
                this.angleOnProj = 2 * Math.PI;
            }
            // Example: a quarter-turn arc with circleNum 3 sweeps π/2 + 2·2π = 4.5π.
            this.angleOnProj += 2 * Math.PI * (circleNum - 1);

            // Parallel begin and end orientations give a zero tilt axis; At checks for this before
            // rotating about it.
            this.axialTiltAxis =
            begin.Normal.GetCross(end.Normal);
            this.angleOnAxialTilt = begin.Normal.GetRadian(end.Normal, this.axialTiltAxis);

            // Length is approximated as an unrolled helix using the mean radius. Example: radii 10
            // and 10, a π/2 sweep and an axial rise of 5 give sqrt(15.708² + 25) ≈ 16.49.
            var r1 = (radiusBegin + radiusEnd) / 2;
            var l1 = r1 * angleOnProj;

            var l2 = axialMove.LengthSquare;

            this.curveLength = Math.Sqrt(l1 * l1 + l2);
        }

        public dvec3d_t GetBegin()
        {
            return begin;
        }

        public dvec3d_t GetEnd()
        {
            return end;
        }

        /// <summary>
        /// Ratios at or below 0, or at or above 1, return the stored end poses exactly.
        /// </summary>
        public dvec3d_t At(double ratio)
        {
            if (ratio <= 0) return this.begin;
            if (ratio >= 1) return this.end;
            var n = this.circleCenterAxis.Normal.GetNormalized();
            // A zero begin radius gives no direction to rotate, so the end point becomes the
            // reference. Its angle is then measured backwards, angleOnProj·(ratio − 1), and the
            // rise is taken off so onAxis still sits at the begin level.
            var fromBegin = this.radiusBegin > 0;
            var from = fromBegin ? this.begin.Point : this.end.Point;
            var radial = from - this.circleCenterAxis.Point;
            radial -= n * n.Dot(radial);
            var onAxis = from - radial - (fromBegin ? vec3d_t.Zero : this.axialMove);
            var angle = this.angleOnProj * (fromBegin ? ratio : ratio - 1);
            // Example: radius 10 to 20 at ratio 0.5 on a quarter-turn arc gives radius 15 at π/4
            // from the reference direction.
            var radius = this.radiusBegin + (this.radiusEnd - this.radiusBegin) * ratio;
            var u = radial.IsZero ? vec3d_t.Zero : radial.GetNormalized().GetMulWithoutTrans(new mat4d_t(n, angle));
            var p = onAxis + this.axialMove * ratio + u * radius;
            // The orientation turns about the tilt axis by the same fraction of the tilt angle; if
            // the axis is near zero or the angle is not finite, the begin orientation is kept.
            var q = this.axialTiltAxis.Length > 1e-12 && double.IsFinite(this.angleOnAxialTilt)
                ? this.begin.Normal.GetMulWithoutTrans(new mat4d_t(this.axialTiltAxis.GetNormalized(), this.angleOnAxialTilt * ratio))
                : this.begin.Normal;
            return new dvec3d_t(p, q);
        }

        public double Length => curveLength;

        public dvec3d_t Begin => begin;

        public dvec3d_t End => end;

        public dvec3d_t CircleCenterAxis => circleCenterAxis;

        public double RadiusBegin => radiusBegin;

        public double RadiusEnd => radiusEnd;

        public vec3d_t AxialMove => axialMove;

        public double AngleOnProj => angleOnProj;

        public vec3d_t AxialTiltAxis => axialTiltAxis;

        public double AngleOnAxialTilt => angleOnAxialTilt;

        public double CurveLength => curveLength;

        public int CircleNum => circleNum;

        public override string ToString()
        {
            return base.ToString()
                + "\nBegin="
                + begin.ToString()
                + "End="
                + end.ToString()
                + "\nCircleAxis="
                + circleCenterAxis.ToString()
                + "RadiusBegin="
                + radiusBegin.ToString()
                + "RadiusEnd="
                + radiusEnd.ToString()
                + "\nAxialMove="
                + axialMove.ToString()
                + "AngleProj="
                + angleOnProj.ToString()
                + "\nAxialTiltAxis="
                + axialTiltAxis.ToString()
                + "AngleAxialTilt="
                + angleOnAxialTilt.ToString()
                + "\nCurveLength="
                + curveLength.ToString();
        }
    }
}
