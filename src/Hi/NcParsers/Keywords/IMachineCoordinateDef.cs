/*
 * Exposes a nullable, settable JsonArray property for implementers to hold.
 */
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Keywords;

public interface IMachineCoordinateDef
{
    JsonArray? MachineCoordinate { get; set; }
}
