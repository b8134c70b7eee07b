/*
 * Carries a feedrate value with its term, unit string and a stated flag.
 */
namespace Hi.NcParsers.Keywords;

public interface IFeedrateDef
{
  double FeedrateValue { get; set; }

  string Term { get; set; }

  string Unit { get; set; }

  bool FeedrateStated { get; set; }
}
