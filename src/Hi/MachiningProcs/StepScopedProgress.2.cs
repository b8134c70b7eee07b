using System;
using System.Collections.Generic;
using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

/// <summary>
/// Per-step progress sink for a single machining step. Reported messages are
/// buffered as <see cref="StepDiagnostic"/> entries carrying the step's metadata
/// and can be forwarded to an outer sink with <see cref="FlushTo"/>.
/// </summary>
public class StepScopedProgress : IProgress<IMessage>, IProgressMessage, IMessage, IMotionStepIndex
{
    public int StepIndex => this._stepIndex;

    public ISentenceCarrier? SentenceCarrier => this._sentenceCarrier;

    /// <summary>
    /// Returns the live buffer, so callers see later reports and can change it.
    /// </summary>
    public List<StepDiagnostic> MessageList => this._messages;

    /// <summary>
    /// Every message wrapped by this instance takes this step index and sentence carrier, which
    /// never change afterwards.
    /// </summary>
    public StepScopedProgress(int stepIndex, ISentenceCarrier? sentenceCarrier)
    {
        this._messages = new List<StepDiagnostic>();
        this._stepIndex = stepIndex;
        this._sentenceCarrier = sentenceCarrier;
    }

    /// <summary>
    /// A message that is already a StepDiagnostic keeps its own step metadata, even if it came from
    /// another step.
    /// </summary>
    public void Report(IMessage value)
    {
        /* Wrap foreign IMessage instances with the step's metadata; reuse
         * StepDiagnostic verbatim. */
        this._messages.Add(
            value switch
            {
                StepDiagnostic existing => existing,
                _ => new StepDiagnostic(this.StepIndex, this.SentenceCarrier, value),
            });
    }

    /// <summary>
    /// Forward all buffered messages to <paramref name="sink"/>.
    /// </summary>
    public void FlushTo(IProgress<StepDiagnostic>? sink)
    {
        // A null sink drops the flush, and the buffer is left as it was.
        if (sink is null) return;
        // Flushing leaves the buffer intact, so a second flush forwards the same messages again.
        foreach (var m in this._messages) sink.Report(m);
    }

    private readonly int _stepIndex;
    private readonly ISentenceCarrier? _sentenceCarrier;

    private readonly List<StepDiagnostic> _messages;

    /* ----- IMessage surface ---------------------------------------------- *
     * The accumulator itself surfaces as one IMessage per step, with
     * Detail = MessageList and fixed severity / category defaults.
     * Id and notification stay null.
     */
    Severity IMessage.GetSeverity() => Severity.Information;
    Category IMessage.GetCategory() => Category.Unspecified;
    string? IMessage.GetId() => null;
    string? IMessage.GetNotification() => null;
    /// <summary>
    /// The detail is the live buffer, not a snapshot.
    /// </summary>
    object? IMessage.GetDetail() => this._messages;
}
