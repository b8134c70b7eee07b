using System;
using System.Collections.Generic;
using Hi.MachiningSteps;
using Hi.Common.Messages;
using Hi.NcParsers;

namespace Hi.MachiningProcs;

/// <summary>
/// 단일 step 실행을 위한 progress sink. step 안에서 발생한 progress를 모두 버퍼에 모으고,
/// 버퍼 + 메타(stepIndex, sc)를 <see cref="StepDiagnostic"/>으로 상위 sink에 flush한다.
///
/// 단계별 실행 흐름:
///   1) 이 인스턴스를 progress로 넘겨 step을 실행 → 내부 버퍼에만 누적 (sink 호출 없음)
///   2) step 종료 후 <see cref="FlushTo"/>로 상위 sink에 한 번에 전달
/// </summary>
public class StepScopedProgress 
    : IProgress<IMessage>
    , IProgressMessage
    , IMessage
    , IMotionStepIndex
{
    private readonly int stepIndex;
    private readonly ISentenceCarrier sc;
    private readonly List<StepDiagnostic> messageBuffer;

    #region properties
    /// <summary>step의 일련번호.</summary>
    public int StepIndex => stepIndex;
    
    /// <summary>step을 발생시킨 NC 문장 식별자.</summary>
    public ISentenceCarrier SentenceCarrier => sc;
    #endregion

    /// <summary>버퍼 내 메시지를 수집.</summary>
    public List<StepDiagnostic> MessageList => messageBuffer;

    #region constructors
    /// <summary>
    /// step index, NC 문장 식별자를 지정해서 객체를 생성.
    /// </summary>
    /// <param name="stepIndex">step의 일련번호</param>
    /// <param name="sentenceCarrier">NC 문장 식별자</param>
    public StepScopedProgress(int stepIndex, ISentenceCarrier sentenceCarrier)
    {
        // Each instance owns its own buffer, so messages from different steps never mix.
        this.messageBuffer = new List<StepDiagnostic>();
        this.stepIndex = stepIndex;
        this.sc = sentenceCarrier;
    }
    #endregion

    #region public methods
    /// <summary>step 내부에서 발생한 메시지를 버퍼에 추가.</summary>
    public void Report(IMessage value)
    {
        // 이미 진단 객체면 메타가 붙어 있으니 그대로 담고,
        // 일반 메시지면 이 step의 메타를 붙여 진단으로 감싼다.
        MessageList.Add((value is StepDiagnostic d)
            ? d
            : new StepDiagnostic(StepIndex, SentenceCarrier, value));
    }

    /// <summary>버퍼 + 메타를 상위 sink로 1회 flush.</summary>
    public void FlushTo(IProgress<StepDiagnostic> sink)
    {
        // A null sink drops the flush silently; the buffer is not cleared either way, so a second
        // FlushTo would deliver every message again.
        if (sink == null) return;
        foreach (var d in MessageList) sink.Report(d);
    }
    #endregion

    #region implementations
    /// <summary>
    /// Viewed as one message, this sink always reports Information severity with no id or
    /// notification, whatever the severities of the buffered messages.
    /// </summary>
    Severity IMessage.GetSeverity() => Severity.Information;
    Category IMessage.GetCategory() => Category.Message;
    string IMessage.GetId() => null;
    string IMessage.GetNotification() => null;
    /// <summary>
    /// The detail is the live buffer itself, not a copy, so a receiver reading it sees messages
    /// added later by Report.
    /// </summary>
    object IMessage.GetDetail() => this.MessageList;
    #endregion
}
