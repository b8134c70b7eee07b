/*
 * Buffers the messages reported during one step and later forwards them as StepDiagnostic entries.
 * Report only appends to MessageList, so nothing reaches a sink until FlushTo runs. The object
 * also serves as a system-category IMessage whose detail is that list.
 */
using System;
using System.Collections.Generic;
using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

public class StepScopedProgress : IProgress<IMessage>, IProgressMessage, IMotionStepIndex
{
    private readonly ISentenceCarrier sentenceCarrier;

    private readonly List<IMessage> messageList;

    public int StepIndex { get; private set; }

    public ISentenceCarrier SentenceCarrier => sentenceCarrier;

    public List<IMessage> MessageList => messageList;

    public StepScopedProgress(int stepIndex, ISentenceCarrier sentenceCarrier)
    {
        this.messageList = new List<IMessage>();
        StepIndex = stepIndex;
        this.sentenceCarrier = sentenceCarrier;
    }
    public void Report(IMessage value) => MessageList.Add(value);

    internal void SetStepIndex(int stepIndex) => StepIndex = stepIndex;

    public void FlushTo(IProgress<StepDiagnostic>? sink)
    {
        if (sink == null) return;
        foreach (var m in MessageList)
            sink.Report(m as StepDiagnostic ??
                        new StepDiagnostic(StepIndex, SentenceCarrier, m));
    }

    Severity IMessage.GetSeverity() => Severity.None;
    Category IMessage.GetCategory() => Category.System;
    string? IMessage.GetId() => null;
    string? IMessage.GetNotification() => null;
    object? IMessage.GetDetail() => MessageList;
}
