/*
 * Declares a claim with a settable positioning mode that is UnDefined, Absolute or Incremental.
 */
namespace DrameLio.SoftParsers.ClaimBased
{
    public interface IPositioningModeClaim : IClaim
    {
        PositioningMode AbsRelCoordinateMode { get; set; }
    }

    public enum PositioningMode
    {
        UnDefined,
        Absolute,
        Incremental
    }
}
