/*
 * Holds one settable Vec3d, McXyz, for the IMcXyzClaim contract.
 */
using Hi.Geom;

namespace DrameLio.SoftParsers.ClaimBased
{
	public class McXyzClaim : IMcXyzClaim
	{
		public Vec3d McXyz { get; set; }
	}
}
