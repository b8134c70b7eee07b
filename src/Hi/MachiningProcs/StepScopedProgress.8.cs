/*
 * Collects the diagnostics reported while one machining step runs, tagging each plain message with
 * this step's index and sentence carrier, and later replays them in report order to a step-level
 * sink through FlushTo. The object also presents itself as an Info-level System message whose
 * detail is that same list.
 */
using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

/// <summary>
/// 在单步执行期间为该步骤内的组件提供隔离的诊断收集上下文。
/// </summary>
public class StepScopedProgress( int stepIndex, ISentenceCarrier sentenceCarrier ) : IProgress<IMessage>, IProgressMessage, IMessage, IMotionStepIndex {
    public int StepIndex => stepIndex;
    public ISentenceCarrier SentenceCarrier => sentenceCarrier;

    private readonly List<StepDiagnostic> messageList = [];

    /// <summary>
    /// 步骤内收集的所有诊断消息。
    /// </summary>
    public List<StepDiagnostic> MessageList => this.messageList;

    /// <summary>
    /// 接收并包装组件报告的诊断消息。
    /// </summary>
    public void Report( IMessage value )
        => this.messageList.Add(value as StepDiagnostic
                                ?? new StepDiagnostic(this.StepIndex, this.SentenceCarrier, value));

    /// <summary>
    /// 执行结束时将步骤级诊断转发到实例级全局收集上下文。
    /// </summary>
    public void FlushTo( IProgress<StepDiagnostic>? sink ) {
        if ( sink is null )
            return;
        // The list is not cleared afterwards, so calling FlushTo twice reports each message again.
        foreach ( var message in this.messageList )
            sink.Report(message);
    }

    #region IMessage
    Severity IMessage.GetSeverity() => Severity.Info;
    Category IMessage.GetCategory() => Category.System;
    string? IMessage.GetId() => null;
    string? IMessage.GetNotification() => null;
    object? IMessage.GetDetail() => this.messageList;
    #endregion
}
