/*
 * Holds parsing output as any JSON node, so an object, array or value.
 */
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords;

public interface IParsingDef
{
  JsonNode Parsing { get; set; }
}
