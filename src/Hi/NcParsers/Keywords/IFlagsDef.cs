/*
 * Holds a settable, mutable list of string flags for a definition.
 */
namespace Hi.NcParsers.Keywords;

public interface IFlagsDef
{
  List<string> Flags { get; set; }
}
