using System;
using System.Collections.Generic;
using System.Threading;

namespace Hi.MachiningProcs
{
    /// <summary>
    /// 스텝마다 스핀들 토크 비율·스핀들 동력 비율·응력 비율을 거두어 각각의 <see cref="OverloadRunTable"/>에
    /// 기록하는 누산기다. 스텝 순번이 연속되지 않는 지점과 블록 경계에서 진행 중인 구간을 닫는다.
    /// 급이송 절삭 구간은 <see cref="RapidCutRangeTable"/>에 따로 기록한다.
    /// </summary>
    public
    sealed partial class OverloadRunFold
    {
        private OverloadRunTable spindleTorqueRuns = new OverloadRunTable();
        private OverloadRunTable spindlePowerRuns = new OverloadRunTable();
        private OverloadRunTable stressRuns = new OverloadRunTable();
        private RapidCutRangeTable rapidCutRanges = new RapidCutRangeTable();
        private int PendingStepIndex = -1;
        private readonly List<int> BlockBoundaries = new List<int>();

        /// <summary>
        /// 스텝 단위로 기록되는 부하 비율 키의 집합.
        /// </summary>
        public static IReadOnlySet<string> StepKeys => StepKeysCore;

        private static readonly IReadOnlySet<string> StepKeysCore = new HashSet<string>(StringComparer.Ordinal)
        {
            SpindleTorqueRatioKey, MaxSpindleTorqueRatioKey,
            SpindlePowerRatioKey, MaxSpindlePowerRatioKey,
            StressRatioKey, MaxStressRatioKey,
        };

        /// <summary>
        /// 스텝 동안 스핀들이 돈 회전수. 속도 배율이 1이 아닌 유한한 양수이면 스핀들 속도에 곱한다.
        /// 동작이 없거나 결과가 유한하지 않으면 0이다.
        /// </summary>
        public static double RevolutionsOf(MachiningSteps.MachineMotionStep? motion, double forceSpeedRatio)
        {
            if (motion == null)
            {
                return 0;
            }

            double spindleSpeed_radps = Math.Abs(motion.SpindleSpeed_radds);
            if (forceSpeedRatio != 1 && forceSpeedRatio > 0 && double.IsFinite(forceSpeedRatio))
            {
                spindleSpeed_radps *= forceSpeedRatio;
            }

            double revolutions = spindleSpeed_radps * motion.StepDuration.TotalSeconds / (2 * Math.PI);
            if (!double.IsFinite(revolutions))
            {
                return 0;
            }

            return revolutions;
        }

        /// <summary>
        /// 스텝과 채널 판독기로부터 샘플을 만든다. 판독기가 없으면 비율들은 NaN이다.
        /// </summary>
        public static Sample SampleOf(MachiningSteps.MachiningStep step, StepPhysicsChannelReader? reader)
        {
            var motion = step.MachineMotionStep;
            double spindleTorqueRatio = double.NaN;
            double spindlePowerRatio = double.NaN;
            double stressRatio = double.NaN;
            double forceSpeedRatio = double.NaN;
            if (reader != null)
            {
                reader.MaxSpindleRatios(step, out spindleTorqueRatio, out spindlePowerRatio);
                stressRatio = reader.StressRatio(step);
                forceSpeedRatio = reader.ReadEngagementRatio(step);
            }

            return new Sample(step.StepIndex, RevolutionsOf(motion, forceSpeedRatio),
                spindleTorqueRatio, spindlePowerRatio, stressRatio, motion?.IsRapid ?? false);
        }

        /// <summary>
        /// 진행 중인 구간을 닫는 데 쓰는, 비율이 모두 NaN인 샘플.
        /// </summary>
        public static Sample Closing(int stepIndex)
        {
            return new Sample(stepIndex, 0, double.NaN, double.NaN, double.NaN, false);
        }

        /// <summary>스핀들 토크 비율 구간 표.</summary>
        public OverloadRunTable SpindleTorqueRuns => Volatile.Read(ref this.spindleTorqueRuns);

        /// <summary>스핀들 동력 비율 구간 표.</summary>
        public OverloadRunTable SpindlePowerRuns => Volatile.Read(ref this.spindlePowerRuns);

        /// <summary>응력 비율 구간 표.</summary>
        public OverloadRunTable StressRuns => Volatile.Read(ref this.stressRuns);

        /// <summary>급이송 절삭 구간 표.</summary>
        public RapidCutRangeTable RapidCutRanges => Volatile.Read(ref this.rapidCutRanges);

        internal IReadOnlyList<int> SnapshotIndices()
        {
            return this.BlockBoundaries.ToArray();
        }

        /// <summary>
        /// 스텝의 스핀들 회전수와 부하 비율, 급이송 여부.
        /// </summary>
        public
        readonly record struct Sample(
            int StepIndex,
            double Revolutions,
            double SpindleTorqueRatio,
            double SpindlePowerRatio,
            double StressRatio,
            bool IsRapid)
        {
        }

        /// <summary>
        /// 바뀐 범위들을 합쳐 하나의 범위로 모은다.
        /// </summary>
        private
        struct RangeAccumulator
        {
            private bool IsPending;
            private int Begin;
            private int End;
            public void Include(bool isChanged, int begin, int end)
            {
                if (!isChanged)
                {
                    return;
                }

                if (!this.IsPending)
                {
                    this.Begin = begin;
                    this.End = end;
                    this.IsPending = true;
                }
                else
                {
                    this.Begin = Math.Min(this.Begin, begin);
                    this.End = Math.Max(this.End, end);
                }
            }
            public readonly bool GetRange(out int begin, out int end)
            {
                begin = this.IsPending ? this.Begin : 0;
                end = this.IsPending ? this.End : 0;
                return this.IsPending;
            }
        }

        /// <summary>
        /// <paramref name="sample"/>을 세 구간 표에 기록한다. 스텝 순번이 이전 스텝에서 이어지지 않으면
        /// 먼저 진행 중인 구간을 닫는다.
        /// </summary>
        /// <returns>바뀐 범위가 있으면 <see langword="true"/>.</returns>
        public
        bool Observe(in Sample sample, out int revisedBegin, out int revisedEnd)
        {
            return Observe(this.spindleTorqueRuns, this.spindlePowerRuns, this.stressRuns, sample,
                ref this.PendingStepIndex, out revisedBegin, out revisedEnd);
        }

        /// <summary>
        /// 마지막 스텝 뒤를 블록 경계로 적고 진행 중인 구간을 모두 닫는다.
        /// 바뀐 범위가 있으면 <paramref name="revisedBegin"/>·<paramref name="revisedEnd"/>에 담아
        /// <see langword="true"/>를, 없으면 <see langword="false"/>를 돌려준다.
        /// </summary>
        public
        bool Flush(out int revisedBegin, out int revisedEnd)
        {
            if (this.PendingStepIndex >= 0)
            {
                int internalClosingIndex = this.PendingStepIndex + 1;
                if (this.BlockBoundaries.Count == 0 || this.BlockBoundaries[^1] < internalClosingIndex)
                {
                    this.BlockBoundaries.Add(internalClosingIndex);
                }
            }

            var aggregate = new RangeAccumulator();
            aggregate.Include(this.spindleTorqueRuns.CloseOpen(out var st0, out var st1), st0, st1);
            aggregate.Include(this.spindlePowerRuns.CloseOpen(out var sp0, out var sp1), sp0, sp1);
            aggregate.Include(this.stressRuns.CloseOpen(out var sc0, out var sc1), sc0, sc1);
            return aggregate.GetRange(out revisedBegin, out revisedEnd);
        }

        /// <summary>
        /// 급이송 절삭 구간을 기록하고 바뀐 범위를 돌려준다.
        /// </summary>
        public
        void NoteRapidCutLine(int firstTouchedStepIndex, int lastTouchedStepIndex, out int revisedBegin, out int revisedEnd)
        {
            this.rapidCutRanges.AddRange(firstTouchedStepIndex, lastTouchedStepIndex);
            revisedBegin = firstTouchedStepIndex;
            revisedEnd = lastTouchedStepIndex + 1;
        }

        /// <summary>
        /// 모든 구간 표와 블록 경계를 비운다.
        /// </summary>
        public void Reset()
        {
            Volatile.Write(ref this.spindleTorqueRuns, new OverloadRunTable());
            Volatile.Write(ref this.spindlePowerRuns, new OverloadRunTable());
            Volatile.Write(ref this.stressRuns, new OverloadRunTable());
            Volatile.Write(ref this.rapidCutRanges, new RapidCutRangeTable());
            this.BlockBoundaries.Clear();
            this.PendingStepIndex = -1;
        }

        /// <summary>
        /// <paramref name="count"/>개의 샘플로 세 구간 표를 새로 만든다. 기록된 블록 경계에 이르면 진행 중인
        /// 구간을 닫는다. <paramref name="sampleAt"/>이 <see langword="null"/>을 돌려주는 순번은 건너뛴다.
        /// </summary>
        public void Refold(int count, Func<int, Sample?> sampleAt)
        {
            if (sampleAt == null)
            {
                throw new ArgumentNullException(nameof(sampleAt));
            }

            var turn = new OverloadRunTable();
            var volu = new OverloadRunTable();
            var strr = new OverloadRunTable();
            var pending = -1;
            int blockConsumed = 0;
            for (int stepIndex = 0; stepIndex < count; stepIndex++)
            {
                var sample = sampleAt(stepIndex);
                if (sample.HasValue)
                {
                    var pendingSample = sample.Value;
                    for (; blockConsumed < this.BlockBoundaries.Count && this.BlockBoundaries[blockConsumed] <= pendingSample.StepIndex; blockConsumed++)
                    {
                        turn.CloseOpen(out _, out _);
                        volu.CloseOpen(out _, out _);
                        strr.CloseOpen(out _, out _);
                    }

                    Observe(turn, volu, strr, pendingSample, ref pending, out _, out _);
                }
            }
            if (blockConsumed < this.BlockBoundaries.Count)
            {
                turn.CloseOpen(out _, out _);
                volu.CloseOpen(out _, out _);
                strr.CloseOpen(out _, out _);
            }
            Volatile.Write(ref this.spindleTorqueRuns, turn);
            Volatile.Write(ref this.spindlePowerRuns, volu);
            Volatile.Write(ref this.stressRuns, strr);
        }

        private static bool Observe(OverloadRunTable turn, OverloadRunTable volu, OverloadRunTable strr, in Sample sample,
            ref int pending, out int revisedBegin, out int revisedEnd)
        {
            var aggregate = new RangeAccumulator();
            if (pending >= 0 && sample.StepIndex != pending + 1)
            {
                aggregate.Include(turn.CloseOpen(out var t01, out var t02), t01, t02);
                aggregate.Include(volu.CloseOpen(out var t11, out var t12), t11, t12);
                aggregate.Include(strr.CloseOpen(out var t21, out var t22), t21, t22);
            }

            pending = sample.StepIndex;
            aggregate.Include(turn.RecordStep(sample.StepIndex, sample.SpindleTorqueRatio, sample.Revolutions, sample.IsRapid, out var td0, out var td1), td0, td1);
            aggregate.Include(volu.RecordStep(sample.StepIndex, sample.SpindlePowerRatio, sample.Revolutions, sample.IsRapid, out var vl0, out var vl1), vl0, vl1);
            aggregate.Include(strr.RecordStep(sample.StepIndex, sample.StressRatio, sample.Revolutions, sample.IsRapid, out var sd0, out var sd1), sd0, sd1);
            return aggregate.GetRange(out revisedBegin, out revisedEnd);
        }
    }
}
