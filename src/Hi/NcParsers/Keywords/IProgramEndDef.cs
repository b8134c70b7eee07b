/*
 * Holds a program-end definition's term as one settable string.
 */
namespace Hi.NcParsers.Keywords;

public interface IProgramEndDef
{
  string Term { get; set; }
}
