/*
 * Stores HId and HeightOffset_mm independently; both start at 0, so a new instance does not read
 * as unspecified.
 */
namespace Hi.NcParsers.Claims.Iso
{
    [Obsolete]
    public class IsoHeightOffsetClaim : IIsoHeightIdClaim, IHeightOffsetClaim
    {
        private double hId;
        public double HId { get => hId; set => hId = value; }

        private double heightOffset_mm;
        public double HeightOffset_mm { get => heightOffset_mm; set => heightOffset_mm = value; }
    }
}
