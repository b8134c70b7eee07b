/*
 * Declares a claim that carries one settable Vec3d feature position.
 */
using Hi.Geom;

namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IFeatureXyzClaim : IClaim
    {
        Vec3d FeatureXyz { get; set; }
    }
}
