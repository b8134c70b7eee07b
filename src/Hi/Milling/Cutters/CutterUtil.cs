using Hi.Geom;
using NormeTo;
using Hi.NcMech;

namespace Hi.Milling.Cutters
{
    /// <summary>
    /// Extension helpers for cutters.
    /// </summary>
    public static class CutterUtil
    {
        /// <summary>
        /// Total STL surface area of the cutter's tool-shape solid (mm²), or <c>null</c> when the cutter is null.
        /// </summary>
        public static double? GetCutterBodyCoolingArea_mm2(this ICutter cutter)
            => cutter?.ShaperTopoBrick.GetSolid().GetStl().Area;
    }
}
