/*
 * Holds coolant state as an on flag plus a mode string.
 */
namespace Hi.NcParsers.Keywords;

public interface ICoolantDef
{
  bool IsOn { get; set; }

  string Mode { get; set; }
}
