/*
 * Carries a dwell definition as one settable double time value.
 */
namespace Hi.NcParsers.Keywords;

public interface IDwellDef
{
  double Time { get; set; }
}
