using System;
using System.Collections.Generic;
using System.Linq;
using Hi.Geom;

namespace Hi.Milling.Cutters
{
    /// <summary>
    /// Beam-integral primitives for a cutter contour. The contour is treated as a round beam spanning
    /// [0, <see cref="ExposedHeight_mm"/>], clamped at the top and free at the tip.
    ///
    /// Construction lays the beam into piecewise slices. Each slice carries a bending stiffness E·I and an
    /// axial stiffness E·A taken from the mean radius of the slice. Cumulative integrals are accumulated
    /// from the free end, so every read only needs the slice that holds the load height.
    ///
    /// A pointed apex (tip radius &lt;= 0 with <see cref="IsPointed"/>) makes a read at height 0 singular,
    /// so such a read returns NaN. Reads at or above the exposed height return 0.
    /// Compliances are in μm/N when the modulus is in GPa and lengths are in mm.
    /// </summary>
    public sealed class CutterBeamCompliance
    {
        private readonly double[] sliceLow;           // slice lower edges z_i
        private readonly double[] sliceHigh;          // slice upper edges z_{i+1}
        private readonly double[] bendingStiffness;   // E·I of the slice
        private readonly double[] axialStiffness;     // E·A of the slice
        private readonly double[] axialSum;           // cumulant of dz / (E·A)
        private readonly double[] firstMomentSum;     // cumulant of z dz / (E·I)
        private readonly double[] secondMomentSum;    // cumulant of z² dz / (E·I)
        private readonly double[] zeroMomentSum;      // cumulant of dz / (E·I)

        /// <summary>Total height of the beam contour, the upper edge of the last slice.</summary>
        public double ExposedHeight_mm => sliceHigh[sliceHigh.Length - 1];

        /// <summary>Radius of the first contour point, the tip radius.</summary>
        public double TipRadius_mm { get; }

        /// <summary>Whether the tip is a pointed apex.</summary>
        public bool IsPointed { get; }

        /// <summary>Number of slices in the sampling.</summary>
        public int SliceCount => sliceLow.Length;

        private CutterBeamCompliance(double[] lows, double[] highs, double[] bendStiff, double[] axialStiff, double tipR, bool pointed)
        {
            sliceLow = lows; sliceHigh = highs; bendingStiffness = bendStiff; axialStiffness = axialStiff;
            TipRadius_mm = tipR;
            IsPointed = pointed;
            int n = lows.Length;
            axialSum = new double[n]; firstMomentSum = new double[n]; secondMomentSum = new double[n]; zeroMomentSum = new double[n];
            for (int i = n - 2; i >= 0; i--)
            {
                int j = i + 1;
                axialSum[i] = axialSum[j] + (highs[j] - lows[j]) / axialStiff[j];
                firstMomentSum[i] = firstMomentSum[j] + (MathUtil.Square(highs[j]) - MathUtil.Square(lows[j])) / (2 * bendStiff[j]);
                secondMomentSum[i] = secondMomentSum[j] + (MathUtil.Pow3(highs[j]) - MathUtil.Pow3(lows[j])) / (3 * bendStiff[j]);
                zeroMomentSum[i] = zeroMomentSum[j] + (highs[j] - lows[j]) / bendStiff[j];
            }
        }

        /// <summary>Build the slices from a PairZr contour resampled at the given resolution.</summary>
        public static CutterBeamCompliance Build(
            IEnumerable<PairZr> beamContour,
            double elasticModulus_GPa,
            double sliceResolution_mm,
            bool pointedApex)
        {
            var c = beamContour?.ToList() ?? throw new ArgumentNullException(nameof(beamContour));
            if (c.Count < 2) throw new ArgumentException("beamContour must contain at least 2 knots.", nameof(beamContour));
            List<PairZr> intensive = c.GetIntensiveZrs(sliceResolution_mm).ToList();
            int n = intensive.Count;
            var pa = new List<double>(n); var pb = new List<double>(n);
            var pc = new List<double>(n); var pd = new List<double>(n);
            for (int k = 0; k < n - 1; k++)
            {
                PairZr p = intensive[k], q = intensive[k + 1];
                double dz = q.Z - p.Z; if (dz == 0) continue;
                double r = (q.R + p.R) / 2.0;
                pa.Add(p.Z); pb.Add(q.Z);
                pc.Add(elasticModulus_GPa * Math.PI * MathUtil.Pow4(r) / 4.0);
                pd.Add(elasticModulus_GPa * Math.PI * MathUtil.Square(r));
            }
            if (pa.Count == 0) throw new ArgumentException("beamContour yields no extruded slices.", nameof(beamContour));
            double tipR = c[0].R;
            return new CutterBeamCompliance(pa.ToArray(), pb.ToArray(), pc.ToArray(), pd.ToArray(),
                tipR, pointedApex && !(tipR > 0));
        }

        /// <summary>
        /// Bending compliance in μm/N at the load height (mm), per unit load at that height.
        /// Returns NaN at the pointed apex and 0 if the height is at or above <see cref="ExposedHeight_mm"/>.
        /// </summary>
        public double GetBendingPara_umdN(double loadHeight_mm)
        {
            if (!Prepare(loadHeight_mm, out double aFloor, out double loadZ, out int s, out double early)) return early;
            double es1 = secondMomentSum[s] + (MathUtil.Pow3(sliceHigh[s]) - MathUtil.Pow3(loadZ)) / (3 * bendingStiffness[s]);
            double c1  = firstMomentSum[s] + (MathUtil.Square(sliceHigh[s]) - MathUtil.Square(loadZ)) / (2 * bendingStiffness[s]);
            double c0  = zeroMomentSum[s] + (sliceHigh[s] - loadZ) / bendingStiffness[s];
            return es1 - 2 * aFloor * c1 + aFloor * aFloor * c0;
        }

        /// <summary>
        /// Bending response in μm/N at the observation height, given a unit load at the load height.
        /// The integrals start at the higher of the two heights.
        /// Returns NaN if either height is NaN, NaN at the pointed apex when both heights are 0,
        /// and 0 when the higher height is at or above <see cref="ExposedHeight_mm"/>.
        /// </summary>
        public double GetBendingPara_umdN(double loadHeight_mm, double observationHeight_mm)
        {
            double z1 = loadHeight_mm;
            double z2 = observationHeight_mm;
            if (double.IsNaN(z1) || double.IsNaN(z2)) return double.NaN;
            z1 = Math.Max(z1, 0);
            z2 = Math.Max(z2, 0);
            if (!Prepare(Math.Max(z1, z2), out _, out double z, out int s, out double early)) return early;
            double es1 = secondMomentSum[s] + (MathUtil.Pow3(sliceHigh[s]) - MathUtil.Pow3(z)) / (3 * bendingStiffness[s]);
            double c1  = firstMomentSum[s] + (MathUtil.Square(sliceHigh[s]) - MathUtil.Square(z)) / (2 * bendingStiffness[s]);
            double c0  = zeroMomentSum[s] + (sliceHigh[s] - z) / bendingStiffness[s];
            return es1 - (z1 + z2) * c1 + z1 * z2 * c0;
        }

        /// <summary>
        /// Axial deflection compliance in μm/N, per unit axial load at the load height (mm).
        /// Returns 0 if the height is at or above <see cref="ExposedHeight_mm"/> and NaN at the pointed apex.
        /// </summary>
        public double GetZDeflectionPara_umdN(double loadHeight_mm)
        {
            if (!Prepare(loadHeight_mm, out _, out double loadZ, out int s, out double early)) return early;
            return axialSum[s] + (sliceHigh[s] - loadZ) / axialStiffness[s];
        }

        /// <summary>Bending compliance at the tip.</summary>
        public double TipBendingPara_umdN => GetBendingPara_umdN(0);

        /// <summary>Axial deflection compliance at the tip.</summary>
        public double TipZDeflectionPara_umdN => GetZDeflectionPara_umdN(0);

        /// <summary>
        /// Locate the slice containing <paramref name="h"/>, with the floor/ceiling conventions shared
        /// across the bending/deflection reads:
        /// NaN at the pointed apex, 0 at-or-above the free end, finite otherwise.
        /// </summary>
        private bool Prepare(double h, out double aFloor, out double loadZ, out int sliceIndex, out double earlyResult)
        {
            sliceIndex = -1;
            loadZ = double.NaN;
            aFloor = h;
            if (double.IsNaN(aFloor))
            {
                earlyResult = double.NaN;
                return false;
            }

            if (aFloor < 0) aFloor = 0;
            if (aFloor >= ExposedHeight_mm)
            {
                earlyResult = 0;
                return false;
            }
            if (aFloor == 0 && IsPointed)
            {
                earlyResult = double.NaN;
                return false;
            }

            int i = Array.BinarySearch(sliceLow, aFloor);
            if (i < 0) i = ~i - 1;
            sliceIndex = Math.Max(0, i);
            loadZ = Math.Max(aFloor, sliceLow[sliceIndex]);
            earlyResult = double.NaN;
            return true;
        }
    }
}
