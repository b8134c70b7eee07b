/*
 * Models a straight cutter-location move from Begin to End with a duration. The move is split into
 * steps by the machine resolution. Both step entry points go through ActBuilders.BuildClSteps with
 * a deferred callback: the callback counts steps here, then ActUtil.GetClSteps produces the
 * positions. CreateMotionBlock separately packs the endpoints and the duration into an interop
 * block.
 */
using App.Localization;
using App.Motion;
using App.Selection;
using Hi.CutterLocations.ClPath;
using Hi.Geom;
using DrameLio.MachiningMotionResolutionUtils;
using System;
using System.Collections.Generic;

namespace DrameLio.Acts
{
    public class ActClLinear : IActClMove, IActDuration, IClStepSource
    {
        private ClLinear aNw;
        private TimeSpan aNX;

        public ClLinear ClLinear
        {
            get { return aNw; }
            set { aNw = value; }
        }

        /// <summary>
        /// 所要時間.
        /// </summary>
        public TimeSpan ActDuration
        {
            get { return aNX; }
            set { aNX = value; }
        }

        public ActClLinear(ClLinear path, TimeSpan? duration = null)
        {
            ClLinear = path;
            // A null duration becomes TimeSpan.Zero, so ActDuration always holds a value.
            ActDuration = duration ?? TimeSpan.Zero;
        }

        public ActClLinear(dvec3d_t beginCl, dvec3d_t endCl, TimeSpan ?duration = null)
            : this(new ClLinear(beginCl, endCl), duration)
        {
        }

        public override string ToString()
        {
            return $"{StringTable.CachedString2963()}{StringTable.GetString677()}{ClLinear}{StringTable.CachedText110()}";
        }

        public IClPath GetClPath()
        {
            return ClLinear;
        }

        public IEnumerable<ActClStep> GetClSteps(IMachiningMotionResolution ncResolution)
        {
            // This public path passes no ResolutionState; the interface path below forwards one.
            // The lambda defers step computation until the builder calls it.
            return ActBuilders.BuildClSteps(this, ncResolution, () => GetClSteps_(ncResolution), null);
        }

        IEnumerable<ActClStep> IClStepSource.GenerateClSteps(IMachiningMotionResolution ncResolution, ResolutionState state)
        {
            return ActBuilders.BuildClSteps(this, ncResolution, () => GetClSteps_(ncResolution), state);
        }

        private IEnumerable<ActClStep> GetClSteps_(IMachiningMotionResolution ncResolution)
        {
            var stepNum = GetStepNum(ncResolution);
            return ActUtil.GetClSteps(this, stepNum, ncResolution);
        }

        internal CoreInterop.ExpansionAct CreateMotionBlock()
        {
            // The duration is stored as ticks, 100 ns each.
            var memento = ActConverter.CreateBlock(ProfileCode.Option30, ActDuration.Ticks);
            // Begin fills the first slot of the Points buffer and End the slot at offset 1, so
            // swapping them would reverse the move.
            UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref memento.Points) = ClLinear.Begin;
            UnsafeSpans.RefAtOffset<CoreInterop.DVec3Buffer, dvec3d_t>(ref memento.Points, 1) = ClLinear.End;
            return memento;
        }

        /// <summary>
        /// <see cref="IMachiningMotionResolution"/>より、ステップ数を算出します。
        /// <para>
        /// 距離リニアで分解した移動距離と、
        /// 距離回転で分解した移動角度を基に、
        /// リニアと回転の制約を満たすものの、
        /// 最大ステップ数を算出します。
        /// </para>
        /// </summary>
        /// <param name="ncResolution"></param>
        /// <returns></returns>
        private int GetStepNum(IMachiningMotionResolution ncResolution)
        {
            // Taking each component's absolute value keeps the vector's length, so only the move
            // distance counts.
            var arrowRes = ClLinear.Arrow.GetEachValueAbs();
            var stepNumByLinear = ActUtil.ToStepNum(arrowRes.Length / ncResolution.LinearResolution_mm);
            var stepNumByRotaryAxis = ActUtil.ToStepNum(ClLinear.Begin.Normal.GetRadianByUnitVector(ClLinear.End.Normal)/ ncResolution.RotaryAxisResolution_rad);
            // For example, 10 mm at 0.5 mm linear resolution gives a ratio of 20, and a normal
            // turning 0.2 rad at 0.01 rad also gives 20. The larger resulting count wins, so both
            // limits hold.
            return Math.Max(stepNumByLinear, stepNumByRotaryAxis);
        }
    }
}
