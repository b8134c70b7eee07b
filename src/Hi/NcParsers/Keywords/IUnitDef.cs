/*
 * Pairs a unit term string with a unit system string.
 */
namespace Hi.NcParsers.Keywords;

public interface IUnitDef
{
  string Term { get; set; }

  string System { get; set; }
}
