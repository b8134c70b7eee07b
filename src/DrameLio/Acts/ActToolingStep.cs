/*
 * Tool change act that takes time. It holds a tool id and a duration, which is TimeSpan.Zero when
 * none is given. ActConverter encodes it as Option12.
 */
using System;
using App.Localization;
using App.Motion;

namespace DrameLio.Acts;

public class ActToolingStep : IActDuration, IActMachineStep,IActTooling {

    public int ToolId { get; set; }
    
    public TimeSpan ActDuration { get; set; }

    public ActToolingStep(int toolId, TimeSpan? actDuration = null) {
        ToolId = toolId;
        ActDuration = actDuration ?? TimeSpan.Zero;
    }

    public override string ToString() {
        return $"{SR.ToolingStep} : {ToolId}{StringTable.CachedText110()}";
    }

}
