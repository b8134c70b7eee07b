/*
 * Declares a claim that carries one settable height offset in millimetres.
 */
namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IHeightOffsetClaim : IClaim
    {
        double HeightOffset_mm { get; set; }
    }
}
