/*
 * Keeps one bounded summary per machining step of milling physics: cutter, workpiece, chip and
 * spindle temperatures, tool wear, thermal stress and spindle energy. All temperatures are stored
 * in Kelvin, and the _C properties convert on each access. A brief starts at ambient temperature
 * or as a copy of the previous step's brief. BuildCuttingTemperatureAndWear then resets the state
 * on a tool change, fills the cutting temperatures through the native physics path or the
 * MillingBriefEquation delegate, and derives thermal stress and spindle energy from the result.
 * BuildSpindleTemperatureAndRatio advances the spindle temperature from the previous value, and
 * depth queries read the flute temperature list.
 */
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.Geom.Ccs3dCase;
using NormeTo;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.Milling;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.Milling.MillingTools;
using Hi.MillingForces;
using Hi.NcMech.Workpieces;
using DrameLio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Hi.Physics
{
    /// <summary>
    /// "简纸"，指简要的工步物理汇报文档。类似学术文献中的brief，中文翻译为“简介”。
    /// 它既是对物理仿真结果的一定程度上的全面汇总，又要控制其量级规模，避免后续爆内存。
    /// </summary>
    public class SeqPhysicsBrief : IGetQuantityByKey
    {
        /// <summary>
        /// Stays null until Apply stores a result or a copied brief brings a list along; Build
        /// never fills it.
        /// </summary>
        List<double> workpieceDermisTemperature_KList;
        public List<double> WorkpieceDermisTemperatureList
        {
            get => workpieceDermisTemperature_KList;
            set => workpieceDermisTemperature_KList = value;
        }

        /// <summary>
        /// Temperatures at the flute thermal-layer boundaries, from the surface inward, so index 0
        /// is the surface point; after Build it holds one more entry than there are flute layers.
        /// </summary>
        List<double> cutterFluteTemperature_KList;
        public List<double> CutterFluteTemperatureList
        {
            get => cutterFluteTemperature_KList;
            set => cutterFluteTemperature_KList = value;
        }

        /// <summary>
        /// Build fills this with ambient values, one per shank thermal layer.
        /// </summary>
        List<double> cutterShankTemperature_KList;
        public List<double> CutterShankTemperatureList
        {
            get => cutterShankTemperature_KList;
            set => cutterShankTemperature_KList = value;
        }

        /// <summary>
        /// NaN marks a value not yet computed; both constructors and Build overwrite it with a real
        /// temperature.
        /// </summary>
        double cutterBodyTemperature_K = double.NaN;
        public double CutterBodyTemperature_K
        {
            get => cutterBodyTemperature_K;
            set => cutterBodyTemperature_K = value;
        }
        /// <summary>
        /// Derived from the Kelvin value, so it is excluded from mapping and only the Kelvin value
        /// is stored.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public double CutterBodyTemperature_C
        {
            get => TemperatureUtil.KtoC(CutterBodyTemperature_K);
            set => CutterBodyTemperature_K = TemperatureUtil.CtoK(value);
        }

        double cutterSurfaceTemperature_K = double.NaN;
        public double CutterSurfaceTemperature_K
        {
            get => cutterSurfaceTemperature_K;
            set => cutterSurfaceTemperature_K = value;
        }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public double CutterSurfaceTemperature_C
        {
            get => TemperatureUtil.KtoC(CutterSurfaceTemperature_K);
            set => CutterSurfaceTemperature_K = TemperatureUtil.CtoK(value);
        }

        double workpieceSurfaceTemperature_K = double.NaN;
        public double WorkpieceSurfaceTemperature_K
        {
            get => workpieceSurfaceTemperature_K;
            set => workpieceSurfaceTemperature_K = value;
        }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public double WorkpieceSurfaceTemperature_C
        {
            get => TemperatureUtil.KtoC(WorkpieceSurfaceTemperature_K);
            set => WorkpieceSurfaceTemperature_K = TemperatureUtil.CtoK(value);
        }

        /// <summary>
        /// Neither the ambient constructor nor Build sets this, so it stays NaN until Apply, a copy
        /// or CSV input gives it a value.
        /// </summary>
        double chipTemperature_K = double.NaN;
        public double ChipTemperature_K
        {
            get => chipTemperature_K;
            set => chipTemperature_K = value;
        }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public double ChipTemperature_C
        {
            get => TemperatureUtil.KtoC(ChipTemperature_K);
            set => ChipTemperature_K = TemperatureUtil.CtoK(value);
        }

        double manHourConsumption_h;
        internal double ManHourConsumption_h
        {
            get => manHourConsumption_h;
            set => manHourConsumption_h = value;
        }

        double machineConsumption_h;
        internal double MachineConsumption_h
        {
            get => machineConsumption_h;
            set => machineConsumption_h = value;
        }

        /// <summary>
        /// Build resets the three accumulated wear values to zero on a tool change, and the copy
        /// constructor carries them into the next step.
        /// </summary>
        double accumulatedCraterWear_um;
        public double AccumulatedCraterWear_um
        {
            get => accumulatedCraterWear_um;
            set => accumulatedCraterWear_um = value;
        }

        double accumulatedFlankWearDepth_um;
        public double AccumulatedFlankWearDepth_um
        {
            get => accumulatedFlankWearDepth_um;
            set => accumulatedFlankWearDepth_um = value;
        }

        double accumulatedFlankWearWidth_um;
        public double AccumulatedFlankWearWidth_um
        {
            get => accumulatedFlankWearWidth_um;
            set => accumulatedFlankWearWidth_um = value;
        }

        /// <summary>
        /// Accumulates across steps: the copy constructor carries the total over and
        /// BuildCuttingTemperatureAndWear adds each step's energy.
        /// </summary>
        double spindleEnergyConsumption_kJ;
        public double SpindleEnergyConsumption_kJ
        {
            get => spindleEnergyConsumption_kJ;
            internal set => spindleEnergyConsumption_kJ = value;
        }

        /// <summary>
        /// Only this class writes it, through the ambient constructor, the copy constructor and
        /// BuildSpindleTemperatureAndRatio.
        /// </summary>
        double spindleTemperature_K = double.NaN;
        public double SpindleTemperature_K
        {
            get => spindleTemperature_K;
            private set => spindleTemperature_K = value;
        }
        public double SpindleTemperature_C
        {
            get => TemperatureUtil.KtoC(SpindleTemperature_K);
            private set => SpindleTemperature_K = TemperatureUtil.CtoK(value);
        }

        /// <summary>
        /// 0 at ambient temperature and 1 at the spindle's working upper bound; NaN until
        /// BuildSpindleTemperatureAndRatio runs.
        /// </summary>
        double spindleWorkingTemperatureRatio = double.NaN;
        public double SpindleWorkingTemperatureRatio
        {
            get => spindleWorkingTemperatureRatio;
            set => spindleWorkingTemperatureRatio = value;
        }

        /// <summary>
        /// Set only when the flute material is known; otherwise it keeps its previous value (0 on a
        /// new or copied brief).
        /// </summary>
        double thermalStress_MPa;
        public double ThermalStress_MPa
        {
            get => thermalStress_MPa;
            internal set => thermalStress_MPa = value;
        }

        double thermalYieldRatio;
        public double ThermalYieldRatio
        {
            get => thermalYieldRatio;
            internal set => thermalYieldRatio = value;
        }

        /// <summary>
        /// The copy constructor does not copy the instant wear values, thermal stress or yield
        /// ratio, so a copied brief starts them at 0.
        /// </summary>
        double instantCraterWear_um;
        public double InstantCraterWear_um
        {
            get => instantCraterWear_um;
            set => instantCraterWear_um = value;
        }

        double instantFlankWearDepth_um;
        public double InstantFlankWearDepth_um
        {
            get => instantFlankWearDepth_um;
            set => instantFlankWearDepth_um = value;
        }

        /// <summary>
        /// Puts cutter body, cutter surface and workpiece surface at ambient temperature; chip
        /// temperature stays NaN and every list stays null.
        /// </summary>
        public SeqPhysicsBrief(
            double ambientTemperature_K,
            double spindleTemperature_K)
        {
            CutterBodyTemperature_K = ambientTemperature_K;
            CutterSurfaceTemperature_K = ambientTemperature_K;
            WorkpieceSurfaceTemperature_K = ambientTemperature_K;

            SpindleTemperature_K = spindleTemperature_K;
        }


        /// <summary>
        /// Carries step-to-step state into a new brief, copying each temperature list into a new
        /// list so later Apply or Build calls on one brief do not change the other's lists.
        /// </summary>
        public SeqPhysicsBrief(SeqPhysicsBrief src)
        {
            CutterBodyTemperature_K = src.CutterBodyTemperature_K;
            CutterSurfaceTemperature_K = src.CutterSurfaceTemperature_K;
            WorkpieceSurfaceTemperature_K = src.WorkpieceSurfaceTemperature_K;
            ChipTemperature_K = src.ChipTemperature_K;
            WorkpieceDermisTemperatureList = src.WorkpieceDermisTemperatureList?.Select(c => c).ToList(); // 重新构造新的列表对象，避免指向同一个东西。
            CutterFluteTemperatureList = src.CutterFluteTemperatureList?.Select(c => c).ToList(); // 重新构造新的列表对象，避免指向同一个东西。
            CutterShankTemperatureList = src.CutterShankTemperatureList?.Select(c => c).ToList(); // 重新构造新的列表对象，避免指向同一个东西。
            ManHourConsumption_h = src.ManHourConsumption_h;
            MachineConsumption_h = src.MachineConsumption_h;
            AccumulatedCraterWear_um = src.AccumulatedCraterWear_um;
            AccumulatedFlankWearDepth_um = src.AccumulatedFlankWearDepth_um;
            AccumulatedFlankWearWidth_um = src.AccumulatedFlankWearWidth_um;
            SpindleEnergyConsumption_kJ = src.SpindleEnergyConsumption_kJ;
            SpindleTemperature_K = src.SpindleTemperature_K;
            SpindleWorkingTemperatureRatio = src.SpindleWorkingTemperatureRatio;
        }

        /// <summary>
        /// 在环境温度下新建摘要。
        /// </summary>
        /// <param name="ambientTemperature_K">环境温度，单位[开]。</param>
        /// <param name="fluteTemperatureCount">刀齿温度点数。</param>
        /// <param name="shankTemperatureCount">刀柄温度点数。</param>
        internal void Build(double ambientTemperature_K, int fluteTemperatureCount, int shankTemperatureCount)
        {
            CutterBodyTemperature_K = ambientTemperature_K;
            CutterSurfaceTemperature_K = ambientTemperature_K;
            WorkpieceSurfaceTemperature_K = ambientTemperature_K;

            // Build runs on a tool change, so every point of the new cutter starts at ambient,
            // with the counts taken from the new cutter's layer lists.
            CutterFluteTemperatureList = Enumerable.Range(0, fluteTemperatureCount).Select(i => ambientTemperature_K).ToList();
            CutterShankTemperatureList = Enumerable.Range(0, shankTemperatureCount).Select(i => ambientTemperature_K).ToList();

            AccumulatedCraterWear_um = 0;
            AccumulatedFlankWearDepth_um = 0;
            AccumulatedFlankWearWidth_um = 0;
        }

        /// <summary>
        /// Replaces the temperatures with the averaged values of a temperature result; the stored
        /// lists are the objects the result returns, not copies.
        /// </summary>
        internal void Apply(MillingTemperatureUtil.Result res)
        {
            // A null result leaves every temperature as it was.
            if (res == null)
            {
                return;
            }

            CutterBodyTemperature_K = res.AvgCutterBodyTemperature_K;
            CutterSurfaceTemperature_K = res.AvgCutterSurfaceTemperature_K;
            WorkpieceSurfaceTemperature_K = res.AvgWorkpieceSurfaceTemperature_K;
            ChipTemperature_K = res.ChipTemperature_K;
            CutterFluteTemperatureList = res.AvgCutterDermisTemperature_KList;
            CutterShankTemperatureList = res.AvgCutterShankTemperature_KList;
            WorkpieceDermisTemperatureList = res.AvgWorkpieceDermisTemperature_KList;
        }


        /// <summary>
        /// 添加到Csv字典。
        /// </summary>
        /// <param name="dst">目的字典。</param>
        public void AddToCsvDictionary(Dictionary<string, string> dst)
        {
            // Writes only the four surface and chip temperatures, in Celsius, keyed by the CD
            // names; it overwrites keys that are already present.
            dst[CD.CutterBodyTemperature_C.ToString()] = CutterBodyTemperature_C.ToStringWithoutCultureNum(CsvData.CsvNumDigital);
            dst[CD.CutterSurfaceTemperature_C.ToString()] = CutterSurfaceTemperature_C.ToStringWithoutCultureNum(CsvData.CsvNumDigital);
            dst[CD.WorkpieceSurfaceTemperature_C.ToString()] = WorkpieceSurfaceTemperature_C.ToStringWithoutCultureNum(CsvData.CsvNumDigital);
            dst[CD.ChipTemperature_C.ToString()] = ChipTemperature_C.ToStringWithoutCultureNum(CsvData.CsvNumDigital);
        }

        /// <summary>
        /// 添加到显示数据字典。
        /// </summary>
        /// <param name="dst">目的字典。</param>
        public void AddToQuantityDictionary(Dictionary<string, double> dst)
        {
            dst[CD.CutterBodyTemperature_C.ToString()] = CutterBodyTemperature_C;
            dst[CD.CutterSurfaceTemperature_C.ToString()] = CutterSurfaceTemperature_C;
            dst[CD.WorkpieceSurfaceTemperature_C.ToString()] = WorkpieceSurfaceTemperature_C;
            dst[CD.ChipTemperature_C.ToString()] = ChipTemperature_C;
        }

        public void SetByCsvDictionary(Dictionary<string, string> src, bool removeFromSource = false)
        {
            // Each key is optional: a missing key leaves its value unchanged, and XmlConvert
            // parses culture-invariant text, throwing on malformed numbers.
            if (DictionaryUtil.Retrieve(src, CD.CutterBodyTemperature_C.ToString(), out var str, removeFromSource))
            {
                CutterBodyTemperature_C = XmlConvert.ToDouble(str);
            }
            if (DictionaryUtil.Retrieve(src, CD.CutterSurfaceTemperature_C.ToString(), out var pcscvt, removeFromSource))
            {
                CutterSurfaceTemperature_C = XmlConvert.ToDouble(pcscvt);
            }
            if (DictionaryUtil.Retrieve(src, CD.WorkpieceSurfaceTemperature_C.ToString(), out var wsst, removeFromSource))
            {
                WorkpieceSurfaceTemperature_C = XmlConvert.ToDouble(wsst);
            }
            if (DictionaryUtil.Retrieve(src, CD.ChipTemperature_C.ToString(), out var wt, removeFromSource))
            {
                ChipTemperature_C = XmlConvert.ToDouble(wt);
            }
        }

        /// <summary>
        /// Reads the same four Celsius quantities that AddToQuantityDictionary writes; an unknown
        /// key gives NaN.
        /// </summary>
        public double GetQuantityByKey(string key)
        {
            if (key == CD.CutterBodyTemperature_C.ToString())
                return CutterBodyTemperature_C;
            if (key == CD.CutterSurfaceTemperature_C.ToString())
                return CutterSurfaceTemperature_C;
            if (key == CD.WorkpieceSurfaceTemperature_C.ToString())
                return WorkpieceSurfaceTemperature_C;
            if (key == CD.ChipTemperature_C.ToString())
                return ChipTemperature_C;
            return double.NaN;
        }

        /// <summary>
        /// 获取切削力敏感深度为depth时候的刀片深度温度，单位[开]。
        /// </summary>
        /// <param name="depth_mm">深度，单位[毫米]。</param>
        /// <param name="thermalLayerList">热层列表。</param>
        /// <returns>齿根表面到深度对应的温度。</returns>
        public double GetCutterDermisTemperature_K(double depth_mm, IList<ThermalLayer1D> thermalLayerList)
        {
            // With no flute temperatures there is nothing to read, so NaN is returned; a depth at
            // or above the surface returns the surface point.
            if (CutterFluteTemperatureList?.Any() != true)
            {
                return double.NaN;
            }
            if (depth_mm <= 0)
            {
                return CutterFluteTemperatureList[0];
            }
            double curSum = 0;
            // Layer i spans from preSum to curSum, and its boundary temperatures are entries i and
            // i + 1. The strict comparison puts a depth lying exactly on a boundary into the next
            // layer: with layers 0.1 and 0.2 mm, depth 0.1 falls in layer 1.
            for (int i = 0; i < thermalLayerList.Count; i++)
            {
                double preSum = curSum;
                curSum += thermalLayerList[i].Length_mm;
                if (curSum > depth_mm)
                {
                    double ratio = MathUtil.GetInterpolationRatio(preSum, curSum, depth_mm);

                    return MathUtil.Interpolate(CutterFluteTemperatureList[i], CutterFluteTemperatureList[i + 1], ratio);
                }
            }
            // A depth at or below the total layer thickness lies inside the body, so the body
            // temperature is used; for example, depth 0.5 mm with 0.3 mm of layers.
            return CutterBodyTemperature_K;
        }

        /// <summary>
        /// 获取切削力敏感深度为depth时候的刀片深度平均温度，单位[开]。
        /// </summary>
        /// <param name="depth">深度，单位[毫米]。</param>
        /// <param name="thermalLayerList">热层列表。</param>
        /// <returns>齿根表面到深度均摊的平均温度。</returns>
        public double GetCutterDermisAvgTemperature_K(double depth, IList<ThermalLayer1D> thermalLayerList)
        {
            // Same empty and surface cases as GetCutterDermisTemperature_K, so a depth of 0 never
            // reaches the division by depth.
            if (CutterFluteTemperatureList?.Any() != true)
            {
                return double.NaN;
            }
            if (depth <= 0)
            {
                return CutterFluteTemperatureList[0];
            }
            double curSum = 0;
            double temp_mm_K = 0;
            // Each fully passed layer contributes its length times the mean of its boundary
            // temperatures, by the trapezoid rule. The partial layer contributes the mean of its top
            // and interpolated end temperatures over the remaining depth. Dividing by depth gives a length-weighted
            // average. For example, one 1 mm layer at 400→300 K and depth 2 mm give (1·350 +
            // 1·body)/2.
            for (int i = 0; i < thermalLayerList.Count; i++)
            {
                double preSum = curSum;
                curSum += thermalLayerList[i].Length_mm;
                if (curSum > depth)
                {
                    double ratio = MathUtil.GetInterpolationRatio(preSum, curSum, depth);
                    var curTemperature = MathUtil.Interpolate(CutterFluteTemperatureList[i], CutterFluteTemperatureList[i + 1], ratio);
                    temp_mm_K += (CutterFluteTemperatureList[i] + curTemperature) / 2 * (depth - preSum);
                    return temp_mm_K / depth;
                }
                else
                {
                    temp_mm_K += thermalLayerList[i].Length_mm
                        * (CutterFluteTemperatureList[i] + CutterFluteTemperatureList[i + 1]) / 2; // mm[开]。
                }
            }
            // Reached only when the depth passes every layer.
            temp_mm_K += (depth - curSum) * CutterBodyTemperature_K;


            return temp_mm_K / depth;
        }

        /// <summary>
        /// Advances the spindle temperature over one step with a first-order heating model. It
        /// relaxes exponentially from the previous temperature toward a steady temperature set by
        /// heat generation and convection.
        /// </summary>
        public void BuildSpindleTemperatureAndRatio(
            MachineMotionStep machiningStep,
            MillingPhysicsBrief? rakeFacePhysicsBrief,
            double ambientTemperature_K,
            SpindleCapability spindleCapability,
            SpindleSpeedCache spindleSpeedCache,
            double preSpindleTemperature_K)
        {
            // Without a rake-face brief the output power is 0, so only the dry-run floor can heat
            // the spindle.
            var outputPower_W = rakeFacePhysicsBrief?.GetInputSpindlePower_W(spindleCapability) ?? 0;
            var maxAxialTorque_Nm = rakeFacePhysicsBrief?.MaxAxialTorqueOnToolRunningCoordinateZero_Nm;

            // The share of power that is not converted efficiently becomes heat; for example, 2000
            // W at efficiency 0.9 gives 200 W.
            double heatGenerationRate_W = outputPower_W * (1 - spindleCapability.EnergyEfficiency); // 热功率。

            // A turning spindle loses at least its dry-run power as heat, even when the cut draws
            // little or no power.
            if (machiningStep.SpindleSpeed_radds != 0)
            {
                heatGenerationRate_W = Math.Max(spindleSpeedCache.DryRunPower_W, heatGenerationRate_W);
            }

            // Steady state where convection removes all generated heat; for example, ambient 293
            // K, 100 W and 10 W/K give 303 K.
            double stableTemperature_K = ambientTemperature_K + heatGenerationRate_W / spindleSpeedCache.ConvectionPara_WdK; // [开]。

            // Continuing that example with heat capacity 1000 J/K over 100 s, the exponent is -1.
            // A spindle at 293 K then reaches 303 - 10·e^-1 ≈ 299.3 K.
            SpindleTemperature_K = stableTemperature_K +
                (preSpindleTemperature_K - stableTemperature_K)
                * Math.Exp(
                    -spindleSpeedCache.ConvectionPara_WdK
                    / spindleSpeedCache.HeatCapacity_JdK
                    * machiningStep.StepDuration.TotalSeconds);


            // Continuing the example with an upper bound of 333 K: (299.3 - 293) / 40 ≈ 0.16.
            SpindleWorkingTemperatureRatio = (SpindleTemperature_K - ambientTemperature_K) / (spindleCapability.WorkingTemperatureUpperBoundary_K - ambientTemperature_K);
        }

        /// <summary>
        /// Weak keys let a tool's entry disappear once the tool is collected, and the table records
        /// which tools have already been warned about.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IMachiningTool, object> warnedMachiningToolTable
            = new System.Runtime.CompilerServices.ConditionalWeakTable<IMachiningTool, object>();

        /// <summary>
        /// Raises the missing-heat-function warning at most once per tool instance; a null callback
        /// or tool records nothing.
        /// </summary>
        private static void WarnMissingCuttingHeatFunc(IMachiningTool machiningTool, Action<string>? onWarning)
        {
            if (onWarning == null || machiningTool == null)
            {
                return;
            }
            // The lock makes the check and the Add one step, so two threads cannot both add the
            // same tool, which Add would reject.
            lock (warnedMachiningToolTable)
            {
                if (warnedMachiningToolTable.TryGetValue(machiningTool, out _))
                {
                    return;
                }
                warnedMachiningToolTable.Add(machiningTool, null);
            }
            // The callback runs outside the lock, so a slow handler does not block other threads.
            onWarning(Messages.MissingMillingCuttingHeatFunc);
        }

        /// <summary>
        /// Computes this step's cutting temperatures and wear, then thermal stress, yield ratio and
        /// spindle energy. This brief is the output and preSeqPhysicsBrief is the previous step's
        /// state.
        /// </summary>
        public void BuildCuttingTemperatureAndWear(
            SeqPhysicsBrief? preSeqPhysicsBrief,
            MachineMotionStep? preMachineMotionStep,
            MachineMotionStep curMachineMotionStep,
            double ambientTemperature_K,
            SpindleCapability spindleCapability,
            IMachiningTool machiningTool,
            Workpiece workpiece,
            int stepIndex,
            Substraction substraction,
            LayerMillingEngagement layerMillingEngagement,
            MillingPhysicsBrief millingPhysicsBrief,
            CoolantHeatCondition coolantHeatCondition,
            CoolantMode coolantMode,
            bool enableWearEffect,
            MillingToolPhysicsPack? physicsPack = null,
            Action<string>? onWarning = null)
        {
            // Only milling cutters are handled; for any other cutter the brief keeps all its
            // current values.
            if (machiningTool.Cutter is not MillingCutter millingCutter)
            {
                return;
            }

            // A different tool id, including the first step where there is no previous step,
            // resets temperatures and accumulated wear to ambient and zero. A cutter without a
            // flute layer list gets an empty flute list (-1 + 1 = 0 points).
            if (preMachineMotionStep?.ToolId != curMachineMotionStep?.ToolId)
            {
                Build(
                    ambientTemperature_K,
                    (millingCutter.GetFluteThermalLayerList()?.Count ?? -1) + 1,
                    millingCutter.GetShankThermalLayerList()?.Count ?? 0);
            }

            // The supplied physics pack is reused only when it belongs to this tool and this
            // workpiece's cutting parameters; otherwise the value and the pack are computed here.
            double minimumUncutChipThickness_mm = physicsPack?.Tool == machiningTool
                && physicsPack.Para == workpiece.CuttingPara
                ? physicsPack.MinimumUncutChipThickness_mm
                : millingCutter.GetMinimumUncutChipThickness_mm(workpiece.CuttingPara);

            MillingToolPhysicsPack? localNativePhysicsPack = physicsPack?.Tool == machiningTool && physicsPack.Para == workpiece.CuttingPara
                ? physicsPack
                : MillingToolPhysicsPackBuilder.Build(machiningTool, workpiece.CuttingPara);

            // The native path is tried first. The fallback delegate runs when native physics is
            // disabled, no pack could be built, or TryApplyNativeMillingPhysicsBrief returns
            // false.
            if (!(MillingForceUtil.EnableNativeMillingPhysics
                && localNativePhysicsPack != null
                && NativeMillingPhysicsUtil.TryApplyNativeMillingPhysicsBrief(
                    localNativePhysicsPack,
                    millingCutter,
                    machiningTool,
                    workpiece,
                    curMachineMotionStep,
                    substraction,
                    layerMillingEngagement,
                    millingPhysicsBrief,
                    ambientTemperature_K,
                    coolantHeatCondition,
                    coolantMode,
                    minimumUncutChipThickness_mm,
                    preSeqPhysicsBrief,
                    this,
                    enableWearEffect,
                    onWarning)))
            {
                // Read once into a local so the null check and the call use the same delegate.
                var delMillingCuttingHeatFunc = MillingBriefEquation.DelMillingCuttingHeatFunc;
                if (delMillingCuttingHeatFunc != null)
                {
                    delMillingCuttingHeatFunc(
                        this,
                        preSeqPhysicsBrief,
                        curMachineMotionStep,
                        machiningTool,
                        millingCutter,
                        workpiece,
                        stepIndex,
                        substraction,
                        layerMillingEngagement,
                        millingPhysicsBrief,
                        ambientTemperature_K,
                        coolantHeatCondition,
                        coolantMode,
                        minimumUncutChipThickness_mm,
                        physicsPack,
                        enableWearEffect,
                        onWarning);
                }
                else
                {
                    // Without native physics or a delegate, the temperatures keep their Build or
                    // copied values and only a warning is raised.
                    WarnMissingCuttingHeatFunc(machiningTool, onWarning);
                }
            }

            var material = millingCutter.FluteMaterial;
            // Temperature rise at the flute point whose index equals the number of coating layers,
            // relative to ambient.
            var overallIncrement = CutterFluteTemperatureList[millingCutter.CoatingLayerList.Count] - ambientTemperature_K;
            if (material != null)
            {
                // Thermal stress ΔT·α·E / (1000·(1 - ν)); for example, ΔT 500, α 5, E 600 and ν
                // 0.2 give 500·5·600 / 800 = 1875 MPa.
                ThermalStress_MPa
                    = overallIncrement
                    * material.ThermalExpansionCoefficient_dMK
                    * material.ElasticModulus_GPa
                    / (1000 * (1 - material.PoissonRatio));
                // Stress divided by tensile strength; a value of 1 or more means the thermal
                // stress reaches the tensile strength.
                ThermalYieldRatio = ThermalStress_MPa / material.TensileStrength_MPa;
            }

            // Power in W times step seconds divided by 1000 gives kJ; for example, 2000 W over 3 s
            // adds 6 kJ.
            var spindleEnergyConsume = (millingPhysicsBrief?.GetInputSpindlePower_W(spindleCapability) ?? 0)
                * curMachineMotionStep.StepDuration.TotalSeconds
                / 1000;

            // A NaN or infinite power for the step is skipped so it does not spoil the running
            // total.
            if (double.IsFinite(spindleEnergyConsume))
            {
                SpindleEnergyConsumption_kJ += spindleEnergyConsume;
            }
        }
    }
}
