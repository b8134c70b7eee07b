using System;
using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.NcParsers;

namespace Hi.MachiningProcs
{

    /// <summary>
    /// 加工ステップの番号に結びついた診断メッセージ。
    /// <para>
    /// 包んだ診断メッセージの内容をそのまま返し、<see cref="StepIndex"/> と
    /// <see cref="SentenceCarrier"/> を添える。
    /// </para>
    /// </summary>
    public class StepDiagnostic : IMessage, IMotionStepIndex
    {
        public StepDiagnostic(
            int stepIndex, ISentenceCarrier? sentenceCarrier, IMessage message)
            => (StepIndex, SentenceCarrier, Message)
                = (stepIndex, sentenceCarrier, message);

        /// <summary>
        /// 診断メッセージに結びついた加工ステップの番号。
        /// </summary>
        public int StepIndex { get; }

        /// <summary>
        /// 診断メッセージに結びついた加工ステップの、もと加工文の参照。
        /// 無いときは <see langword="null"/>。
        /// </summary>
        public ISentenceCarrier? SentenceCarrier { get; }

        /// <summary>
        /// 番号を添えられる診断メッセージが包んだ本体。
        /// </summary>
        public IMessage Message { get; }

        public Severity GetSeverity() => Message.GetSeverity();

        public Category GetCategory() => Message.GetCategory();

        public string GetId() => Message.GetId();

        public string GetNotification() => Message.GetNotification();

        public object GetDetail() => Message.GetDetail();

        public string GetFormat() => Message.GetFormat();

        public object[] GetArgs() => Message.GetArgs();

        public override string ToString()
            => $"Step {StepIndex}: {Message}";
    }

    /// <summary>
    /// <see cref="IProgress{T}"/> に加工ステップの番号を添えて届ける
    /// 拡張メソッドを提供する。
    /// </summary>
    public static class StepDiagnosticAnchorUtil
    {
        /// <summary>
        /// 受け取った <see cref="IMessage"/> を
        /// <paramref name="stepIndex"/> の <see cref="StepDiagnostic"/> に
        /// 包んで <paramref name="sink"/> に届ける <see cref="IProgress{T}"/>
        /// を返す。受け取った値が既に <see cref="StepDiagnostic"/> ならば番号も
        /// 添え書きも取り替えずそのまま届ける（多重の包みを作らない）。
        /// <paramref name="carrier"/> は包むときに添える、もと加工文の参照
        /// （無いときは <see langword="null"/>）。
        /// <para>
        /// <paramref name="sink"/> が <see langword="null"/> のとき
        /// <see langword="null"/> を返す。
        /// </para>
        /// </summary>
        public static IProgress<IMessage>? AnchoredToStep(
            this IProgress<StepDiagnostic>? sink, int stepIndex,
            ISentenceCarrier? carrier = null)
            => (sink == null) ?
            null :
            new StepDiagnosticProgress2(sink, stepIndex, carrier);

        private sealed class StepDiagnosticProgress2 : IProgress<IMessage>
        {
            private readonly IProgress<StepDiagnostic> _sink;
            private readonly int _stepIndex;
            private readonly ISentenceCarrier? _carrier;

            public StepDiagnosticProgress2(
                IProgress<StepDiagnostic> sink, int stepIndex,
                ISentenceCarrier? carrier)
                => (_sink, _stepIndex, _carrier) = (sink, stepIndex, carrier);

            public void Report(IMessage value)
                => _sink.Report(
                    (value as StepDiagnostic)
                    ?? new StepDiagnostic(_stepIndex, _carrier, value));
        }
    }
}
