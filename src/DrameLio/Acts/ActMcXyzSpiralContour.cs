/*
 * Describes a spiral move given in program coordinates by a begin point, an end point, a center on
 * the begin plane, an axis and a count of extra full turns, with each step mapped to machine
 * coordinates through ProgramPosToMcFunc. GetDerivative turns this geometry into a start arm,
 * start and end radii, an axial displacement, a swept angle and an approximate length. The step
 * iterator takes the larger of the linear and rotary step counts, and InterpolatePose blends
 * radius, angle and axial offset linearly in the rate. Setting ProgramPosToMcFunc clears the
 * stored map, so the map constructor assigns the map only after chaining. GetNcDerivative builds
 * the axis and center from an NC plane index and then calls GetDerivative.
 */
using App.Motion;
using App.Selection;
using Hi.Common;
using Hi.Geom;
using DrameLio.MachiningMotionResolutionUtils;
using DrameLio.Xyzabc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrameLio.Acts
{
    public class ActMcXyzSpiralContour : IActDuration, IAct, IActMcXyzabcContour, IMcXyzabcStepSource
    {
        // プログラム座標軸上のst
        private vec3d_t procProgramPosBegin;

        public vec3d_t ProgramPosBegin
        {
            get { return procProgramPosBegin; }
            set { procProgramPosBegin = value; }
        }

        // プログラム座標軸上のed
        private vec3d_t procProgramPosEnd;

        public vec3d_t ProgramPosEnd
        {
            get { return procProgramPosEnd; }
            set { procProgramPosEnd = value; }
        }

        // プログラム座標軸上のc中点
        private vec3d_t procProgramPosCenterOnBeginPlane;

        public vec3d_t ProgramPosCenterOnBeginPlane
        {
            get { return procProgramPosCenterOnBeginPlane; }
            set { procProgramPosCenterOnBeginPlane = value; }
        }

        // プログラム座標軸上の円軸
        private vec3d_t procCenterNormal;

        public vec3d_t CenterNormal
        {
            get { return procCenterNormal; }
            set { procCenterNormal = value; }
        }

        // 追加回転数
        private int additionalCircleNum;

        public int AdditionalCircleNum
        {
            get { return additionalCircleNum; }
            set { additionalCircleNum = value; }
        }

        private TimeSpan duration;

        public TimeSpan ActDuration
        {
            get { return duration; }
            set { duration = value; }
        }
        
        /// <summary>
        /// Called once for every interpolated program position; its result becomes the position of
        /// an ActMcXyzabcStep.
        /// </summary>
        private Func<vec3d_t, dvec3d_t> progToMcFunc;

        public Func<vec3d_t, dvec3d_t> ProgramPosToMcFunc
        {
            get { return progToMcFunc; }
            set
            {
                progToMcFunc = value;
                // Clearing the map keeps it from describing a different function than the one used
                // for stepping.
                ProgramPosToMcMap = null;
            }
        }

        private ProgramPosToMcMap? progToMcMap;

        public ProgramPosToMcMap? ProgramPosToMcMap
        {
            get { return progToMcMap; }

            private set
            {
                progToMcMap = value;
            }
        }

        public ActMcXyzSpiralContour(vec3d_t programPosBegin, vec3d_t programPosEnd, vec3d_t programPosCenterOnBeginPlane, vec3d_t centerNormal, int additionalCircleNum, TimeSpan actDuration, Func<vec3d_t, dvec3d_t> programPosToMcFunc)
        {
            ProgramPosBegin = programPosBegin;
            ProgramPosEnd = programPosEnd;
            ProgramPosCenterOnBeginPlane = programPosCenterOnBeginPlane;
            CenterNormal = centerNormal;
            AdditionalCircleNum = additionalCircleNum;
            ActDuration = actDuration;
            ProgramPosToMcFunc = programPosToMcFunc;
        }

        public ActMcXyzSpiralContour(vec3d_t programPosBegin, vec3d_t programPosEnd, vec3d_t programPosCenterOnBeginPlane, vec3d_t centerNormal, int additionalCircleNum, TimeSpan actDuration, ProgramPosToMcMap programPosToMc)
            : this(programPosBegin, programPosEnd, programPosCenterOnBeginPlane, centerNormal, additionalCircleNum, actDuration, programPosToMc.Map)
        {
            // Must run after the chained constructor, whose assignment of ProgramPosToMcFunc sets
            // the map back to null.
            ProgramPosToMcMap = programPosToMc;
        }

        public IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength, Action<object> coordinateConversionFailedAction)
        {
            // Whether a map is present is read lazily through the lambda, so a later change to
            // ProgramPosToMcFunc is seen when the steps are built.
            return ActBuilders.BuildXyzabcSteps(this, (Func<IMachineKinematics>)null, false, () => ProgramPosToMcMap.HasValue, ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction, () => GetActMcXyzabcStepsIterator(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), null);
        }

        IEnumerable<ActMcXyzabcStep> IMcXyzabcStepSource.GenerateMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength, Action<object> coordinateConversionFailedAction, ResolutionState resolutionState)
        {
            return ActBuilders.BuildXyzabcSteps(this, (Func<IMachineKinematics>)null, false, () => ProgramPosToMcMap.HasValue, ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction, () => GetActMcXyzabcStepsIterator(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), resolutionState);
        }

        internal CoreInterop.ExpansionAct CreateNativeAct()
        {
            CoreInterop.ExpansionAct act = ActConverter.CreateBlock(ProfileCode.SpiralContour, ActDuration.Ticks);
            UnsafeSpans.AsRef<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals) = ProgramPosBegin;
            UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 1) = ProgramPosEnd;
            UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 2) = ProgramPosCenterOnBeginPlane;
            UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 3) = CenterNormal;
            // The count of extra turns is carried in the ActKind field of the native block.
            act.ActKind = AdditionalCircleNum;
            ProgramPosToMcMap? map = ProgramPosToMcMap;
            // With a map, its transformation and axis radians go into Frame and slot 4; without
            // one, the identity matrix and a zero vector are stored.
            if (map.HasValue)
            {
                act.Frame = map.Value.Transformation;
                UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 4) = map.Value.AxisRadians;
            }
            else
            {
                act.Frame = mat4d_t.Idt;
                UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 4) = vec3d_t.Zero;
            }
            return act;
        }

        private IEnumerable<ActMcXyzabcStep> GetActMcXyzabcStepsIterator(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength, Action<object> coordinateConversionFailedAction)
        {
            GetDerivative(ProgramPosBegin, ProgramPosEnd, ProgramPosCenterOnBeginPlane, CenterNormal, AdditionalCircleNum,
                out var arrowBeginOnProj, out var r0, out var r1, out var axialMove, out var angleOnProj, out var approxCurveLength);

            // The move is split finely enough for both limits: a 10 mm length at 0.1 mm gives
            // ToStepNum(100), and a π angle at 0.01 rad gives ToStepNum(314.16), and n takes the
            // larger.
            int n1 = ActUtil.ToStepNum(approxCurveLength / ncResolution.LinearResolution_mm);
            int n2 = ActUtil.ToStepNum(angleOnProj / ncResolution.RotaryResolution_rad);
            int n = Math.Max(n1, n2);
            if (n == 0)
            {
                yield break;
            }

            TimeSpan durationEach = ActDuration / n;
            // The arm is reduced to unit length because InterpolatePose scales it by the
            // interpolated radius; it is zero only when both radii are below 1e-7.
            var vector = NormalizeOrZero(arrowBeginOnProj);
            for (int i = 1; i <= n; i++)
            {
                vec3d_t programPosCur = InterpolatePose(ProgramPosBegin, ProgramPosEnd, ProgramPosCenterOnBeginPlane, CenterNormal, vector, r0, r1, axialMove, angleOnProj, (double)i / n);
                yield return new ActMcXyzabcStep(ProgramPosToMcFunc(programPosCur), durationEach);
            }
        }

        internal static vec3d_t InterpolatePose(vec3d_t begin, vec3d_t end, vec3d_t centerOnBeginPlane, vec3d_t centerNormal, vec3d_t arrowBeginOnProj, double r0, double r1, vec3d_t axialMove, double angleOnProj, double rate)
        {
            // Clamping returns the exact endpoints, so the last step (rate 1) lands on end itself
            // rather than on the formula's result.
            if (rate <= 0)
            {
                return begin;
            }
            if (rate >= 1)
            {
                return end;
            }
            mat4d_t rotate = new(centerNormal, rate * angleOnProj);
            // The radius is blended linearly, so r0 = 2, r1 = 4 and rate 0.5 give r = 3.
            double r = (r1 - r0) * rate + r0;
            // Scales the unit arm to radius r, rotates it about centerNormal by the swept fraction
            // of the angle, adds the center, and then adds the same fraction of the axial move.
            return arrowBeginOnProj * r * rotate + centerOnBeginPlane + axialMove * rate;
        }

        public static void GetDerivative(vec3d_t begin,
            vec3d_t end,
            vec3d_t centerOnBeginPlane,
            vec3d_t centerNormal,
            int additionalCircleNum,
            out vec3d_t arrowBeginOnProj,
            out double r0,
            out double r1,
            out vec3d_t axialMove,
            out double angleOnProj,
            out double approxCurveLength)
        {
            // The axis index with the largest absolute component of centerNormal is taken as the
            // plane normal; only the end arm has that component zeroed, because the center already
            // lies on the begin plane.
            int planeNormalDir = centerNormal.MaxAbsDir;

            arrowBeginOnProj = begin - centerOnBeginPlane;
            vec3d_t arrowEndOnProj = end - centerOnBeginPlane;
            arrowEndOnProj[planeNormalDir] = 0;

            r0 = arrowBeginOnProj.Length;
            r1 = arrowEndOnProj.Length;

            // Projects the begin-to-end displacement onto centerNormal; this is the exact axial
            // component only when the normal has unit length.
            axialMove = centerNormal * centerNormal.Dot(end - begin);

            // When either radius is below 1e-7 the angle is zero, and a begin point on the center
            // borrows the end arm so that a direction still exists.
            if (r0 < 1e-7 || r1 < 1e-7)
            {
                angleOnProj = 0;
                if (r0 < 1e-7)
                {
                    arrowBeginOnProj = arrowEndOnProj;
                }

                // spiralの中心が始点終点と一致している場合は直線。距離は終終点座標の距離を返す
                double len = (end - begin).Length;
                // A length is given only when the radii differ by at most 0.016 and the points are
                // apart: r0 = 0, r1 = 0.01 and a 3 mm axial move give 3, while r0 = 0 and r1 = 5
                // give 0.
                approxCurveLength = Math.Abs(r1 - r0) > 0.016 || len < 1e-7 ? 0 : len;
                return;
            }

            // Measures the angle from the begin arm to the end arm around centerNormal, cycles it
            // into the 0 to 2π range, and then adds the full turns, so a quarter turn with one
            // extra turn becomes π/2 + 2π.
            angleOnProj = MathUtil.Cycle(arrowBeginOnProj.GetRadian(arrowEndOnProj, centerNormal), 0, Math.PI * 2);
            angleOnProj = angleOnProj + Math.PI * 2 * additionalCircleNum;

            // 近似値を計算
            double length = (r0 + r1) / 2 * angleOnProj; // 弧の長さ（xy移動方向）

            // Approximates a helix with the mean radius: r0 = 2, r1 = 4 and π/2 give an arc of
            // about 4.712, and with an axial move of 3 the length is about 5.587; an angle of
            // exactly zero falls back to the straight distance.
            approxCurveLength = angleOnProj == 0 ? (end - begin).Length : Math.Sqrt(length * length + axialMove.LengthSquare);
        }

        /// <summary>
        /// Returns a zero vector for lengths below 1e-7 instead of normalizing a near-zero vector.
        /// </summary>
        internal static vec3d_t NormalizeOrZero(vec3d_t v)
        {
            if (v.Length < 1e-7)
            {
                return vec3d_t.Zero;
            }
            return v.GetNormalized();
        }

        /// <summary>
        /// Nc座標系上でのぐるぐるに対する微分を取得します。
        /// </summary>
        public static void GetNcDerivative(vec3d_t ncBegin,
            vec3d_t ncEnd,
            vec2d_t ncCenterVec2d,
            int planeNormalDir,
            bool isCcw,
            int additionalCircleNum,
            out vec3d_t arrowBeginOnProj,
            out double r0,
            out double r1,
            out vec3d_t axialMove,
            out double angleOnProj,
            out double approxCurveLength)
        {
            // The axis is built from the plane index with a sign of +1 for counterclockwise and -1
            // otherwise.
            vec3d_t centerNormal = new(planeNormalDir, isCcw ? 1 : -1, 0, 0);
            double dir = ncBegin.At(planeNormalDir);

            // The center keeps the begin point's coordinate along the plane normal and takes the
            // 2D center for the other two axes, so it lies on the begin plane as GetDerivative
            // expects.
            vec3d_t centerOnBeginPlane = new(planeNormalDir, dir, ncCenterVec2d.x, ncCenterVec2d.y);

            GetDerivative(ncBegin, ncEnd, centerOnBeginPlane, centerNormal, additionalCircleNum,
                out arrowBeginOnProj, out r0, out r1, out axialMove, out angleOnProj, out approxCurveLength);
        }

        public override string ToString()
        {
            // Shows the begin and end points, center, axis, extra turns and duration on one line.
            return $"S: {ProgramPosBegin.ToString("6.#").PadRight(26)} --> {ProgramPosEnd.ToString("6.#").PadRight(26)}, c= {ProgramPosCenterOnBeginPlane.ToString("6.#")}, vec= {CenterNormal.ToString("#")}, addC={AdditionalCircleNum} --> {ActDuration}";
        }
    }
}
