/*
 * Describes a canned cycle by a term, a return mode and a JSON object of parameters.
 */
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords;

public interface ICannedCycleDef
{
  string Term { get; set; }

  string ReturnMode { get; set; }

  JsonObject Params { get; set; }
}
