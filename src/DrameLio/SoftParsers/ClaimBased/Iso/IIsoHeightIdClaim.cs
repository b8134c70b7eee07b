/*
 * Declares a claim that holds one settable double value, HId.
 */
namespace DrameLio.SoftParsers.ClaimBased.Iso
{
    public interface IIsoHeightIdClaim : IClaim
    {
        double HId { get; set; }
    }
}
