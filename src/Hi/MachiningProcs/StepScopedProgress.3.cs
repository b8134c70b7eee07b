/*
 * Collects the messages reported while one step runs and replays them in report order to a sink
 * when FlushTo is called. Plain messages are tagged with this step's index and sentence carrier.
 * The object is also a message itself, whose detail is the collected list.
 */
using System;
using System.Collections.Generic;
using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs {
    // 作業ステップ ごとの Progress 報告。指定された作業ステップ のこと。報告したメッセージを蓄積し、ステップ完了時にまとめ flush するためのもの。
    // こちらも IProgress のカスタマイズ。
    public class StepScopedProgress : IProgress<IMessage>, IProgressMessage, IMotionStepIndex {
        private readonly int _stepIndex;
        private readonly NcParsers.ISentenceCarrier _sentenceCarrier;
        private readonly List<StepDiagnostic> _messageList;
        public int StepIndex => _stepIndex;
        public List<StepDiagnostic> MessageList => _messageList;
        public NcParsers.ISentenceCarrier SentenceCarrier => _sentenceCarrier;
        public StepScopedProgress(int stepIndex, NcParsers.ISentenceCarrier sentenceCarrier) {
            _messageList = new List<StepDiagnostic>();
            _stepIndex = stepIndex;
            _sentenceCarrier = sentenceCarrier;
        }
        public void Report(IMessage value) {
            // A message that is already a StepDiagnostic is stored unchanged, keeping its own step
            // index; any other message is wrapped with this step's index and carrier.
            _messageList.Add(value as StepDiagnostic ?? new StepDiagnostic(this.StepIndex, this.SentenceCarrier, value));
        }
        public void FlushTo(IProgress<StepDiagnostic>? sink) {
            // With a null sink nothing is reported. The list is never cleared here, so a second
            // flush reports every message again.
            if (sink is null) return;
            foreach (StepDiagnostic m in _messageList) {
                sink.Report(m);
            }
        }
        #region IProgressMessage 実装
        Severity IMessage.GetSeverity() => Severity.Info;
        Category IMessage.GetCategory() => Category.Custom;
        string? IMessage.GetId() => null;
        string? IMessage.GetNotification() => null;
        /// <summary>
        /// Returns the live list, so later reports show up in this detail.
        /// </summary>
        object? IMessage.GetDetail() => _messageList;
        #endregion
    }
}
