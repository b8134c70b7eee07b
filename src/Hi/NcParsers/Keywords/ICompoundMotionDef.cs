/*
 * Gives a compound motion definition one settable string term.
 */
namespace Hi.NcParsers.Keywords;

public interface ICompoundMotionDef
{
  string Term { get; set; }
}
