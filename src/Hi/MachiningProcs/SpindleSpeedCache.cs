/*
 * Builds and reuses per-speed spindle limits and heat coefficients for machining steps. Create
 * converts a speed from rad/s to cycles per second and reuses the previous cache when the speed
 * barely changes. Otherwise it reads the torque and power limits at that speed from the spindle
 * capability's continuous and shortest-duration contours, and takes the heat parameters and
 * dry-run power from the capability. GetLimits returns those stored limits, or blends between them
 * through spindle curves that TryGetModel derives once from the kept capability and caches,
 * failures included.
 */
using System;
using System.Linq;
using System.Threading;
using App.Motion;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Milling;
using static System.Math;

namespace Hi.MachiningProcs
{

    /// <summary>
    /// Holds one spindle speed with its limits and heat coefficients; a cache is handed on from
    /// step to step so unchanged speeds reuse the same instance.
    /// </summary>
    public class SpindleSpeedCache
    {

        public const string ContinuousConditionNotSetWarning = "Continuous condition not set in Spindle Capability.";

        public const string HeatCapacityUnderivedWarning = "The Spindle Capability does not tell how fast the spindle warms up at a spindle speed in use: its shortest-duration power contour holds no more power than the continuous one (on that speed's side of the gear shift speed when one is set), or it has no power contour of a finite duration. The spindle temperature on the steps at that speed is computed all the same, but how fast it rises and falls does not come from the capability, and without a finite-duration contour it does not change at all. Give the shortest-duration power contour more power than the continuous one, as a short-time rating has.";

        public const string NoHeatModelWarning = "The spindle heat model cannot be derived from the Spindle Capability at a spindle speed in use, so the spindle temperature is carried over on the steps at that speed. Check the continuous and the shortest-duration power contours (power above zero on that speed's side of the gear shift speed when one is set), the energy efficiency (above 0 and below 1), the working temperature upper boundary (above room temperature) and the shortest workable duration (above 0).";

        public const string LimitsUnreadableWarning = "The spindle limits and heat parameters cannot be read from the spindle capability at the spindle speed of some steps: a power or torque contour has no points, or a power contour has none on those steps' side of the gear shift speed; on those steps the spindle temperature stays at the previous step's value and the spindle torque and power ratios of the steps that cut read NaN — correct the contours or the gear shift speed and recompute.";

        /// <summary>
        /// Only ContinuousConditionNotSet maps to text; every other value, None included, yields
        /// null.
        /// </summary>
        public static string? WarningText(SpindleSpeedCacheWarning warning)
            => warning switch
            {
                SpindleSpeedCacheWarning.ContinuousConditionNotSet => ContinuousConditionNotSetWarning,
                _ => null
            };
        /// <summary>
        /// Spindle speed in cycles per second, the unit Create derives from rad/s and uses to
        /// interpolate the contours.
        /// </summary>
        public double SpindleSpeed_cycleDs { get; set; }
        /// <summary>
        /// Continuous ("Inf") torque limit interpolated at SpindleSpeed_cycleDs; GetLimits returns
        /// it as InfTorqueNm when the ratio is outside (0,1).
        /// </summary>
        public double InfInsistentRatioSpindleTorqueBoundary_Nm { get; set; }
        public double InfInsistentRatioSpindlePowerBoundary_W { get; set; }
        /// <summary>
        /// Shortest-duration ("Min") limits are taken from the contour with the smallest
        /// workable-duration key.
        /// </summary>
        public double MinInsistentRatioSpindleTorqueBoundary_Nm { get; set; }
        public double MinInsistentRatioSpindlePowerBoundary_W { get; set; }
        /// <summary>
        /// HasHeatModel needs both heat values to be above zero.
        /// </summary>
        public double HeatCapacity_JdK { get; set; }
        public double ConvectionPara_WdK { get; set; }

        /// <summary>
        /// 空転状態のパワー [W]。非負
        /// <para>
        /// Spindle power reading while the spindle turns but is under no load [W]. Non-negative.
        /// </para>
        /// </summary>
        public double DryRunPower_W { get; set; }

        /// <summary>
        /// スピンドルの熱モデルが有効か。
        /// <para>
        /// 熱容量と放熱係数がともに正のとき真となる。
        /// </para>
        /// <para>
        /// True when both the heat capacity and the convection parameter are positive.
        /// </para>
        /// </summary>
        public bool HasHeatModel
            => ConvectionPara_WdK > 0
            && HeatCapacity_JdK > 0;

        /// <summary>
        /// Copied from the flag that ComputeHeatParameters reports in Create; the public
        /// constructor leaves it false.
        /// </summary>
        internal bool NoHeatModel { get; set; }

        internal bool GetNoHeatModel() => NoHeatModel;

        /// <summary>
        /// Set only by Create or copied by the copy constructor; while it is null, TryGetModel
        /// fails with an InvalidOperationException.
        /// </summary>
        private Hi.Milling.SpindleCapability? _spindleCapability;

        /// <summary>
        /// Lazily filled cache of the curve derivation, failure included, so a failed derivation is
        /// not retried on this instance.
        /// </summary>
        ModelResult? _spindleHeatModelResult;

        /// <summary>
        /// スピンドル諸元からスピンドル曲線を導出する（初回のみ導出し、結果を保持する）。
        /// <para>
        /// 導出に失敗したときは、その例外を <paramref name="e"/> に返す。
        /// </para>
        /// </summary>
        /// <param name="spindleCurves"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        internal bool TryGetModel(
                out SpindleRunUpSolver.SpindleCurves? spindleCurves,
                out Exception? e)
        {
            // Volatile read and write let concurrent callers see a finished result. Two threads
            // that both find null may each derive and write their own result, and each returns the
            // one it built.
            var tmp
                = Volatile.Read(ref _spindleHeatModelResult);
            if (tmp == null)
            {
                try
                {
                    // Only SpindleCapabilityException is caught and cached; any other exception
                    // from FromCapability propagates to the caller uncached.
                    tmp = (_spindleCapability == null) ?
                        new(null, new InvalidOperationException(nameof(_spindleCapability)))
                        : new(
                            SpindleRunUpSolver.SpindleCurves.FromCapability(
                                _spindleCapability, SpindleSpeed_cycleDs),
                            null);
                }
                catch (SpindleRunUpSolver.SpindleCapabilityException ae)
                {
                    tmp = new(null, ae);
                }
                Volatile.Write(ref _spindleHeatModelResult, tmp);
            }
            spindleCurves = tmp.Model;
            e = tmp.Error;
            // The return value follows the model alone, so on failure spindleCurves is null and e
            // holds the reason.
            return spindleCurves != null;
        }


        /// <summary>
        /// 切削の割合に応じたスピンドルのトルク・パワーの制限を求める。
        /// <para>
        /// 割合が 0 と 1 の間にないときは最短時間と連続の境界をそのまま返す。
        /// スピンドル曲線を導出できないとき、または算出に失敗したときは NaN を返す。
        /// </para>
        /// </summary>
        internal SpindleSpeedCache.SpindleLimits GetLimits(double workingRatio)
        {
            // The negated form also sends NaN ratios here. For example, ratio 0 and ratio 1 both
            // return the stored Min then Inf boundaries.
            if (!(0 < workingRatio && workingRatio < 1))
            {
                return new(
                    MinInsistentRatioSpindleTorqueBoundary_Nm,
                    MinInsistentRatioSpindlePowerBoundary_W,
                    InfInsistentRatioSpindleTorqueBoundary_Nm,
                    InfInsistentRatioSpindlePowerBoundary_W);
            }
            try
            {
                // Any failure of the lazy derivation becomes NaN limits; the exception itself is
                // discarded.
                if (!TryGetModel(out var spindleCurves, out _))
                {
                    return new(double.NaN, double.NaN, double.NaN, double.NaN);
                }

                // Example: ratio 0.5 at 100 cycle/s gives t = 0.5 × 100 × 2π ≈ 314.16. The
                // absolute value makes a reverse-turning spindle use the same curve point.
                var t = workingRatio * Abs(SpindleSpeed_cycleDs) * 2 * PI;

                // Argument order matches SpindleLimits: the accelerating torque and power at t are
                // the Min pair, and the hold torque and infinite-duty power are the Inf pair.
                return new(
                    spindleCurves!.GetAcceleratingTorque(t),
                    spindleCurves.GetPowerAt(t),
                    spindleCurves.GetHoldTorque(t),
                    spindleCurves.GetInfiniteDutyPower(t));
            }
            catch (Exception)
            {
                return new(double.NaN, double.NaN, double.NaN, double.NaN);
            }
        }

        /// <summary>
        /// Min fields hold the short-duration limits and Inf fields the continuous ones, in N·m and
        /// W.
        /// </summary>
        internal readonly record struct SpindleLimits(
                double MinTorqueNm,
                double MinPowerW,
                double InfTorqueNm,
                double InfPowerW)
        {
            public double GetMinTorqueNm() => MinTorqueNm;
            public double GetMinPowerW() => MinPowerW;
            public double GetInfTorqueNm() => InfTorqueNm;
            public double GetInfPowerW() => InfPowerW;
        }

        /// <summary>
        /// Instances built here carry no capability, so GetLimits yields NaN for ratios strictly
        /// between 0 and 1.
        /// </summary>
        public SpindleSpeedCache(
                double spindleSpeed_cycleDs,
                double infInsistentRatioSpindleTorqueBoundary_Nm,
                double infInsistentRatioSpindlePowerBoundary_W,
                double minInsistentRatioSpindleTorqueBoundary_Nm,
                double minInsistentRatioSpindlePowerBoundary_W,
                double heatCapacity_JdK,
                double convectionPara_WdK,
                double dryRunPower_W)
        {
            SpindleSpeed_cycleDs = spindleSpeed_cycleDs;
            InfInsistentRatioSpindleTorqueBoundary_Nm = infInsistentRatioSpindleTorqueBoundary_Nm;
            InfInsistentRatioSpindlePowerBoundary_W = infInsistentRatioSpindlePowerBoundary_W;
            MinInsistentRatioSpindleTorqueBoundary_Nm = minInsistentRatioSpindleTorqueBoundary_Nm;
            MinInsistentRatioSpindlePowerBoundary_W = minInsistentRatioSpindlePowerBoundary_W;
            HeatCapacity_JdK = heatCapacity_JdK;
            ConvectionPara_WdK = convectionPara_WdK;
            DryRunPower_W = dryRunPower_W;
        }

        // copy constructor
        public SpindleSpeedCache(SpindleSpeedCache src)
        {
            SpindleSpeed_cycleDs = src.SpindleSpeed_cycleDs;
            InfInsistentRatioSpindleTorqueBoundary_Nm = src.InfInsistentRatioSpindleTorqueBoundary_Nm;
            InfInsistentRatioSpindlePowerBoundary_W = src.InfInsistentRatioSpindlePowerBoundary_W;
            MinInsistentRatioSpindleTorqueBoundary_Nm = src.MinInsistentRatioSpindleTorqueBoundary_Nm;
            MinInsistentRatioSpindlePowerBoundary_W = src.MinInsistentRatioSpindlePowerBoundary_W;
            HeatCapacity_JdK = src.HeatCapacity_JdK;
            ConvectionPara_WdK = src.ConvectionPara_WdK;
            DryRunPower_W = src.DryRunPower_W;
            NoHeatModel = src.NoHeatModel;
            _spindleCapability = src._spindleCapability;
            // The capability reference and the cached derivation result are shared with the
            // source, so the copy never derives the curves again.
            _spindleHeatModelResult = Volatile.Read(ref src._spindleHeatModelResult);
        }

        /// <summary>
        /// スピンドルの熱用係数を作成する。
        /// </summary>
        /// <returns>
        /// 算出ができたとき: スピンドルの熱用係数
        /// 算出ができなかったとき: null
        /// </returns>
        public static SpindleSpeedCache? Create(
                SpindleCapability spindleCapability,
                MachineMotionStep machineMotionStep,
                SpindleSpeedCache? preSpindleSpeedCache,
                out SpindleSpeedCacheWarning warning)
            => Create(
                spindleCapability,
                machineMotionStep.SpindleSpeed_radds,
                preSpindleSpeedCache,
                out warning);

        /// <summary>
        /// スピンドルの熱用係数を作成する。
        /// </summary>
        /// <returns>
        /// 警告のない算出ができたとき: スピンドルの熱用係数
        /// 算出ができなかったとき: null
        /// </returns>
        public static SpindleSpeedCache? Create(
                SpindleCapability spindleCapability,
                double spindleSpeed_radds,
                SpindleSpeedCache? preSpindleSpeedCache,
                out SpindleSpeedCacheWarning warning)
        {
            // None stays the result on every path except missing continuous contours.
            warning = SpindleSpeedCacheWarning.None;

            var spindleSpeed_cycleDs = spindleSpeed_radds / (2 * PI);
            var spindleSpeed_rpm = MathUtil.Convert_radds_To_rpm(spindleSpeed_radds);

            // A null previous cache gives NaN, and NaN compared with 0.01 is false, so a new cache
            // is built. Example: previous 100.005 and new 100.000 cycle/s differ by 0.005, so the
            // previous instance is returned unchanged.
            if (Abs((preSpindleSpeedCache?.SpindleSpeed_cycleDs ?? double.NaN)
                - spindleSpeed_cycleDs) < 0.01)
            {
                return preSpindleSpeedCache;
            }

            if (spindleCapability == null)
            {
                // The null check comes after the reuse test, so a matching previous cache is
                // returned even when the capability is null.
                return null;
            }

            var infInsistents = spindleCapability.InfInsistentSpindleSpeedToTorque_cycleDs_Nm;
            var infInsistentp = spindleCapability.InfInsistentSpindleSpeedToPower_cycleDs_kW;
            if (infInsistents == null || infInsistentp == null)
            {
                warning = SpindleSpeedCacheWarning.ContinuousConditionNotSet;
                // The previous cache, possibly null, is returned so later steps keep the last
                // usable limits.
                return preSpindleSpeedCache;
            }
            var (heatCapacity_JdK, convectionPara_WdK)
                = spindleCapability.ComputeHeatParameters(
                    spindleSpeed_radds / (2 * PI), out var noHeatModel);
            // Every contour is interpolated by its X value (cycles per second), following the
            // outer slope beyond the ends; kW contours are scaled by 1E+3 to W.
            var new_spindleSpeedCache = new SpindleSpeedCache(
                spindleSpeed_cycleDs: spindleSpeed_cycleDs,
                infInsistentRatioSpindleTorqueBoundary_Nm:
                    ListUtil.GetInterpolatedValue(
                        list: infInsistents,
                        value: spindleSpeed_cycleDs,
                        selector: v => v.X,
                        outerPolationMode: ListUtil.OuterPolationMode.FollowOuterSlope).y,
                infInsistentRatioSpindlePowerBoundary_W:
                    ListUtil.GetInterpolatedValue(
                        list: infInsistentp,
                        value: spindleSpeed_cycleDs,
                        selector: v => v.X,
                        outerPolationMode: ListUtil.OuterPolationMode.FollowOuterSlope).y * 1E+3,
                minInsistentRatioSpindleTorqueBoundary_Nm:
                    ListUtil.GetInterpolatedValue(
                        list: spindleCapability.WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm
                            .MinBy(v => v.Key).Value,
                        value: spindleSpeed_cycleDs,
                        selector: v => v.X,
                        outerPolationMode: ListUtil.OuterPolationMode.FollowOuterSlope).y,
                minInsistentRatioSpindlePowerBoundary_W:
                    ListUtil.GetInterpolatedValue(
                        list: spindleCapability.WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW
                            .MinBy(v => v.Key).Value,
                        value: spindleSpeed_cycleDs,
                        selector: v => v.X,
                        outerPolationMode: ListUtil.OuterPolationMode.FollowOuterSlope).y * 1E+3,
                heatCapacity_JdK:
                heatCapacity_JdK,
                convectionPara_WdK:
                convectionPara_WdK,
                dryRunPower_W:
                spindleCapability.GetDryRunPower_W(spindleSpeed_rpm));
            // Set after construction because the constructor takes no flag or capability; without
            // the capability, GetLimits could not derive curves.
            new_spindleSpeedCache.NoHeatModel = noHeatModel;
            new_spindleSpeedCache._spindleCapability = spindleCapability;
            return new_spindleSpeedCache;
        }

        /// <summary>
        /// スピンドル諸元に欠陥があり制限を算出できなかったとき、
        /// <paramref name="onWarning"/> にその文言を通知する。
        /// 戻り値の有無は <see cref="Create(SpindleCapability, MachineMotionStep, SpindleSpeedCache?, out SpindleSpeedCacheWarning)"/>
        /// と同じであり、警告は戻り値を変えない。<paramref name="onWarning"/> が null のときは通知しない。
        /// </summary>
        public static SpindleSpeedCache? Create(
                SpindleCapability spindleCapability,
                MachineMotionStep machineMotionStep,
                SpindleSpeedCache? preSpindleSpeedCache,
                Action<string>? onWarning)
        {
            var spindleSpeedCache
                = Create(
                    spindleCapability,
                    machineMotionStep,
                    preSpindleSpeedCache,
                    out var warning);
            // In the shown Create paths, warning is either None or ContinuousConditionNotSet, so
            // WarningText returns text here. The returned cache does not depend on onWarning.
            if (warning != SpindleSpeedCacheWarning.None && onWarning != null) { onWarning(WarningText(warning)!); }
            return spindleSpeedCache;
        }

        /// <summary>
        /// 導出したスピンドル曲線、または導出に失敗したときの例外。
        /// </summary>
        private sealed record ModelResult(
                SpindleRunUpSolver.SpindleCurves? Model, Exception? Error);
    }
}
