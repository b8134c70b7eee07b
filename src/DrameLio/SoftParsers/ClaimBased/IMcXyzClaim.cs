/*
 * Declares a claim that carries one settable Vec3d McXyz value.
 */
using Hi.Geom;

namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IMcXyzClaim : IClaim
    {
        Vec3d McXyz { get; set; }
    }
}
