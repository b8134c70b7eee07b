/*
 * Extends the transformation claim with a read-only Vec3d point translation.
 */
using Hi.Geom;

namespace DrameLio.SoftParsers.ClaimBased
{
    public interface ICoordinateTranslationClaim : ICoordinateTransformationClaim, IClaim
    {
        Vec3d PointTranslationXyz { get; }
    }
}
