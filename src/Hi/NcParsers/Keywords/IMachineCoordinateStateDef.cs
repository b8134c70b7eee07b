/*
 * Holds MachineCoordinateState as a settable JSON object.
 */
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords;

public interface IMachineCoordinateStateDef
{
  JsonObject MachineCoordinateState { get; set; }
}
