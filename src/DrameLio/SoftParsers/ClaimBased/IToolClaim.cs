/*
 * Declares a claim that holds one settable, untyped T value.
 */
namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IToolClaim : IClaim
    {
        object T { get; set; }
    }
}
