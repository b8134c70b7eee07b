/*
 * Represents a straight machine-coordinate XYZ move from McSeq.pre to McSeq.cur over ActDuration,
 * and splits it into equally timed XYZ steps. The step count comes from the Euclidean length of
 * the move divided by the linear resolution. The iterator yields points at fractions i/n, so the
 * start point is not emitted and the last point is McSeq.cur. Both step entry points hand the same
 * lazy iterator factory to ActBuilders.BuildXyzSteps and differ only in the resolution state they
 * pass. CreateNativeAct packs the two endpoints and the duration into a native block.
 */
using App.Motion;
using App.Selection;
using Hi.Common;
using Hi.Geom;
using DrameLio.MachiningMotionResolutionUtils;
using System;
using System.Collections.Generic;

namespace DrameLio.Acts
{
    public class ActMcXyzLinearContour : IActDuration, IAct, IActMcXyzContour, IMcXyzStepSource
    {
        private SeqPair<vec3d_t> mcSeq;

        public SeqPair<vec3d_t> McSeq
        {
            get { return mcSeq; }
            set { mcSeq = value; }
        }

        private TimeSpan duration;

        public TimeSpan ActDuration
        {
            get { return duration; }
            set { duration = value; }
        }

        public ActMcXyzLinearContour(SeqPair<vec3d_t> mcSeq, TimeSpan duration)
        {
            McSeq = mcSeq;
            ActDuration = duration;
        }

        /// <summary>
        /// 手元の目標に基づいて、ステップ数$n$を算出して返します。
        /// </summary>
        private int GetStepNum(IMachiningMotionResolution ncResolution)
        {
            // Components that are NaN are left out of the length, so pre (0,0,0) and cur (3,4,NaN)
            // give length 5; with a 0.5 mm resolution ToStepNum receives 10.
            vec3d_t step = (McSeq.cur - McSeq.pre).GetEachValueAbs();
            double lengthSq = 0;
            for (int i = 0; i < 3; i++)
            {
                double v = step.At(i);
                if (double.IsNaN(v) == false)
                {
                    lengthSq += v * v;
                }
            }
            return ActUtil.ToStepNum(Math.Sqrt(lengthSq) / ncResolution.LinearResolution_mm);
        }

        public IEnumerable<ActMcXyzStep> GetActMcXyzSteps(IMachiningMotionResolution ncResolution)
        {
            // Passes a null resolution state, while the explicit interface version below forwards
            // the caller's state.
            return ActBuilders.BuildXyzSteps(this, ncResolution, () => GetMcXyzStepsIterator(ncResolution), null);
        }

        IEnumerable<ActMcXyzStep> IMcXyzStepSource.GenerateMcXyzSteps(IMachiningMotionResolution ncResolution, ResolutionState resolutionState)
        {
            return ActBuilders.BuildXyzSteps(this, ncResolution, () => GetMcXyzStepsIterator(ncResolution), resolutionState);
        }

        internal CoreInterop.ExpansionAct CreateNativeAct()
        {
            CoreInterop.ExpansionAct act = ActConverter.CreateBlock(ProfileCode.LinearContour, ActDuration.Ticks);
            // The start point goes in slot 0 of the Normals buffer and the end point in slot 1.
            UnsafeSpans.AsRef<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals) = McSeq.pre;
            UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 1) = McSeq.cur;
            return act;
        }

        private IEnumerable<ActMcXyzStep> GetMcXyzStepsIterator(IMachiningMotionResolution ncResolution)
        {
            int n = GetStepNum(ncResolution);
            // With zero steps nothing is yielded, which also keeps the duration division below
            // from dividing by zero.
            if (n == 0)
            {
                yield break;
            }

            TimeSpan durationEach = ActDuration / n;
            // The loop starts at 1 so the start point is skipped; with n = 4 the rates are 0.25,
            // 0.5, 0.75 and 1, each step taking a quarter of ActDuration.
            for (int i = 1; i <= n; i++)
            {
                yield return new ActMcXyzStep(MathUtil.InterpolateWithinBoundary(McSeq.pre, McSeq.cur, (double)i / n), durationEach);
            }
        }

        public override string ToString()
        {
            return $"L: {McSeq.pre.ToString("6.#").PadRight(26)} --> {McSeq.cur.ToString("6.#").PadRight(26)} --> {ActDuration}";
        }
    }
}
