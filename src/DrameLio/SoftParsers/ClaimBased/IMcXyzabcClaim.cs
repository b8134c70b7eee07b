/*
 * Adds a settable DVec3d McXyzabc on top of the McXyz claim.
 */
using Hi.Geom;
using DrameLio.Xyzabc;

namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IMcXyzabcClaim : IClaim, IGetMcXyzabc, ISetMcXyzabc, IMcXyzClaim
    {
        DVec3d McXyzabc { get; set; }
    }
}
