/*
 * Translation claim that moves positions by PointTranslationXyz and coordinates by its negation,
 * so the two matrices undo each other. Its only modal flag is a mark built from a prefix and the
 * series code.
 */
using Hi.GeometrySimulation;
using Hi.Geom;

namespace DrameLio.SoftParsers.ClaimBased.Iso
{
	public class G54CoordinateClaim : ICoordinateTranslationClaim
	{
		public double G54SeriesCode { get; set; }
		/// <summary>
		/// Codes whose fractional part exceeds 0.01, such as 54.1, use the first format, and whole
		/// codes such as 54 use the second.
		/// </summary>
		public object CoordinateMark => Reg.G54CoordinateClaim.G54CoordinateClaimCoordinateMarkG + (G54SeriesCode % 1 > 0.01 ? G54SeriesCode.ToString(Reg.G54CoordinateClaim.G54CoordinateClaimCoordinateMarkG54SeriesCodeToStringFormat1) : G54SeriesCode.ToString(Reg.G54CoordinateClaim.G54CoordinateClaimCoordinateMarkG54SeriesCodeToStringFormat2));
		public object[] ModalFlags => new object[] { CoordinateMark };
		public Vec3d PointTranslationXyz { get; set; } = Vec3d.Zero;
		public Mat4d PosTransformMat4d => new(PointTranslationXyz);
		public Mat4d CdnTransformMat4d => new(-PointTranslationXyz);
	}
}
