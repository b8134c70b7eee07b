/*
 * Models one circular-arc tool move with its duration and turns it into simulation steps or a
 * native motion block. GetClSteps and the explicit GenerateClSteps both pass
 * ActBuilders.BuildClSteps a deferred generator; the public call passes null where the interface
 * call passes its ResolutionState. That generator, Gen, gets a step count from ClCircleArcStepNum
 * and then lets ActUtil.GetClSteps produce the steps. ToNativeArc separately packs the arc
 * geometry into a CoreInterop.ExpansionAct.
 */
using App.Motion;
using App.Selection;
using Hi.CutterLocations;
using Hi.CutterLocations.ClPath;
using Hi.Geom;
using DrameLio.MachiningMotionResolutionUtils;
using System;
using System.Collections.Generic;
using System.Text;

namespace DrameLio.Acts {
    public class ActClArc : IActClMove, IAct, IActDuration, IClStepSource {
        Hi.CutterLocations.ClPath.ClCircleArc _path;
        public Hi.CutterLocations.ClPath.ClCircleArc ClCircleArc {
            get => _path;
            set => _path = value;
        }

        TimeSpan _duration;
        public TimeSpan ActDuration {
            get => _duration;
            set => _duration = value;
        }

        public ActClArc(ClCircleArc path, TimeSpan duration) {
            ClCircleArc = path;
            ActDuration = duration;
        }

        public override string ToString() {
            var s = new StringBuilder();
            s.Append($"{nameof(ActClArc)}:");
            s.Append($"{nameof(IClPath)}={ClCircleArc},");
            s.Append(")");
            return s.ToString();
        }

        public IClPath GetClPath() => ClCircleArc;
        public IEnumerable<ActClStep> GetClSteps(IMachiningMotionResolution ncResolution)
            => ActBuilders.BuildClSteps(this, ncResolution, () => Gen(ncResolution), null);
        IEnumerable<ActClStep> IClStepSource.GenerateClSteps(IMachiningMotionResolution rs, ResolutionState state)
            => ActBuilders.BuildClSteps(this, rs, () => Gen(rs), state);

        /// <summary>
        /// Runs only when BuildClSteps invokes the lambda, so the step count is computed with the
        /// resolution current at that moment.
        /// </summary>
        IEnumerable<ActClStep> Gen(IMachiningMotionResolution ncResolution) {
            var num = ClCircleArcStepNum(ncResolution);
            return ActUtil.GetClSteps(this, num, ncResolution);
        }

        /// <summary>
        /// Point slots are filled in a fixed order: slot 0 holds the circle center axis, slot 1 the
        /// begin point, slot 2 the end point; the circle number goes into ActKind.
        /// </summary>
        internal CoreInterop.ExpansionAct ToNativeArc() {
            var bs = ActConverter.CreateBlock(ProfileCode.Option31, ActDuration.Ticks);
            UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref bs.Points) = ClCircleArc.CircleCenterAxis;
            UnsafeSpans.RefAtOffset<CoreInterop.DVec3Buffer, dvec3d_t>(ref bs.Points, 1) = ClCircleArc.Begin;
            UnsafeSpans.RefAtOffset<CoreInterop.DVec3Buffer, dvec3d_t>(ref bs.Points, 2) = ClCircleArc.End;
            bs.ActKind = ClCircleArc.CircleNum;
            return bs;
        }

        /// <summary>
        /// Example: a 10 mm arc at 0.5 mm linear resolution gives ToStepNum(20); 1 rad at 0.1 rad
        /// rotary resolution gives ToStepNum(10); the larger result wins.
        /// </summary>
        int ClCircleArcStepNum(IMachiningMotionResolution ncResolution) {
            var stepNum1 = ActUtil.ToStepNum(ClCircleArc.CurveLength / ncResolution.LinearResolution_mm);
            var stepNum2 = ActUtil.ToStepNum(ClCircleArc.AngleOnProj / ncResolution.RotaryResolution_rad);
            return Math.Max(stepNum1, stepNum2);
        }
    }
}
