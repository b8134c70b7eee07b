using App.Selection;
using Hi.Cbtr;
using Hi.Geom;

namespace Hi.Milling.Engagements
{
    public static class MillingEngagementUtil
    {
        /// <summary>The distinct heights of the profile's points, ascending: the boundaries of the cutter layers.</summary>
        public static List<double> GetLayerHeights(List<PairZr> zrs)
            => zrs?.Select(p => p.Z).Where(z => !double.IsNaN(z)).Distinct().OrderBy(z => z).ToList();

        /// <summary>The layers between <paramref name="layerHeights"/>, each cut into slices no thicker than <paramref name="gap"/>: slice middle height to thickness.</summary>
        public static SortedList<double, double> GetZToDzList(List<double> layerHeights, double gap)
            => MachiningNative.GetZToDzTable(layerHeights?.ToArray(), gap);

        /// <summary>
        /// The engagement of the cutter of profile <paramref name="zrs"/> at its pose (tool-running coordinates, tip at the origin)
        /// against <paramref name="stock"/> after the step's removal: a layer per entry of <paramref name="zToDz"/>, a division engaged
        /// where the material touches the edge, i.e. where the point three quarters of a cube width outside the edge lies in the material.
        /// </summary>
        public static LayerMillingEngagement GetLayerMillingEngagement(CubeTree stock, List<PairZr> zrs, SortedList<double, double> zToDz,
            mat4d_t cdnTransformToolRunningToWorkpieceGeom, int rotationDivisionNum)
        {
            var engagement = new LayerMillingEngagement(rotationDivisionNum);
            foreach (var (z, dz) in zToDz)
            {
                double r = PairZrUtil.GetMaxRByZ(zrs, z), probe = r + 0.75 * stock.Resolution;
                if (!(r > 0))
                    continue;
                int layer = engagement.Add(z, dz, r);
                for (int d = 0; d < rotationDivisionNum; d++)
                {
                    double a = engagement.GetAngle_rad(d);
                    engagement.BitwiseMillingEngagement[layer, d] =
                        stock.IsInside(new vec3d_t(probe * Math.Cos(a), probe * Math.Sin(a), z) * cdnTransformToolRunningToWorkpieceGeom);
                }
            }
            return engagement;
        }

        /// <summary>
        /// The contact contours of <paramref name="engagement"/> on workpiece-geometry coordinates: for each layer, a quad over each run
        /// of engaged divisions on the front half (facing the tool-running X), oriented so its normal points along the motion.
        /// </summary>
        public static List<List<vec3d_t>> GetContactContours(LayerMillingEngagement engagement, mat4d_t cdnTransformToolRunningToWorkpieceGeom)
        {
            var contours = new List<List<vec3d_t>>();
            int n = engagement.RotationDivisionNum, start = (3 * n + 3) / 4;
            for (int layer = 0; layer < engagement.Count; layer++)
            {
                double r = engagement.R_mm[layer], z0 = engagement.Z_mm[layer] - engagement.Dz_mm[layer] / 2, z1 = z0 + engagement.Dz_mm[layer];
                int runBegin = -1;
                for (int k = 0; k <= n; k++)
                {
                    int d = (start + k) % n;
                    bool on = k < n && Math.Cos(engagement.GetAngle_rad(d)) > 0 && engagement.IsEngaged(layer, d);
                    if (on && runBegin < 0) runBegin = k;
                    if (on || runBegin < 0) continue;
                    double a = 2 * Math.PI * (start + runBegin) / n, b = 2 * Math.PI * (start + k) / n;
                    vec3d_t pa = new(r * Math.Cos(a), r * Math.Sin(a), z0), pb = new(r * Math.Cos(b), r * Math.Sin(b), z0), up = new(0, 0, z1 - z0);
                    contours.Add(new List<vec3d_t> { pa, pb, pb + up, pa + up }.Select(p => p * cdnTransformToolRunningToWorkpieceGeom).ToList());
                    runBegin = -1;
                }
            }
            return contours;
        }

        /// <summary>
        /// The height [mm] from the tool tip at which the engaged edge cuts: the mean height of the engaged layers above
        /// <paramref name="trialClippingHeight_mm"/>, weighted by engaged share and thickness; the tip (0) for a plunge with no
        /// engaged layer, NaN otherwise.
        /// </summary>
        public static double GetEngagedEdgeHeightFromToolTip_mm(LayerMillingEngagement engagement, List<PairZr> zrs,
            double trialClippingHeight_mm, bool isMovingDown)
        {
            double sum = 0, weight = 0;
            for (int i = 0; i < (engagement?.Count ?? 0); i++)
            {
                if (engagement.Z_mm[i] + engagement.Dz_mm[i] / 2 < trialClippingHeight_mm)
                    continue;
                double w = engagement.GetEngagedRatio(i) * engagement.Dz_mm[i];
                sum += w * engagement.Z_mm[i];
                weight += w;
            }
            if (weight > 0)
                return sum / weight;
            return isMovingDown ? zrs?.Min(p => p.Z) ?? 0 : double.NaN;
        }
    }
}
