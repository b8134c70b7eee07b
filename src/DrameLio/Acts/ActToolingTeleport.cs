/*
 * Tool change act with no duration that holds only the tool id. ActConverter encodes it as
 * Option13.
 */
using App.Localization;
using App.Motion;

namespace DrameLio.Acts;

public class ActToolingTeleport : IActTooling {

    public int ToolId { get; set; }

    public ActToolingTeleport(int toolId) {
        ToolId = toolId;
    }

    public override string ToString() {
        return $"{SR.ToolingTeleport} : {ToolId}{StringTable.CachedText110()}";
    }

}
