/*
 * Holds a program-stop definition's term as one settable string.
 */
namespace Hi.NcParsers.Keywords;

public interface IProgramStopDef
{
  string Term { get; set; }
}
