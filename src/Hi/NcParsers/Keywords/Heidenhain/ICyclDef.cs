/*
 * Holds a cycle definition's CyclHead as one settable string.
 */
namespace Hi.NcParsers.Keywords.Heidenhain;

public interface ICyclDef
{
  string CyclHead { get; set; }
}
