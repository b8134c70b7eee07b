/*
 * Builds a cutter's beam contour as z–r points. For a constant-ratio or flute-dependent inner
 * profile, every shaper-profile radius is scaled by a flute ratio; any other inner profile returns
 * its own list. A constant ratio is blended through InterpolateRatio, with the Standard and
 * HighStrength family values as knots.
 */
using System.Collections.Generic;
using System.Linq;
using Hi.Geom;
using Hi.Milling.Cutters;

namespace App.Motion
{
    internal static class ProfileMath
    {
        internal static double FluteRatioForFamily(int fluteCount, FluteSectionFamily family)
            => FluteRatioTable.A(fluteCount, family);

        internal static double BlendedFluteRatio(double ratio, int fluteCount)
            => InterpolateRatio(
                ratio,
                FluteRatioForFamily(fluteCount, FluteSectionFamily.Standard),
                FluteDependentAreaEquivalentRatioProfile.GetRadiusRatio(fluteCount, FluteSectionFamily.Standard),
                FluteRatioForFamily(fluteCount, FluteSectionFamily.HighStrength),
                FluteDependentAreaEquivalentRatioProfile.GetRadiusRatio(fluteCount, FluteSectionFamily.HighStrength));

        /// <summary>
        /// Piecewise-linear map through (0, 0), (x1, y1), optionally (x2, y2), and (1, 1).
        /// </summary>
        internal static double InterpolateRatio(double x, double y1, double x1, double y2, double x2)
        {
            // The first segment runs from the origin; with x1 >= 1 it covers every x. For example,
            // x=0.2, x1=0.4, y1=0.6 gives 0.3.
            if (x <= x1 || x1 >= 1)
                return y1 * (x / x1);
            // The second knot counts only when it lies strictly between x1 and 1 and rises above
            // y1.
            if (x2 > x1 && x2 < 1 && y2 > y1)
            {
                if (x <= x2)
                    return y2 - (x2 - x) * ((y2 - y1) / (x2 - x1));
                // Past x2, the final segment to (1, 1) starts from the second knot.
                y1 = y2;
                x1 = x2;
            }
            return 1 - (1 - x) * ((1 - y1) / (1 - x1));
        }

        internal static List<PairZr> BuildProfilePoints(MillingCutter cutter)
        {
            IShaperProfile inner = cutter?.InnerBeamProfile;
            if (!(inner is FluteDependentAreaEquivalentRatioProfile || inner is ConstRatioProfile))
                return inner?.GetZrList();

            // Missing fluting gives a flute count of 0.
            int fluteCount = cutter.Fluting?.GetFluteNum() ?? 0;
            double scale = inner is ConstRatioProfile constRatio
                ? BlendedFluteRatio(constRatio.RadiusRatio, fluteCount)
                : FluteRatioForFamily(fluteCount, ((FluteDependentAreaEquivalentRatioProfile)inner).Family);

            List<PairZr> shaperZrs = cutter.ShaperProfile?.GetZrList();
            if (shaperZrs == null)
                return null;
            // Only R is scaled; Z stays unchanged.
            return shaperZrs.Select(p => new PairZr(p.Z, p.R * scale)).ToList();
        }
    }
}
