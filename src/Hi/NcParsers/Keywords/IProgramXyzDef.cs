/*
 * Holds ProgramXyz data as a settable JSON object.
 */
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords;

public interface IProgramXyzDef
{
  JsonObject ProgramXyz { get; set; }
}
