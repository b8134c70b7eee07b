/*
 * Carries a settable UnparsedText string for a definition.
 */
namespace Hi.NcParsers.Keywords;

public interface IUnparsedTextDef
{
  string UnparsedText { get; set; }
}
