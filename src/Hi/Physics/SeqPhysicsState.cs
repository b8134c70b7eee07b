/*
 * Holds the simulated physical state after one machining step and carries it from step to step:
 * the cutter, workpiece and chip temperatures, the flute and shank temperature node arrays,
 * tool-wear totals, spindle energy, spindle temperature and spindle load results. Each step's
 * calculation starts from a state, resets it to ambient on a tool change, passes it to the native
 * thermal solver in ApplyThermalStep, then adds spindle heat, metered energy and load results
 * through the Build, Accumulate and Compute methods. WriteBin and the BinaryReader constructor
 * store and restore it in a versioned binary format whose field order must match. MatchesState
 * compares two states bit for bit. The thermal-stress and dermis helpers read the flute node array
 * to find the temperature under the coating or at a given depth.
 */
using App.Localization;
using App.Motion;
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Geom;
using NormeTo;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.Milling;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.Milling.FluteContours;
using Hi.Milling.MillingTools;
using Hi.MillingForces;
using Hi.NcMech.Workpieces;
using DrameLio;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Xml;

namespace Hi.Physics
{
    /// <summary>
    /// Serializable sequential physical state: cutter, workpiece and chip temperatures,
    /// the positional cutter flute / shank temperature arrays, tool-wear accumulation
    /// and the spindle temperature, energy and load state.
    /// </summary>
    public class SeqPhysicsState: IGetQuantityByKey, IWriteBin
    {
        /// <summary>
        /// Flute temperature nodes in Kelvin, from the cutter surface inward. InitializeFromAmbient
        /// sizes it to the flute thermal layer count plus one, so node i and node i+1 bound layer
        /// i. Null means no temperature profile exists yet.
        /// </summary>
        private List<double>? _cutterFluteTemperatureList;
        /// <summary>
        /// Shank temperature nodes in Kelvin, one per shank section entry returned by the cutter.
        /// Null until the state is initialized for a tool.
        /// </summary>
        private List<double>? _cutterShankTemperatureList;
        /// <summary>
        /// NaN marks a temperature that has not been set. Both public constructors overwrite it
        /// with the ambient value.
        /// </summary>
        private double _cutterBodyTemperature_K = double.NaN;
        private double _cutterSurfaceTemperature_K = double.NaN;
        private double _workpieceSurfaceTemperature_K = double.NaN;
        private double _chipTemperature_K = double.NaN;

        /// <summary>
        /// Read and written only through GetShearHeatFraction and SetShearHeatFraction, but still
        /// serialized and compared like every other field.
        /// </summary>
        private double _shearHeatFraction = 0d;

        private double _frictionHeatFraction = 0d;

        /// <summary>
        /// Wear totals start at zero and are set back to zero by ResetTemperatures, which runs on
        /// every tool change.
        /// </summary>
        private double _accumulatedCraterWear_um = 0d;
        private double _accumulatedFlankWearDepth_um = 0d;
        private double _accumulatedFlankWearWidth_um = 0d;
        /// <summary>
        /// Integrates input spindle power over step time in ApplyThermalStep. Tool changes do not
        /// clear it.
        /// </summary>
        private double _spindleEnergyConsumption_kJ = 0d;
        /// <summary>
        /// Integrates the metered power in AccumulateMeterEnergy. Steps with a non-finite power are
        /// skipped, so the total never becomes NaN.
        /// </summary>
        private double _spindleMeterEnergyConsumption_kJ = 0d;
        private double _spindleTemperature_K = double.NaN;
        /// <summary>
        /// The next three fields hold the outputs of ComputeSpindleLoadOutcome. They stay NaN when
        /// the spindle is not rotating, no model exists, or the solver fails. The next step reads
        /// them back as its starting values.
        /// </summary>
        private double _spindleSpeedRatioUnderLoad = double.NaN;
        private double _spindleToolAngleUnderLoad_rad = double.NaN;
        private double _spindleSpeedMeanRatioUnderLoad = double.NaN;
        /// <summary>
        /// Load coupling factor. It defaults to 1 and is never stored as zero, negative or
        /// non-finite, because ComputeSpindleLoadOutcome replaces such inputs with 1.
        /// </summary>
        private double _spindleForceSpeedRatio = 1d;
        private bool _isSpindleSlowdownFedBack = false;

        /// <summary>
        /// Number of coating layers in front of the flute temperature array entry used as the
        /// under-coating temperature. <c>-1</c> = unknown to the state; then
        /// <see cref="GetFluteTemperatureUnderCoating_K(Hi.Milling.Cutters.MillingCutter)"/>
        /// falls back to <c>MillingCutter.CoatingLayerList.Count</c>.
        /// </summary>
    private int _fluteCoatingLayerCount = -1;

        /// <summary>
        /// Set by ApplyThermalStep when the cutter has a flute material. While false, both
        /// thermal-stress getters return 0 instead of computing a value.
        /// </summary>
        private bool _isThermalStressEvaluated = false;

        private double _instantCraterWear_um = 0d;

/// <summary>
/// The writer always emits MaxFormatVersion. The reader accepts every version from MinFormatVersion
/// to MaxFormatVersion and leaves the fields added in later versions at their defaults.
/// </summary>
internal const byte MaxFormatVersion = 4;
/// <summary>
/// Bit mask within the serialized flags byte. Only this bit is tested when reading, so other bits
/// in that byte are ignored.
/// </summary>
private const byte SlowdownFedBackFlag = 1;
internal const byte MinFormatVersion = 2;

        /// <summary>
        /// Builds a state of <i>ambient</i> temperature with the given spindle temperature.
        /// </summary>
        public SeqPhysicsState(double ambientTemperature_K, double spindleTemperature_K)
        {
            // The chip temperature is not assigned here and stays NaN. The node arrays stay null
            // until InitializeFromAmbient or the thermal solver fills them.
            CutterBodyTemperature_K = ambientTemperature_K;
            CutterSurfaceTemperature_K = ambientTemperature_K;
            WorkpieceSurfaceTemperature_K = ambientTemperature_K;
            SpindleTemperature_K = spindleTemperature_K;
        }

        /// <summary>
        /// Copies the temperatures, heat fractions, wear, energy and spindle fields. The node
        /// arrays are copied into new lists, so changing the copy's arrays leaves the source's
        /// arrays unchanged.
        /// </summary>
        public SeqPhysicsState(SeqPhysicsState src)
        {
            CutterBodyTemperature_K = src.CutterBodyTemperature_K;
            CutterSurfaceTemperature_K = src.CutterSurfaceTemperature_K;
            WorkpieceSurfaceTemperature_K = src.WorkpieceSurfaceTemperature_K;
            ChipTemperature_K = src.ChipTemperature_K;
            CutterFluteTemperatureList = src.CutterFluteTemperatureList?.Select(r => r).ToList();
            CutterShankTemperatureList = src.CutterShankTemperatureList?.Select(r => r).ToList();
            _shearHeatFraction = src._shearHeatFraction;
            _frictionHeatFraction = src._frictionHeatFraction;
            AccumulatedCraterWear_um = src.AccumulatedCraterWear_um;
            AccumulatedFlankWearDepth_um = src.AccumulatedFlankWearDepth_um;
            AccumulatedFlankWearWidth_um = src.AccumulatedFlankWearWidth_um;
            SpindleEnergyConsumption_kJ = src.SpindleEnergyConsumption_kJ;
            SpindleMeterEnergyConsumption_kJ = src.SpindleMeterEnergyConsumption_kJ;
            SpindleTemperature_K = src.SpindleTemperature_K;
            SpindleSpeedRatioUnderLoad = src.SpindleSpeedRatioUnderLoad;
            SpindleToolAngleUnderLoad_rad = src.SpindleToolAngleUnderLoad_rad;
            SpindleSpeedMeanRatioUnderLoad = src.SpindleSpeedMeanRatioUnderLoad;
            SpindleForceSpeedRatio = src.SpindleForceSpeedRatio;
            IsSpindleSlowdownFedBack = src.IsSpindleSlowdownFedBack;
        }

        /// <summary>
        /// Reads fields in exactly the order WriteBin writes them. Changing the order in one place
        /// without the other corrupts every field that follows.
        /// </summary>
        public SeqPhysicsState(BinaryReader reader)
        {
            byte b = reader.ReadByte();
            // A version byte outside 2..4 throws InvalidDataException before anything else is
            // read. The message includes the byte found and the accepted range.
            if (b < MinFormatVersion || b > MaxFormatVersion)
            {
                throw new InvalidDataException($"{StringTable.CachedText111()}{StringTable.CachedText112()}{StringTable.CachedText113()}{b}{StringTable.CachedText114()}{MinFormatVersion}{StringTable.CachedText115()}{MaxFormatVersion}");
            }

            CutterBodyTemperature_K = reader.ReadDouble();
            CutterSurfaceTemperature_K = reader.ReadDouble();
            WorkpieceSurfaceTemperature_K = reader.ReadDouble();
            ChipTemperature_K = reader.ReadDouble();
            SpindleTemperature_K = reader.ReadDouble();
            SpindleEnergyConsumption_kJ = reader.ReadDouble();
            SpindleMeterEnergyConsumption_kJ = reader.ReadDouble();
            AccumulatedCraterWear_um = reader.ReadDouble();
            AccumulatedFlankWearDepth_um = reader.ReadDouble();
            AccumulatedFlankWearWidth_um = reader.ReadDouble();
            InstantCraterWear_um = reader.ReadDouble();
            _shearHeatFraction = reader.ReadDouble();
            _frictionHeatFraction = reader.ReadDouble();
            IsThermalStressEvaluated = reader.ReadBoolean();
            // Each array is read as an Int32 length followed by that many doubles. A negative
            // length restores null.
            CutterFluteTemperatureList = ReadNullableDoubleList(reader);
            CutterShankTemperatureList = ReadNullableDoubleList(reader);

            // Version 2 data stops here, so the three spindle load values keep their NaN defaults.
            if (b >= 3)
            {
                SpindleSpeedRatioUnderLoad = reader.ReadDouble();
                SpindleToolAngleUnderLoad_rad = reader.ReadDouble();
                SpindleSpeedMeanRatioUnderLoad = reader.ReadDouble();
            }

            // Version 3 data stops before this block, leaving the coupling ratio at 1, the
            // slowdown flag false and the coating layer count at -1 ("unknown").
            if (b >= 4)
            {
                SpindleForceSpeedRatio = reader.ReadDouble();
                IsSpindleSlowdownFedBack = (reader.ReadByte() & SlowdownFedBackFlag) != 0;
                FluteCoatingLayerCount = reader.ReadInt32();
            }
        }

        public void WriteBin(BinaryWriter writer)
        {
            // Always writes the newest format, so data saved by this method always carries version
            // 4 and every field.
            writer.Write(MaxFormatVersion);
            writer.Write(CutterBodyTemperature_K);
            writer.Write(CutterSurfaceTemperature_K);
            writer.Write(WorkpieceSurfaceTemperature_K);
            writer.Write(ChipTemperature_K);
            writer.Write(SpindleTemperature_K);
            writer.Write(SpindleEnergyConsumption_kJ);
            writer.Write(SpindleMeterEnergyConsumption_kJ);
            writer.Write(AccumulatedCraterWear_um);
            writer.Write(AccumulatedFlankWearDepth_um);
            writer.Write(AccumulatedFlankWearWidth_um);
            writer.Write(InstantCraterWear_um);
            writer.Write(_shearHeatFraction);
            writer.Write(_frictionHeatFraction);
            writer.Write(IsThermalStressEvaluated);
            WriteNullableDoubleList(writer, CutterFluteTemperatureList);
            WriteNullableDoubleList(writer, CutterShankTemperatureList);
            writer.Write(SpindleSpeedRatioUnderLoad);
            writer.Write(SpindleToolAngleUnderLoad_rad);
            writer.Write(SpindleSpeedMeanRatioUnderLoad);
            writer.Write(SpindleForceSpeedRatio);
            // Stored as a flags byte rather than a bool, so the reader can test a single bit.
            writer.Write((byte)(IsSpindleSlowdownFedBack ? SlowdownFedBackFlag : 0));
            writer.Write(FluteCoatingLayerCount);
        }

        /// <summary>
        /// Writes the length first, then the items. A null list becomes length -1 with no items,
        /// and an empty list becomes length 0, so the reader can tell null and empty apart.
        /// </summary>
        private static void WriteNullableDoubleList(BinaryWriter writer, List<double>? list)
        {
            // Length sentinel -1 = null.
            writer.Write(list?.Count ?? -1);
            if (list == null)
            {
                return;
            }

            foreach (double item in list)
            {
                writer.Write(item);
            }
        }

        /// <summary>
        /// Pre-sizes the list to the stored count. A count below zero returns null, matching the -1
        /// written for a null list.
        /// </summary>
        private static List<double>? ReadNullableDoubleList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0)
            {
                return null;
            }

            List<double> list = new(count);
            for (int k = 0; k < count; k++)
            {
                list.Add(reader.ReadDouble());
            }

            return list;
        }

        /// <summary>
        /// Bit-exact numeric equality, cutter temperature array lengths included.
        /// </summary>
        internal bool MatchesState(SeqPhysicsState? src)
        {
            // A null argument never matches, even when compared from a fully default state.
            if (src == null)
            {
                return false;
            }
            if (ReferenceEquals(this, src))
            {
                return true;
            }
            // Compares raw bit patterns instead of using ==. Two NaN values with the same bits
            // therefore match, but +0.0 and -0.0 do not, because their bits differ.
            return ToBits(CutterBodyTemperature_K) == ToBits(src.CutterBodyTemperature_K)
                && ToBits(CutterSurfaceTemperature_K) == ToBits(src.CutterSurfaceTemperature_K)
                && ToBits(WorkpieceSurfaceTemperature_K) == ToBits(src.WorkpieceSurfaceTemperature_K)
                && ToBits(ChipTemperature_K) == ToBits(src.ChipTemperature_K)
                && ToBits(_shearHeatFraction) == ToBits(src._shearHeatFraction)
                && ToBits(_frictionHeatFraction) == ToBits(src._frictionHeatFraction)
                && ToBits(AccumulatedCraterWear_um) == ToBits(src.AccumulatedCraterWear_um)
                && ToBits(AccumulatedFlankWearDepth_um) == ToBits(src.AccumulatedFlankWearDepth_um)
                && ToBits(AccumulatedFlankWearWidth_um) == ToBits(src.AccumulatedFlankWearWidth_um)
                && ToBits(SpindleEnergyConsumption_kJ) == ToBits(src.SpindleEnergyConsumption_kJ)
                && ToBits(SpindleMeterEnergyConsumption_kJ) == ToBits(src.SpindleMeterEnergyConsumption_kJ)
                && ToBits(SpindleTemperature_K) == ToBits(src.SpindleTemperature_K)
                && ToBits(SpindleSpeedRatioUnderLoad) == ToBits(src.SpindleSpeedRatioUnderLoad)
                && ToBits(SpindleToolAngleUnderLoad_rad) == ToBits(src.SpindleToolAngleUnderLoad_rad)
                && ToBits(SpindleSpeedMeanRatioUnderLoad) == ToBits(src.SpindleSpeedMeanRatioUnderLoad)
                && ToBits(SpindleForceSpeedRatio) == ToBits(src.SpindleForceSpeedRatio)
                && IsSpindleSlowdownFedBack == src.IsSpindleSlowdownFedBack
                && FluteCoatingLayerCount == src.FluteCoatingLayerCount
                && IsThermalStressEvaluated == src.IsThermalStressEvaluated
                && ToBits(InstantCraterWear_um) == ToBits(src.InstantCraterWear_um)
                && ListsMatch(CutterFluteTemperatureList, src.CutterFluteTemperatureList)
                && ListsMatch(CutterShankTemperatureList, src.CutterShankTemperatureList);
        }

        private static long ToBits(double src)
        {
            return BitConverter.DoubleToInt64Bits(src);
        }

        /// <summary>
        /// Two null lists match, but a null list and an empty list do not. Lists of different
        /// length never match, and items are compared by their bits.
        /// </summary>
        private static bool ListsMatch(List<double>? dst, List<double>? src)
        {
            if (dst == null || src == null)
            {
                return dst == null && src == null;
            }
            if (dst.Count != src.Count)
            {
                return false;
            }
            for (int i = 0; i < dst.Count; i++)
            {
                if (ToBits(dst[i]) != ToBits(src[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts a fresh tool from ambient: the surface and body temperatures are reset, the chip
        /// temperature becomes NaN, the node arrays are dropped and wear is zeroed. Spindle
        /// temperature, energy totals and spindle load values are left unchanged.
        /// </summary>
        internal void ResetTemperatures(double ambientTemperature_K)
        {
            CutterBodyTemperature_K = ambientTemperature_K;
            CutterSurfaceTemperature_K = ambientTemperature_K;
            WorkpieceSurfaceTemperature_K = ambientTemperature_K;
            CutterFluteTemperatureList = null;
            CutterShankTemperatureList = null;
            ChipTemperature_K = double.NaN;
            AccumulatedCraterWear_um = 0d;
            AccumulatedFlankWearDepth_um = 0d;
            AccumulatedFlankWearWidth_um = 0d;
        }

        /// <summary>
        /// Returns this same instance when the tool ids are equal, including when both steps are
        /// null. Otherwise it resets a copy, so the caller's state object is not modified.
        /// </summary>
        internal SeqPhysicsState ResetOnToolChange(MachineMotionStep? preMachineMotionStep, MachineMotionStep? curMachineMotionStep, double ambientTemperature_K)
        {
            if (preMachineMotionStep?.ToolId == curMachineMotionStep?.ToolId)
            {
                return this;
            }
            SeqPhysicsState result = new(this);

            result.ResetTemperatures(ambientTemperature_K);

            return result;
        }

        /// <summary>
        /// Builds node arrays filled with the ambient temperature. For example, with a flute count
        /// of 3 and a shank count of 2, the flute array becomes [T,T,T] and the shank array [T,T].
        /// </summary>
        internal void InitializeFromAmbient(double ambientTemperature_K, int fluteTemperatureListCount, int shankTemperatureListCount)
        {
            ResetTemperatures(ambientTemperature_K);

            CutterFluteTemperatureList = Enumerable.Range(0, fluteTemperatureListCount).Select(_ => ambientTemperature_K).ToList();
            CutterShankTemperatureList = Enumerable.Range(0, shankTemperatureListCount).Select(_ => ambientTemperature_K).ToList();
        }

        /// <summary>
        /// A null snapshot leaves the state unchanged. Otherwise the snapshot's series are assigned
        /// by reference, not copied.
        /// </summary>
        internal void ApplySnapshot(MillingTemperatureUtil.MillingSnapshot? millingSnapshot)
        {
            if (millingSnapshot == null)
            {
                return;
            }
            CutterBodyTemperature_K = millingSnapshot.StartValue;
            CutterSurfaceTemperature_K = millingSnapshot.EndValue;
            WorkpieceSurfaceTemperature_K = millingSnapshot.StepValue;
            ChipTemperature_K = millingSnapshot.LimitValue;
            CutterFluteTemperatureList = millingSnapshot.FirstSeries;
            CutterShankTemperatureList = millingSnapshot.SecondSeries;
        }

        public List<double>? CutterFluteTemperatureList
        {
            get => _cutterFluteTemperatureList;
            set => _cutterFluteTemperatureList = value;
        }

        public List<double>? CutterShankTemperatureList
        {
            get => _cutterShankTemperatureList;
            set => _cutterShankTemperatureList = value;
        }

        public double CutterBodyTemperature_K
        {
            get => _cutterBodyTemperature_K;
            set => _cutterBodyTemperature_K = value;
        }

        /// <summary>
        /// The _C properties are Celsius views of the Kelvin fields, marked NotMapped. Setting one
        /// converts the value and writes the Kelvin field, so there is only one stored value.
        /// </summary>
        [NotMapped]
        public double CutterBodyTemperature_C
        {
            get => TemperatureUtil.KtoC(CutterBodyTemperature_K);
            set => CutterBodyTemperature_K = TemperatureUtil.CtoK(value);
        }

        public double CutterSurfaceTemperature_K
        {
            get => _cutterSurfaceTemperature_K;
            set => _cutterSurfaceTemperature_K = value;
        }

        [NotMapped]
        public double CutterSurfaceTemperature_C
        {
            get => TemperatureUtil.KtoC(CutterSurfaceTemperature_K);
            set => CutterSurfaceTemperature_K = TemperatureUtil.CtoK(value);
        }

        public double WorkpieceSurfaceTemperature_K
        {
            get => _workpieceSurfaceTemperature_K;
            set => _workpieceSurfaceTemperature_K = value;
        }

        [NotMapped]
        public double WorkpieceSurfaceTemperature_C
        {
            get => TemperatureUtil.KtoC(WorkpieceSurfaceTemperature_K);
            set => WorkpieceSurfaceTemperature_K = TemperatureUtil.CtoK(value);
        }

        public double ChipTemperature_K
        {
            get => _chipTemperature_K;
            set => _chipTemperature_K = value;
        }

        [NotMapped]
        public double ChipTemperature_C
        {
            get => TemperatureUtil.KtoC(ChipTemperature_K);
            set => ChipTemperature_K = TemperatureUtil.CtoK(value);
        }

        /// <summary>
        /// The heat fractions are exposed through internal methods only, not as properties.
        /// </summary>
        internal double GetShearHeatFraction()
        {
            return _shearHeatFraction;
        }

        internal void SetShearHeatFraction(double shearHeatFraction)
        {
            _shearHeatFraction = shearHeatFraction;
        }

        internal double GetFrictionHeatFraction()
        {
            return _frictionHeatFraction;
        }

        internal void SetFrictionHeatFraction(double frictionHeatFraction)
        {
            _frictionHeatFraction = frictionHeatFraction;
        }

        public double AccumulatedCraterWear_um
        {
            get => _accumulatedCraterWear_um;
            set => _accumulatedCraterWear_um = value;
        }

        public double AccumulatedFlankWearDepth_um
        {
            get => _accumulatedFlankWearDepth_um;
            set => _accumulatedFlankWearDepth_um = value;
        }

        public double AccumulatedFlankWearWidth_um
        {
            get => _accumulatedFlankWearWidth_um;
            set => _accumulatedFlankWearWidth_um = value;
        }

        public double SpindleEnergyConsumption_kJ
        {
            get => _spindleEnergyConsumption_kJ;
            internal set => _spindleEnergyConsumption_kJ = value;
        }

        public double SpindleMeterEnergyConsumption_kJ
        {
            get => _spindleMeterEnergyConsumption_kJ;
            internal set => _spindleMeterEnergyConsumption_kJ = value;
        }

        /// <summary>
        /// The setter is private: outside code can change the spindle temperature only through the
        /// constructors or BuildSpindleTemperatureAndRatio.
        /// </summary>
        public double SpindleTemperature_K
        {
            get => _spindleTemperature_K;
            private set => _spindleTemperature_K = value;
        }

        public double SpindleTemperature_C
        {
            get => TemperatureUtil.KtoC(SpindleTemperature_K);
            private set => SpindleTemperature_K = TemperatureUtil.CtoK(value);
        }

        public double SpindleSpeedRatioUnderLoad
        {
            get => _spindleSpeedRatioUnderLoad;
            internal set => _spindleSpeedRatioUnderLoad = value;
        }

        public double SpindleToolAngleUnderLoad_rad
        {
            get => _spindleToolAngleUnderLoad_rad;
            internal set => _spindleToolAngleUnderLoad_rad = value;
        }

        public double SpindleSpeedMeanRatioUnderLoad
        {
            get => _spindleSpeedMeanRatioUnderLoad;
            internal set => _spindleSpeedMeanRatioUnderLoad = value;
        }

        public double SpindleForceSpeedRatio
        {
            get => _spindleForceSpeedRatio;
            internal set => _spindleForceSpeedRatio = value;
        }

        public bool IsSpindleSlowdownFedBack
        {
            get => _isSpindleSlowdownFedBack;
            internal set => _isSpindleSlowdownFedBack = value;
        }

        /// <summary>
        /// Set to the cutter's coating layer count by ApplyThermalStep or restored from version 4
        /// data. A value of -1 means not yet known.
        /// </summary>
        public int FluteCoatingLayerCount
        {
            get => _fluteCoatingLayerCount;
            private set => _fluteCoatingLayerCount = value;
        }

        /// <summary>
        /// Ratio of the spindle temperature rise over ambient to the range between ambient and
        /// the spindle's working temperature upper boundary.
        /// NaN when the spindle capability or its infinite-duty curves are not given.
        /// </summary>
        public double GetSpindleWorkingTemperatureRatio(double ambientTemperature_K, Hi.Milling.SpindleCapability spindleCapability)
        {
            // Uses this state's own spindle temperature. The static overload does the calculation.
            return GetSpindleWorkingTemperatureRatio(SpindleTemperature_K, ambientTemperature_K, spindleCapability);
        }

        /// <summary>
        /// Static form of <see cref="GetSpindleWorkingTemperatureRatio(double, Hi.Milling.SpindleCapability)"/>
        /// with an explicit spindle temperature.
        /// </summary>
        public static double GetSpindleWorkingTemperatureRatio(double spindleTemperature_K, double ambientTemperature_K, Hi.Milling.SpindleCapability spindleCapability)
        {
            // NaN unless a capability is given with both infinite-duty curves. The curves are only
            // checked for presence; their values are not used in the ratio.
            if (spindleCapability == null || spindleCapability.InfInsistentSpindleSpeedToTorque_cycleDs_Nm == null || spindleCapability.InfInsistentSpindleSpeedToPower_cycleDs_kW == null)
            {
                return double.NaN;
            }

            // Example: spindle 313.15 K, ambient 293.15 K and upper boundary 333.15 K give 20 / 40
            // = 0.5. Values above 1 mean the spindle is past its boundary. If the boundary equals
            // the ambient temperature, the division is by zero.
            return (spindleTemperature_K - ambientTemperature_K) / (spindleCapability.WorkingTemperatureUpperBoundary_K - ambientTemperature_K);
        }

        public bool IsThermalStressEvaluated
        {
            get => _isThermalStressEvaluated;
            private set => _isThermalStressEvaluated = value;
        }

        /// <summary>
        /// Gathers this state's under-coating temperature and evaluation flag, then calls the
        /// static overload.
        /// </summary>
        public double GetThermalStress_MPa(Hi.Milling.Cutters.MillingCutter millingCutter, double ambientTemperature_K)
        {
            return GetThermalStress_MPa(millingCutter, ambientTemperature_K, GetFluteTemperatureUnderCoating_K(millingCutter), IsThermalStressEvaluated);
        }

        /// <summary>
        /// The flute temperature under the coating: the <see cref="CutterFluteTemperatureList"/> entry
        /// at index <see cref="FluteCoatingLayerCount"/>, or at the cutter's coating layer count
        /// when <see cref="FluteCoatingLayerCount"/> is unknown.
        /// NaN if no such entry exists.
        /// </summary>
        public double GetFluteTemperatureUnderCoating_K(Hi.Milling.Cutters.MillingCutter millingCutter)
        {
            // Prefers the count stored in the state. A cutter with two coating layers and an
            // unknown stored count gives index 2, the third node, just below the coatings. With no
            // count and no cutter list, the index is -1.
            int index = FluteCoatingLayerCount >= 0 ? FluteCoatingLayerCount : millingCutter?.CoatingLayerList?.Count ?? -1;
            return GetFluteTemperatureAt(index);
        }

        internal double GetFluteTemperatureAt(int thermalLayerIndex)
        {
            // A negative index, a null array or an index past the end all return NaN instead of
            // throwing.
            if (thermalLayerIndex < 0 || CutterFluteTemperatureList == null || CutterFluteTemperatureList.Count <= thermalLayerIndex)
            {
                return double.NaN;
            }

            return CutterFluteTemperatureList[thermalLayerIndex];
        }

        public static double GetThermalStress_MPa(Hi.Milling.Cutters.MillingCutter millingCutter, double ambientTemperature_K, double fluteTemperatureUnderCoating_K, bool isThermalStressEvaluated)
        {
            // When stress was not evaluated this returns 0, not NaN, so such steps read as
            // stress-free.
            if (!isThermalStressEvaluated)
            {
                return 0d;
            }

            CutterMaterial? cutterMaterial = millingCutter?.FluteMaterial;
            if (cutterMaterial == null || double.IsNaN(fluteTemperatureUnderCoating_K))
            {
                // NaN when the flute material or the under-coating temperature is missing.
                return double.NaN;
            }

            // Steady, Linear-elastic, plane-stress estimation
            return (fluteTemperatureUnderCoating_K - ambientTemperature_K) * cutterMaterial.ThermalExpansionCoefficient_dMK * cutterMaterial.ElasticModulus_GPa / (1000d * (1d - cutterMaterial.PoissonRatio));
        }

        /// <summary>
        /// Ratio of thermal stress against the tool stress limit. 0..1 means safe, >1 means unsafe.
        /// </summary>
        public double GetThermalStressRatio(Hi.Milling.Cutters.MillingCutter millingCutter, double ambientTemperature_K)
        {
            // Uses this state's stored flute temperature and evaluation flag.
            return GetThermalStressRatio(millingCutter, ambientTemperature_K, GetFluteTemperatureUnderCoating_K(millingCutter), IsThermalStressEvaluated);
        }

        public static double GetThermalStressRatio(Hi.Milling.Cutters.MillingCutter millingCutter, double ambientTemperature_K, double fluteTemperatureUnderCoating_K, bool isThermalStressEvaluated)
        {
            // Returns 0 when not evaluated and NaN when the flute material is missing. A NaN
            // temperature passes through as NaN.
            if (!isThermalStressEvaluated)
            {
                return 0d;
            }

            CutterMaterial? cutterMaterial = millingCutter?.FluteMaterial;
            if (cutterMaterial == null)
            {
                return double.NaN;
            }

            // For example, a stress of 1875 against a limit of 2500 gives 0.75.
            return GetThermalStress_MPa(millingCutter, ambientTemperature_K, fluteTemperatureUnderCoating_K, isThermalStressEvaluated) / cutterMaterial.StressLimit_MPa;
        }

        public double InstantCraterWear_um
        {
            get => _instantCraterWear_um;
            set => _instantCraterWear_um = value;
        }

        /// <summary>
        /// Writes the four temperatures in Celsius as culture-invariant text. It uses the same keys
        /// as AddToQuantityDictionary and SetByCsvDictionary, so a written dictionary can be read
        /// back.
        /// </summary>
        public void AddToCsvDictionary(Dictionary<string, string> dst)
        {
            dst[StringTable.CachedText116()] = MathUtil.ToStringWithoutCultureNum(CutterBodyTemperature_C, StringTable.CachedText117());
            dst[StringTable.CachedText118()] = MathUtil.ToStringWithoutCultureNum(CutterSurfaceTemperature_C, StringTable.CachedText117());
            dst[StringTable.CachedText119()] = MathUtil.ToStringWithoutCultureNum(WorkpieceSurfaceTemperature_C, StringTable.CachedText117());
            dst[StringTable.CachedText120()] = MathUtil.ToStringWithoutCultureNum(ChipTemperature_C, StringTable.CachedText117());
        }

        public void AddToQuantityDictionary(Dictionary<string, double> dst)
        {
            dst[StringTable.CachedText116()] = CutterBodyTemperature_C;
            dst[StringTable.CachedText118()] = CutterSurfaceTemperature_C;
            dst[StringTable.CachedText119()] = WorkpieceSurfaceTemperature_C;
            dst[StringTable.CachedText120()] = ChipTemperature_C;
        }

        /// <summary>
        /// Only keys that are present are applied, and the others keep their current values. When
        /// removeFromSource is true, consumed entries are taken out of the dictionary so the caller
        /// can see which entries were not used.
        /// </summary>
        public void SetByCsvDictionary(Dictionary<string, string> src, bool removeFromSource = false)
        {
            if (DictionaryUtil.Retrieve(src, StringTable.CachedText116(), out string? CuTCrI_C_Str, removeFromSource))
            {
                // XmlConvert parses independently of the current culture, matching how the values
                // were written. Text that is not a number throws FormatException.
                CutterBodyTemperature_C = XmlConvert.ToDouble(CuTCrI_C_Str!);
            }

            if (DictionaryUtil.Retrieve(src, StringTable.CachedText118(), out string? CuTCrS_C_Str, removeFromSource))
            {
                CutterSurfaceTemperature_C = XmlConvert.ToDouble(CuTCrS_C_Str!);
            }

            if (DictionaryUtil.Retrieve(src, StringTable.CachedText119(), out string? WoSuT_C_Str, removeFromSource))
            {
                WorkpieceSurfaceTemperature_C = XmlConvert.ToDouble(WoSuT_C_Str!);
            }

            if (DictionaryUtil.Retrieve(src, StringTable.CachedText120(), out string? ChT_C_Str, removeFromSource))
            {
                ChipTemperature_C = XmlConvert.ToDouble(ChT_C_Str!);
            }
        }

        /// <summary>
        /// Returns the same Celsius values AddToQuantityDictionary stores. An unrecognised key
        /// returns NaN instead of throwing.
        /// </summary>
        public double GetQuantityByKey(string key)
        {
            if (key == StringTable.CachedText116())
            {
                return CutterBodyTemperature_C;
            }
            if (key == StringTable.CachedText118())
            {
                return CutterSurfaceTemperature_C;
            }
            if (key == StringTable.CachedText119())
            {
                return WorkpieceSurfaceTemperature_C;
            }
            if (key == StringTable.CachedText120())
            {
                return ChipTemperature_C;
            }
            return double.NaN;
        }

        /// <summary>
        /// Returns the flute temperature at a depth below the surface, in Kelvin. The array must be
        /// non-empty. Zero or negative depth returns the surface node. Depths beyond all layers
        /// return the body temperature.
        /// </summary>
        public double GetCutterDermisTemperature_K(double depth_mm, IList<ThermalLayer1D> thermalLayerList)
        {
            if (CutterFluteTemperatureList == null || !CutterFluteTemperatureList.Any())
            {
                return double.NaN;
            }

            if (depth_mm <= 0d)
            {
                return CutterFluteTemperatureList[0];
            }

            // Walks cumulative layer boundaries. With layers of 0.01 and 0.02 mm and a depth of
            // 0.015 mm, layer 0 ends at 0.01, which is not beyond the depth. Layer 1 spans 0.01 to
            // 0.03, so the result lies between nodes 1 and 2, a quarter of the way through the
            // layer.
            double right_mm = 0d;
            for (int i = 0; i < thermalLayerList.Count; i++)
            {
                double left_mm = right_mm;
                right_mm += thermalLayerList[i].Length_mm;
                if (right_mm > depth_mm)
                {
                    double fraction = MathUtil.GetInterpolationRatio(left_mm, right_mm, depth_mm);
                    // Reads node i+1, so the array needs at least one more entry than the number
                    // of layers crossed. InitializeFromAmbient sizes it that way.
                    return MathUtil.Interpolate(CutterFluteTemperatureList[i], CutterFluteTemperatureList[i + 1], fraction);
                }
            }

            // depth_mm is greater than total depthList of thermalLayerList.
            return CutterBodyTemperature_K;
        }

        /// <summary>
        /// Returns the average flute temperature from the surface down to the given depth. It
        /// integrates with the trapezoid rule over whole layers, then the partial layer, then any
        /// depth beyond the layers at the body temperature, and divides by the depth.
        /// </summary>
        public double GetCutterDermisAvgTemperature_K(double depth, IList<ThermalLayer1D> thermalLayerList)
        {
            if (CutterFluteTemperatureList == null || !CutterFluteTemperatureList.Any())
            {
                return double.NaN;
            }

            if (depth <= 0d)
            {
                // At zero or negative depth there is nothing to average over, and dividing by the
                // depth would fail, so the surface node is returned.
                return CutterFluteTemperatureList[0];
            }

            double right_mm = 0d;
            double sum_mm_K = 0d;
            for (int i = 0; i < thermalLayerList.Count; i++)
            {
                double left_mm = right_mm;
                right_mm += thermalLayerList[i].Length_mm;
                if (right_mm > depth)
                {
                    double fraction = MathUtil.GetInterpolationRatio(left_mm, right_mm, depth);
                    double theTemperature_K = MathUtil.Interpolate(CutterFluteTemperatureList[i], CutterFluteTemperatureList[i + 1], fraction);
                    // The last, partial layer is a trapezoid from node i to the interpolated
                    // temperature, with width (depth − left_mm).
                    sum_mm_K += (CutterFluteTemperatureList[i] + theTemperature_K) / 2 * (depth - left_mm);
                    return sum_mm_K / depth;
                }
                else
                {
                    sum_mm_K += thermalLayerList[i].Length_mm * (CutterFluteTemperatureList[i] + CutterFluteTemperatureList[i + 1]) / 2;
                }
            }

            // Example: one 0.01 mm layer with nodes 400 and 380, body 350 K, depth 0.02 mm. The
            // layer adds 0.01·390 = 3.9 and the remainder adds 0.01·350 = 3.5, so the average is
            // 7.4 / 0.02 = 370 K.
            sum_mm_K += (depth - right_mm) * CutterBodyTemperature_K;

            return sum_mm_K / depth;
        }

        /// <summary>
        /// Advances the spindle temperature over one step as a first-order exponential approach
        /// toward equilibrium. Without a usable heat model, the previous step's temperature is
        /// carried forward unchanged.
        /// </summary>
        public void BuildSpindleTemperatureAndRatio(MachineMotionStep? machiningStep, Hi.MillingForces.MillingForceBrief? rakeFacePhysicsBrief, double ambientTemperature_K, Hi.Milling.SpindleCapability? spindleCapability, SpindleSpeedCache? spindleSpeedCache, double preSpindleTemperature_K)
        {
            if (!CanModelSpindleHeat(spindleCapability, spindleSpeedCache))
            {
                SpindleTemperature_K = preSpindleTemperature_K;
                return;
            }

            // Heat is the share of input spindle power that is not converted, (1 − efficiency).
            // With no force brief, the heat from cutting is zero.
            double heatPower_W = ((rakeFacePhysicsBrief?.GetInputSpindlePower_W(spindleCapability)) ?? 0d) * (1d - spindleCapability!.EnergyEfficiency);
            if (IsSpindleRotating(machiningStep!))
            {
                // While the spindle turns, the heat is at least the dry-run power, so idle
                // rotation still warms the spindle.
                heatPower_W = Math.Max(spindleSpeedCache!.DryRunPower_W, heatPower_W);
            }
            double equilibriumTemperature_K = ambientTemperature_K + heatPower_W / spindleSpeedCache!.ConvectionPara_WdK;
            // Example: ambient 293 K, 100 W of heat and a convection parameter of 10 W/K give an
            // equilibrium of 303 K. Starting at 293 K with a heat capacity of 1000 J/K over 100 s,
            // the factor is e^-1 ≈ 0.368, giving 303 − 10·0.368 ≈ 299.3 K.
            SpindleTemperature_K = equilibriumTemperature_K + (preSpindleTemperature_K - equilibriumTemperature_K) * Math.Exp(-spindleSpeedCache.ConvectionPara_WdK / spindleSpeedCache.HeatCapacity_JdK * machiningStep!.StepDuration.TotalSeconds);
        }

        internal static bool CanModelSpindleHeat(Hi.Milling.SpindleCapability? src, SpindleSpeedCache? spindleSpeedCache)
        {
            // Efficiency must be above zero as well as the cache having a heat model. Otherwise no
            // heat modelling takes place and the temperature is only carried forward.
            return src != null && spindleSpeedCache != null && spindleSpeedCache.HasHeatModel && src.EnergyEfficiency > 0d;
        }

        internal static bool IsSpindleRotating(MachineMotionStep src)
        {
            // Rotation needs both a non-zero speed and a rotating direction. A speed set with a
            // non-rotating direction counts as stopped.
            return src.SpindleSpeed_radds != 0 && NumericUtil.IsRotating(src.SpindleDirection);
        }

        internal static double ComputeMeterPower_W(MachineMotionStep? machiningStep, Hi.MillingForces.MillingForceBrief? rakeFacePhysicsBrief, bool isThermalStressEvaluated, Hi.Milling.SpindleCapability? spindleCapability)
        {
            if (machiningStep == null || spindleCapability == null)
            {
                return double.NaN;
            }

            bool isSpindleRotating = IsSpindleRotating(machiningStep);
            // With a force brief, its axial power is used. Without one, the power is 0 when stress
            // was not evaluated or the spindle is stopped. Otherwise it is NaN, which means
            // unknown.
            double absAxialPower_W = rakeFacePhysicsBrief != null
                ? rakeFacePhysicsBrief.GetAbsAxialPower_W()
                : (!isThermalStressEvaluated || !isSpindleRotating) ? 0d : double.NaN;
            if (double.IsNaN(absAxialPower_W))
            {
                return double.NaN;
            }

            // A stopped spindle is metered at speed 0, whatever speed the step records.
            return spindleCapability.GetMeterPower_W(absAxialPower_W, isSpindleRotating ? machiningStep.SpindleSpeed_rpm : 0d);
        }

        internal void AccumulateMeterEnergy(MachineMotionStep? machiningStep, Hi.MillingForces.MillingForceBrief? rakeFacePhysicsBrief, bool isThermalStressEvaluated, Hi.Milling.SpindleCapability? spindleCapability)
        {
            // Metered power in watts times seconds, divided by 1000, gives kJ. For example, 2000 W
            // over 0.1 s adds 0.2 kJ.
            double thisTenthSecondEnergy_kJ = ComputeMeterPower_W(machiningStep, rakeFacePhysicsBrief, isThermalStressEvaluated, spindleCapability) * machiningStep!.StepDuration.TotalSeconds / 1000d;
            if (double.IsFinite(thisTenthSecondEnergy_kJ))
            {
                SpindleMeterEnergyConsumption_kJ += thisTenthSecondEnergy_kJ;
            }
        }

        internal SegmentRole ComputeSpindleLoadOutcome(MachineMotionStep? preMachiningStep, bool isThermalStressEvaluated, MachineMotionStep machiningStep, Hi.MillingForces.MillingForceBrief? rakeFacePhysicsBrief, bool isIdleOwner, Hi.Milling.SpindleCapability? spindleCapability, SpindleSpeedCache? spindleSpeedCache, SpindleRunUpSolver.ForceProfile forceProfile, out Exception? exception, double spindleForceSpeedRatio = 1d, bool isSpindleSlowdownFedBack = false)
        {
            exception = null;
            // Zero, negative, NaN or infinite ratios fall back to 1 before being stored and passed
            // to the solver.
            double loadCoupling_ratio = spindleForceSpeedRatio > 0d && double.IsFinite(spindleForceSpeedRatio) ? spindleForceSpeedRatio : 1d;
            SpindleForceSpeedRatio = loadCoupling_ratio;
            IsSpindleSlowdownFedBack = isSpindleSlowdownFedBack;
            // The previous step's results are captured before the fields are cleared. The solver
            // starts from them, while every early return below leaves this step's results as NaN.
            double prevRatio = SpindleSpeedRatioUnderLoad;
            double prevAngle_rad = SpindleToolAngleUnderLoad_rad;
            double prevMeanRatio = SpindleSpeedMeanRatioUnderLoad;
            SpindleSpeedRatioUnderLoad = double.NaN;
            SpindleToolAngleUnderLoad_rad = double.NaN;
            SpindleSpeedMeanRatioUnderLoad = double.NaN;
            try
            {
                if (!IsSpindleRotating(machiningStep) || spindleSpeedCache == null)
                {
                    // A stopped spindle or a missing cache counts as a normal Primary outcome with
                    // NaN results, not as a failure.
                    return SegmentRole.Primary;
                }

                // Tertiary marks a model that could not be built. The reason is passed out through
                // the exception parameter.
                if (!spindleSpeedCache.TryGetModel(out SpindleRunUpSolver.SpindleCurves kernel, out exception))
                {
                    return SegmentRole.Tertiary;
                }

                // Secondary marks a model whose rotor inertia is not finite, so no run-up can be
                // solved.
                if (!double.IsFinite(kernel.RotorInertia))
                {
                    return SegmentRole.Secondary;
                }

                double unloadedSpindleSpeed_radds = Math.Abs(machiningStep.SpindleSpeed_radds);
                double spindleTorqueDownRate = spindleCapability?.EnergyEfficiency ?? double.NaN;
                // The previous speed counts as the same only when it is within 0.01 cycles per
                // second, in the same direction, with the same tool. Any change makes the solver
                // treat the step as a new run-up.
                bool isPreTheSameSpindleSpeed = preMachiningStep != null && Math.Abs(machiningStep.SpindleSpeed_cycleds - preMachiningStep.SpindleSpeed_cycleds) < 0.01 && machiningStep.SpindleDirection == preMachiningStep.SpindleDirection && machiningStep.ToolId == preMachiningStep.ToolId;
                double? axialOperationTorque = SpindleRunUpSolver.GetStepAxialPower(machiningStep, rakeFacePhysicsBrief, isIdleOwner);
                // The idle time since the previous step ends. It is zero for the first step.
                TimeSpan stepGap = preMachiningStep == null ? TimeSpan.Zero : machiningStep.BeginTimecode - preMachiningStep.EndTimecode;
                SpindleRunUpSolver.SpindleState intension = SpindleRunUpSolver.ComputeSpindleState(kernel, unloadedSpindleSpeed_radds, prevRatio, prevAngle_rad, prevMeanRatio, isPreTheSameSpindleSpeed, axialOperationTorque, isThermalStressEvaluated, stepGap, SpindleRunUpSolver.ContourScaling.Unscaled, spindleTorqueDownRate);
                SpindleRunUpSolver.SpindleStepResult load = SpindleRunUpSolver.SolveStep(kernel, in intension, unloadedSpindleSpeed_radds, machiningStep.StepDuration.TotalSeconds, axialOperationTorque, rakeFacePhysicsBrief?.MaxAxialTorqueOnToolRunningCoordinateZero_Nm ?? double.NaN, forceProfile, loadCoupling_ratio, SpindleRunUpSolver.ContourScaling.Unscaled, spindleTorqueDownRate);
                SpindleSpeedRatioUnderLoad = load.Time;
                SpindleToolAngleUnderLoad_rad = load.Torque;
                SpindleSpeedMeanRatioUnderLoad = load.Speed;
                return SegmentRole.Primary;
            }
            catch (Exception e)
            {
                SpindleSpeedRatioUnderLoad = double.NaN;
                SpindleToolAngleUnderLoad_rad = double.NaN;
                SpindleSpeedMeanRatioUnderLoad = double.NaN;
                exception = e;
                return SegmentRole.Tertiary;
            }
        }

        /// <summary>
        /// Reduces the removal and engagement objects to two scalars, the contact area ratio and
        /// the average touched period ratio, each 0 when absent, then runs ApplyThermalStep.
        /// </summary>
        public ThermalStepOutcome BuildCuttingTemperatureAndWear(
            SeqPhysicsState? preSeqPhysicsState,
            MachineMotionStep? preMachineMotionStep,
            MachineMotionStep? curMachineMotionStep,
            double ambientTemperature_K,
            Hi.Milling.SpindleCapability? spindleCapability,
            IMachiningTool? machiningTool, Workpiece? workpiece,
            int stepIndex, Substraction? substraction,
            Hi.Milling.Engagements.LayerMillingEngagement? layerMillingEngagement,
            Hi.MillingForces.MillingForceBrief? millingForceBrief,
            CoolantHeatCondition? coolantHeatCondition,
            CoolantMode coolantMode,
            bool enableWearEffect,
            bool engagementAngleSweepingArc,
            Hi.Milling.MillingTools.MillingToolPhysicsPack? physicsPack = null,
            Action<string>? onWarning = null)
        {
            return ApplyThermalStep(preSeqPhysicsState, preMachineMotionStep, curMachineMotionStep, ambientTemperature_K, spindleCapability, machiningTool, workpiece, substraction?.ContactContoursArea ?? 0d, layerMillingEngagement?.AvgTouchedPeriodRatio ?? 0d, millingForceBrief, coolantHeatCondition, coolantMode, enableWearEffect, engagementAngleSweepingArc, physicsPack, onWarning);
        }

        internal ThermalStepOutcome ApplyThermalStep(SeqPhysicsState? preSeqPhysicsState, MachineMotionStep? preMachineMotionStep, MachineMotionStep? curMachineMotionStep, double ambientTemperature_K, Hi.Milling.SpindleCapability? spindleCapability, IMachiningTool? machiningTool, Workpiece? workpiece, double contactAreaRatio, double avgTouchedPeriodRatio, Hi.MillingForces.MillingForceBrief? millingForceBrief, CoolantHeatCondition? coolantHeatCondition, CoolantMode coolantMode, bool enableWearEffect, bool engagementAngleSweepingArc, Hi.Milling.MillingTools.MillingToolPhysicsPack? physicsPack, Action<string>? onWarning)
        {
            // A cutter that is not a MillingCutter, or whose profile refuses geometry, returns
            // before any field of this state changes.
            Hi.Milling.Cutters.MillingCutter? cutter = machiningTool!.Cutter as Hi.Milling.Cutters.MillingCutter;
            if (cutter == null || cutter.ShaperProfileRefusesGeometry)
            {
                return ThermalStepOutcome.NoThermalChain;
            }

            if (preMachineMotionStep?.ToolId != curMachineMotionStep?.ToolId)
            {
                // On a tool change, the arrays are rebuilt at ambient with one flute node per
                // layer boundary. A null layer list gives (−1 + 1) = 0 flute nodes.
                InitializeFromAmbient(ambientTemperature_K, (cutter.GetFluteThermalLayerList()?.Count ?? -1) + 1, cutter.GetShankSectionZrList()?.Count ?? 0);
            }

            // Missing cutter thermal data, or a workpiece material flagged as lacking thermal
            // constants, stops the solver from running. A null workpiece material does not count
            // as missing here.
            bool no_thermal_material = cutter.AnyThermalMaterialNotGiven || (workpiece?.WorkpieceMaterial is { HasThermalConstants: false });
            // A supplied pack is reused only when it was built for this tool and these cutting
            // parameters. Otherwise the minimum chip thickness comes from the cutter and the pack
            // from the factory.
            double minimum_uncut_chip_thickness_mm = physicsPack != null && physicsPack.Tool == machiningTool && physicsPack.Para == workpiece!.CuttingPara
                ? physicsPack.MinimumUncutChipThickness_mm
                : cutter.GetMinimumUncutChipThickness_mm(workpiece!.CuttingPara);
            var physicsPack_ = physicsPack is not null && physicsPack.Tool == machiningTool && physicsPack.Para == workpiece!.CuttingPara
                ? physicsPack
                : PhysicsPackFactory.GetOrBuild(machiningTool, workpiece!.CuttingPara);

            // The solver is given this state. The && chain runs it only when material data and a
            // pack are both available.
            bool enableCoTemperatureAndWear = !no_thermal_material
                && physicsPack_ is not null
                && MillingNative.TryRunThermal(
                    physicsPack_, cutter, machiningTool, workpiece!, curMachineMotionStep,
                    contactAreaRatio, avgTouchedPeriodRatio, millingForceBrief, ambientTemperature_K,
                    coolantHeatCondition,
                    coolantMode,
                    minimum_uncut_chip_thickness_mm,
                    this, enableWearEffect,
                    engagementAngleSweepingArc,
                    onWarning);

            ThermalStepOutcome schedulingOutcome = ThermalStepOutcome.Served;
            if (!enableCoTemperatureAndWear)
            {
                // Missing thermal constants are reported ahead of every other reason the solver
                // did not serve the step.
                if (no_thermal_material)
                {
                    schedulingOutcome = ThermalStepOutcome.ThermalConstantsNotGiven;
                }
                else
                {
                    // NotApplicable when there is no pack or the chain cannot apply to this tool,
                    // material and coolant setup. NotSolved when it applies but the solver
                    // returned false.
                    schedulingOutcome = physicsPack_ is null || IsThermalChainInapplicable(machiningTool, cutter, workpiece, coolantHeatCondition)
                        ? ThermalStepOutcome.NotApplicable : ThermalStepOutcome.NotSolved;
                }
            }

            // Indexing the array throws when it has no node for the cutter's coating layer count.
            // Reaching the next lines therefore guarantees the under-coating temperature can be
            // read.
            _ = CutterFluteTemperatureList![cutter.CoatingLayerList.Count];
            FluteCoatingLayerCount = cutter.CoatingLayerList.Count;
            IsThermalStressEvaluated = cutter.FluteMaterial != null;

            // Input spindle power times step seconds, divided by 1000, gives kJ. This is
            // accumulated whatever the thermal outcome. A missing brief adds 0, and non-finite
            // values are skipped.
            double thisTenthSecondEnergy_kJ = (millingForceBrief?.GetInputSpindlePower_W(spindleCapability) ?? 0d) * curMachineMotionStep!.StepDuration.TotalSeconds / 1000d;
            if (double.IsFinite(thisTenthSecondEnergy_kJ))
            {
                SpindleEnergyConsumption_kJ += thisTenthSecondEnergy_kJ;
            }


            return schedulingOutcome;
        }

        /// <summary>
        /// True when the coupled cutter temperature / tool-wear chain does not apply:
        /// no flute, no flute or shank material, no workpiece material or no coolant condition.
        /// </summary>
        private static bool IsThermalChainInapplicable(IMachiningTool machiningTool, Hi.Milling.Cutters.MillingCutter cutter, Workpiece? workpiece, CoolantHeatCondition? coolantHeatCondition)
        {
            // The chain applies only with a non-zero flute count, flute and shank materials, a
            // workpiece material and a coolant condition. A tool that does not implement
            // IGetFluteNum makes the cast throw.
            return !(((IGetFluteNum)machiningTool).GetFluteNum() != 0
                && cutter.FluteMaterial != null
                && cutter.ShankMaterial != null
                && workpiece?.WorkpieceMaterial != null)
                || coolantHeatCondition == null;
        }

        /// <summary>
        /// Checks that the array lengths fit the tool: flute layers plus one, and one shank node
        /// per section. Null arrays count as length 0. Non-milling cutters always report a match.
        /// </summary>
        internal bool LayersMatchTool(IMachiningTool? machiningTool)
        {
            if (machiningTool?.Cutter is not Hi.Milling.Cutters.MillingCutter millingCutter)
            {
                return true;
            }

            try
            {
                int fluteLayerCount = (millingCutter.GetFluteThermalLayerList()?.Count ?? -1) + 1;
                int shankLayerCount = millingCutter.GetShankSectionZrList()?.Count ?? 0;
                return (CutterFluteTemperatureList?.Count ?? 0) == fluteLayerCount
                    && (CutterShankTemperatureList?.Count ?? 0) == shankLayerCount;
            }
            catch
            {
                // Malformed thermal layer data is treated as matching.
                return true;
            }
        }
    }
}
