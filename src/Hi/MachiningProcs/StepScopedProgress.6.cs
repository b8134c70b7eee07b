/*
 * Collects messages reported during one machining step, tags each with that step's index and
 * sentence carrier, and keeps them until FlushTo passes them to a caller's sink. The object also
 * acts as a single Information-severity message whose detail is the collected list.
 */
using System;
using System.Collections.Generic;

using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

/// <summary>
/// ステップ実行中の進捗報告を受け取り、ステップ番号と SentenceCarrier
/// 情報を付与した <see cref="StepDiagnostic"/> として蓄積するクラス。
/// 蓄積したメッセージは <see cref="FlushTo"/> で
/// 呼び出し元提供の <c>IProgress&lt;StepDiagnostic&gt;</c> へ送出できる。
/// </summary>
public class StepScopedProgress
    : IProgress<IMessage>
    , IProgressMessage
    , IMotionStepIndex
{
    private readonly int _stepIndex;
    private readonly ISentenceCarrier? _sentenceCarrier;
    private readonly List<StepDiagnostic> _messageList;

    /// <summary>対象ステップのインデックス</summary>
    public int StepIndex
        => _stepIndex;

    /// <summary>
    /// 対象ステップの元となった Sentence 情報。
    /// 非該当時は null。
    /// </summary>
    public ISentenceCarrier? SentenceCarrier
        => _sentenceCarrier;

    public List<StepDiagnostic> MessageList
        => _messageList;

    public StepScopedProgress(
        int stepIndex, ISentenceCarrier? sentenceCarrier)
    {
        _messageList = [];
        _stepIndex = stepIndex;
        _sentenceCarrier = sentenceCarrier;
    }

    public void Report(IMessage value)
    {
        // A message that is already a StepDiagnostic is stored unchanged and keeps its own step
        // index. Any other message is wrapped with this step's index and carrier.
        MessageList.Add(
            value as StepDiagnostic
            ?? new StepDiagnostic(StepIndex, SentenceCarrier, value));
    }

    /// <summary>蓄積したメッセージを送出先に送出する。</summary>
    public void FlushTo(IProgress<StepDiagnostic>? sink)
    {
        // A null sink makes flushing do nothing. The list is never cleared, so a second flush
        // sends every message again.
        if (null == sink)
            return;
        foreach (var diag in MessageList)
            sink.Report(diag);
    }

    #region IMessage 実装

    Severity IMessage.GetSeverity()
        => Severity.Information;

    Category IMessage.GetCategory()
        => Category.None;

    string IMessage.GetId()
        => null!;

    string IMessage.GetNotification()
        => null!;

    object? IMessage.GetDetail()
        => MessageList;

    #endregion
}
