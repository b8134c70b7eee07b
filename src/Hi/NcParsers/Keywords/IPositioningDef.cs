/*
 * Pairs a positioning term string with a positioning mode string.
 */
namespace Hi.NcParsers.Keywords;

public interface IPositioningDef
{
  string Term { get; set; }

  string Mode { get; set; }
}
