using App.Localization;

namespace Hi.MachiningSteps
{
    /// <summary>A batch of step consignments could not be written. The message reports the batch's step span, how many of its
    /// consignments carry a step, and the original failure, which is also kept as the inner exception.</summary>
    public sealed class StepConsignmentWriteException : System.Exception {
        /// <summary>The smallest step index in the batch; null when the batch held no consignment.</summary>
        public int? FirstStepIndex { get; }
        /// <summary>The largest step index in the batch; null when the batch held no consignment.</summary>
        public int? LastStepIndex { get; }
        /// <summary>How many consignments the batch held.</summary>
        public int Count { get; }
        /// <summary>How many of the batch's consignments carry a step.</summary>
        public int PublishedCount { get; }
        /// <summary>The step index of the first consignment in batch order that carries a step; null when none does.</summary>
        public int? FirstPublishedStepIndex { get; }

        /// <summary>Builds the exception from the summary of the attempted batch and the original failure.</summary>
        public StepConsignmentWriteException(System.Collections.Generic.IReadOnlyList<StepConsignment> consignments , System.Exception innerException)
            : this(BatchDiagnostics(consignments), innerException) { }

        private StepConsignmentWriteException(in WriteSummary s , System.Exception innerException)
            : base(ComposeMessage(in s , innerException), innerException) {
            this.FirstStepIndex = s.FirstStepIndex;
            this.LastStepIndex = s.LastStepIndex;
            this.Count = s.Count;
            this.PublishedCount = s.PublishedCount;
            this.FirstPublishedStepIndex = s.FirstPublishedStepIndex;
        }
        /// <summary>The batch's span and counts, in one pass. Null entries are skipped.</summary>
        private static WriteSummary BatchDiagnostics(System.Collections.Generic.IReadOnlyList<StepConsignment> consignments) {
            int? firstStepIndex = null;   // smallest step index
            int? lastStepIndex = null;    // largest step index
            int? publishedFirstStepIndex = null;   // step index of the first consignment carrying a step
            int count = 0;                // the batch's consignment count
            int publishedCount = 0;       // how many consignments carry a step
            if (consignments != null) {
                foreach (var consignment in consignments) {
                    if (consignment == null) continue;
                    ++count;
                    var stepIndex = consignment.StepIndex;
                    if (firstStepIndex == null || stepIndex < firstStepIndex) firstStepIndex = stepIndex;
                    if (lastStepIndex == null || stepIndex > lastStepIndex) lastStepIndex = stepIndex;
                    if (consignment.HasStep) {
                        ++publishedCount;
                        if (publishedFirstStepIndex == null) publishedFirstStepIndex = stepIndex;
                    }
                }
            }
            return new WriteSummary(firstStepIndex , lastStepIndex , count , publishedCount , publishedFirstStepIndex);
        }
        /// <summary>The message: the step span (a single step, a range, or unknown when no step index is known), the counts, and
        /// <paramref name="innerException"/>'s message when there is one.</summary>
        private static string ComposeMessage(in WriteSummary s , System.Exception innerException) {
            string range;
            if (s.FirstStepIndex != null) {
                range = s.FirstStepIndex == s.LastStepIndex
                    ? StringTable.CachedString1470() + s.FirstStepIndex
                    : StringTable.CachedString1469() + s.FirstStepIndex + StringTable.CachedText115() + s.LastStepIndex;
            } else {
                range = StringTable.CachedString1471();
            }
            string published;
            if (s.Count == 0) published = StringTable.CachedText17();
            else if (s.PublishedCount == s.Count)
                published = s.Count == 1 ? StringTable.CachedString1478() : StringTable.CachedString1451() + s.Count + StringTable.CachedString1477();
            else if (s.PublishedCount != 0)
                published = StringTable.CachedString1451() + s.Count + StringTable.CachedString1472() + s.PublishedCount + StringTable.CachedString1473() + (s.Count - s.PublishedCount) + StringTable.CachedString1474();
            else
                published = s.Count == 1 ? StringTable.CachedString1476() : StringTable.CachedString1451() + s.Count + StringTable.CachedString1475();
            string cause = innerException == null ? StringTable.CachedText17() : StringTable.CachedString531() + innerException.Message;
            return StringTable.CachedString1479() + range + published + cause;
        }

        /// <summary>The span and counts of an attempted batch.</summary>
        private readonly record struct WriteSummary(int? FirstStepIndex , int? LastStepIndex , int Count , int PublishedCount , int? FirstPublishedStepIndex);
    }
}
