using System;
using System.Collections.Generic;
using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs
{
    /// <summary>
    /// 各ステップの処理内部で使用するローカル進捗バッファ。
    /// ステップ内で発生したメッセージを一時的に蓄え、
    /// <see cref="FlushTo"/> で親ビルダへ集約する。
    /// </summary>
    public class StepScopedProgress
        : IProgress<IMessage>
        , IProgressMessage
        , IMessage
        , IMotionStepIndex
    {
        /// <summary>
        /// Fixed at construction; every plain message reported later is wrapped with this same
        /// index and sentence carrier.
        /// </summary>
        private readonly int stepIndex;
        private readonly ISentenceCarrier sentenceCarrier;
        private readonly List<StepDiagnostic> messageList;

        /// <summary>
        /// 所属ステップのゼロ始まりインデックス。
        /// </summary>
        public int StepIndex { get => this.stepIndex; }

        /// <summary>
        /// センテンス情報を保持する IF。
        /// </summary>
        public ISentenceCarrier SentenceCarrier { get => this.sentenceCarrier; }

        /// <summary>
        /// ステップ内で蓄積されたメッセージ群。FlushTo で親ビルダへ転送される。
        /// </summary>
        public List<StepDiagnostic> MessageList { get => this.messageList; }

        /// <summary>
        /// 指定のステップインデックスとセンテンスキャリアを持つインスタンスを生成する。
        /// </summary>
        /// <param name="stepIndex">0 始まりのステップインデックス。</param>
        /// <param name="sentenceCarrier">センテンス情報を保持するキャリア。</param>
        public StepScopedProgress(int stepIndex, ISentenceCarrier sentenceCarrier)
        {
            // The list starts empty and is exposed directly, so callers can read or modify it
            // between reports and flushes.
            this.messageList = new List<StepDiagnostic>();
            this.stepIndex = stepIndex;
            this.sentenceCarrier = sentenceCarrier;
        }

        /// <summary>
        /// IF: IProgress&lt;IMessage&gt;
        /// 報告されたメッセージを蓄積する。
        /// </summary>
        /// <param name="value">報告メッセージ。</param>
        public void Report(IMessage value)
        {
            // StepDiagnostic 以外の IMessage は StepDiagnostic に包んでから蓄積する。
            MessageList.Add(value as StepDiagnostic ?? new StepDiagnostic(StepIndex, SentenceCarrier, value));
        }

        /// <summary>
        /// 蓄積したメッセージ群を親ビルダへ順序保持で転送する。
        /// </summary>
        /// <param name="sink">転送先の集約 IF。</param>
        public void FlushTo(IProgress<StepDiagnostic> sink)
        {
            // A null sink is a no-op: the collected messages stay in the list and nothing is
            // forwarded.
            if (sink == null)
            {
                // Returns silently instead of throwing, so a caller without a parent collector can
                // skip forwarding.
                return;
            }

            // Forwards in the order the messages were reported; the list is not cleared, so a
            // second flush reports the same messages again.
            foreach (var diag in MessageList)
            {
                // Each item is already a StepDiagnostic, because reporting wraps plain messages
                // before storing them.
                sink.Report(diag);
            }
        }

        #region IF: IMessage

        /// <summary>
        /// IF: IMessage
        /// ローカル進捗自体は normal を返す。
        /// </summary>
        Severity IMessage.GetSeverity() => Severity.normal;

        /// <summary>
        /// IF: IMessage
        /// </summary>
        Category IMessage.GetCategory() => Category.none;

        /// <summary>
        /// IF: IMessage
        /// </summary>
        string? IMessage.GetId() => null;

        /// <summary>
        /// IF: IMessage
        /// </summary>
        string? IMessage.GetNotification() => null;

        /// <summary>
        /// IF: IMessage
        /// MessageList を Detail として返す。
        /// </summary>
        object? IMessage.GetDetail() => MessageList;

        #endregion
    }
}
