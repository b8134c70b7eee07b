/*
 * Declares a claim that exposes a read-only array of untyped modal flags.
 */
namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IModalFlagClaim : IClaim
    {
        object[] ModalFlags { get; }
    }
}
