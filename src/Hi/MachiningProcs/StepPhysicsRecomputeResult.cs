/*
 * Immutable record of a recompute's outcome, step range, per-kind step counts and tools in scope.
 */
using System.Collections.Generic;

namespace Hi.MachiningProcs
{
    public sealed record StepPhysicsRecomputeResult(StepPhysicsRecomputeOutcome Outcome, int BeginStepIndex, int EndStepIndex, int ForceStepCount, int BriefRebuiltStepCount, int SeqStepCount, bool ThermalSkippedForSomeTool, IReadOnlyList<int> ToolIdsInScope);
}
