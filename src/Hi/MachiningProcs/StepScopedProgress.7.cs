/*
 * Collects messages reported during one machining step, tagging each with the step index and
 * sentence carrier given at construction, then replays them in report order into a step-aware
 * sink. The object also acts as a message whose detail is the captured list.
 */
using System;
using System.Collections.Generic;
using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs
{
    /// <summary>
    /// Per-step progress capture that records step identity on each reported message for later ordered flush.
    /// </summary>
    public class StepScopedProgress : IProgress<IMessage>, IProgressMessage, IMessage, IMotionStepIndex
    {
        private readonly int stepIndex;
        private readonly ISentenceCarrier sentenceCarrier;
        private readonly List<StepDiagnostic> messageList;

        public int StepIndex { get { return stepIndex; } }
        public ISentenceCarrier SentenceCarrier { get { return sentenceCarrier; } }

        public List<StepDiagnostic> MessageList { get { return messageList; } }

        public StepScopedProgress(int stepIndex, ISentenceCarrier sentenceCarrier)
        {
            messageList = new List<StepDiagnostic>();
            this.stepIndex = stepIndex;
            this.sentenceCarrier = sentenceCarrier;
        }

        public void Report(IMessage value)
        {
            // A StepDiagnostic is stored as-is and keeps its own step identity; any other message
            // is wrapped with this object's index and carrier.
            MessageList.Add(value is StepDiagnostic stepDiagnostic ? stepDiagnostic : new StepDiagnostic(StepIndex, SentenceCarrier, value));
        }

        /// <summary>
        /// Flush captured diagnostics to a step-aware sink (ordering is caller responsibility).
        /// </summary>
        public void FlushTo(IProgress<StepDiagnostic> sink)
        {
            // A null sink makes the flush do nothing.
            if (sink == null)
            {
                return;
            }

            // The list is not cleared, so flushing twice reports every item again.
            foreach (var item in MessageList)
            {
                sink.Report(item);
            }
        }

        /// <summary>
        /// Severity is fixed, whatever the captured messages' own severities are.
        /// </summary>
        Severity IMessage.GetSeverity() => Severity.Information;
        Category IMessage.GetCategory() => Category.None;
        string IMessage.GetId() => null;
        string IMessage.GetNotification() => null;

        /// <summary>
        /// Returns the live list, so later reports show up through it.
        /// </summary>
        object IMessage.GetDetail() => MessageList;
    }
}
