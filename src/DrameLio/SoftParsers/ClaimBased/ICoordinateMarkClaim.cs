/*
 * Declares a claim that exposes one untyped coordinate mark beside its modal flags.
 */
namespace DrameLio.SoftParsers.ClaimBased
{
    public interface ICoordinateMarkClaim : IClaim, IModalFlagClaim
    {
        object CoordinateMark { get; }
    }
}
