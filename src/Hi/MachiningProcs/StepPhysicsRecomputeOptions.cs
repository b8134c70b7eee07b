/*
 * Carries init-only settings for a step physics recompute: delegates that read luggage and briefs
 * and write amendments, progress and cancellation hooks, a pacing callback, sizes and an optional
 * tool id.
 */
using Hi.Common.Messages;
using Hi.Common.ParallelBulkUtils;
using Hi.MachiningSteps;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Hi.MachiningProcs
{
    public sealed class StepPhysicsRecomputeOptions
    {
        public ReadBulkDelegate<StepLuggage> LuggageReader { get; init; }
        public Func<int, int, Dictionary<int, StepLuggageKinds>> StoredLuggageKindsReader { get; init; }
        public ReadBulkDelegate<StepBrief> BriefReader { get; init; }
        public Func<int, int, HashSet<int>> StoredStepBriefIndicesReader { get; init; }
        public Action<IReadOnlyList<StepPhysicsAmendment>> AmendmentWriter { get; init; }
        public Action<MachiningStep> InspectingSlotRefill { get; init; }
        public IProgress<IMessage> Progress { get; init; }
        public CancellationToken CancellationToken { get; init; }
        public Action Pace { get; init; }
        /// <summary>
        /// Defaults to 1024; the refresh stride defaults to 1.
        /// </summary>
        public int ChunkSize { get; init; } = 1024;
        public int DrawingRefreshChunkStride { get; init; } = 1;

        /// <summary>
        /// Null unless set.
        /// </summary>
        public int? ToolId { get; init; }
    }
}
