/*
 * Declares a claim that supplies two read-only Mat4d matrices, PosTransformMat4d and
 * CdnTransformMat4d.
 */
using Hi.Geom;

namespace DrameLio.SoftParsers.ClaimBased
{
    public interface ICoordinateTransformationClaim : IClaim
    {
        Mat4d PosTransformMat4d { get; }
        Mat4d CdnTransformMat4d { get; }
    }
}
