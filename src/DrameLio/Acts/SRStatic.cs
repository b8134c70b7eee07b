/*
 * Keys for arc and tool-tip messages; each equals its member name through nameof, so
 * RadiusAt_begin_mm holds "RadiusAt_begin_mm".
 */
namespace DrameLio.Acts
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SRStatic
    {
        public const string ArcDegenerateNoCenterMove = nameof(ArcDegenerateNoCenterMove);
        public const string ArcRadiusDifferenceBeyondDownload = nameof(ArcRadiusDifferenceBeyondDownload);
        public const string ArcRadiusDifferenceBeyondTolerance = nameof(ArcRadiusDifferenceBeyondTolerance);
        public const string RadiusAt_begin_mm = nameof(RadiusAt_begin_mm);
        public const string RadiusAt_end_mm = nameof(RadiusAt_end_mm);
        public const string RadiusDifference_mm = nameof(RadiusDifference_mm);
        public const string ToolTipTravel_mm = nameof(ToolTipTravel_mm);
    }
}
