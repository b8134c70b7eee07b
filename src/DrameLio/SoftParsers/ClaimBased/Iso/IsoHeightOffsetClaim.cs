/*
 * Pairs an H identifier with a height offset in millimetres, serving both the height-id and
 * height-offset claim contracts.
 */
using Hi.GeometrySimulation;
using Hi.Geom;

namespace DrameLio.SoftParsers.ClaimBased.Iso
{
	public class IsoHeightOffsetClaim : IIsoHeightIdClaim, IHeightOffsetClaim
	{
		public double HId { get; set; }
		public double HeightOffset_mm { get; set; }
	}
}
