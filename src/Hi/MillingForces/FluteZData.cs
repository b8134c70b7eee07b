/*
 * Holds one z-level sample of a flute contour for force calculation. Radius, height and start
 * angle come from the current point. The slope and segment length come from its floor and ceiling
 * neighbours.
 */
using System;
using Hi.Milling.FluteContours;
using Hi.Geom;
using System.Runtime.CompilerServices;

namespace Hi.MillingForces
{
    public class FluteZData
    {


        private double r = default;
        private double z = default;
        private readonly double dz = default;
        private double kappa_rad = default;
        private double initialPhi_rad = default;
        private double ds = default;

        public double R { get => r; set => r = value; }
        public double Z { get => z; set => z = value; }
        /// <summary>
        /// z 方向的离散距离.
        /// </summary>
        public double Dz => dz;
        /// <summary>
        /// 有向法线与 y 轴夹角, rad.
        /// </summary>
        public double Kappa_rad { get => kappa_rad; set => kappa_rad = value; }

        /// <summary>
        /// 当前行切削起始角, rad.
        /// </summary>
        public double InitialPhi_rad { get => initialPhi_rad; set => initialPhi_rad = value; }
        /// <summary>
        /// 离散间距长度.
        /// </summary>
        public double Ds { get => ds; set => ds = value; }

        public FluteZData(SpanContourPos4d cur, SpanContourPos4d floor, SpanContourPos4d ceil,
            double z, double zInterval)
        {

            dz = zInterval;
            // Atan2 of rise over radial change. Example: equal radii with a rise of 1 give pi/2.
            Kappa_rad = Math.Atan2(ceil.Polar.Z - floor.Polar.Z, ceil.Polar.R - floor.Polar.R);

            // Arc length at the mean radius. Example: with floor R 5 at 0 rad, ceil R 5 at 0.2 rad
            // and a rise of 1, AC = 0.2·10/2 = 1.
            double AC = ((ceil.Polar.Angle_rad - floor.Polar.Angle_rad) * (ceil.Polar.R + floor.Polar.R)) / 2;
            double AB = ceil.Polar.Z - floor.Polar.Z;

            this.R = cur.Polar.R;
            this.Z = cur.Polar.Z;
            InitialPhi_rad = cur.Polar.Angle_rad;

            // Hypotenuse of arc length and rise. Continuing the example, Ds = √2 ≈ 1.414.
            Ds = Math.Sqrt(AC * AC + AB * AB);
        }
        public override string ToString()
        {
            return $"{R}, {Z}, {MathUtil.ToDeg(InitialPhi_rad)}°, {MathUtil.ToDeg(Kappa_rad)}°, {Ds}";
        }

    }

}
