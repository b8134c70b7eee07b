/*
 * Holds ProgramToMcTransform as a settable JSON array.
 */
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords;

public interface ITransformationDef
{
  JsonArray ProgramToMcTransform { get; set; }
}
