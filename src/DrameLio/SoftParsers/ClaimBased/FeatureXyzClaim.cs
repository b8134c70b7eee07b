/*
 * Holds one settable Vec3d, FeatureXyz, for the IFeatureXyzClaim contract.
 */
using Hi.Geom;

namespace DrameLio.SoftParsers.ClaimBased
{
	public class FeatureXyzClaim : IFeatureXyzClaim
	{
		public Vec3d FeatureXyz { get; set; }
	}
}
