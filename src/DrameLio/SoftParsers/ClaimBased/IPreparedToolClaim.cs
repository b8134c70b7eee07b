/*
 * Declares a claim that holds one settable, untyped PreparedT value.
 */
namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IPreparedToolClaim : IClaim
    {
        object PreparedT { get; set; }
    }
}
