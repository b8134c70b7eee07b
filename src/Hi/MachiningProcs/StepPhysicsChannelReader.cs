/*
 * Turns the raw per-step float values held in StepPhysicsChannels into ratios, percentages and
 * micrometre values for machining steps. Most public readers first check that the step's index has
 * been written to the channels and return NaN if it has not. Steps that carry a force brief but
 * were never touched are treated as unloaded and give 0. The equipment and tool house come from
 * delegates. SnapContext bundles the spindle capability, ambient temperature and tool house into a
 * ReadSnapshot, which is reused while all three stay the same and is swapped atomically when any
 * changes. Each snapshot also keeps its own cache of per-spindle-speed limits. ResidentReads
 * exposes a fixed set of these readers by string key.
 */
using App.Motion;
using Hi.Geom;
using NormeTo;
using Hi.MachiningSteps;
using Hi.Milling;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using Hi.MillingForces;
using Hi.Physics;
using System.Collections.Concurrent;
using MachiningEquipment = NormeTo.MachiningEquipmentUtils.MachiningEquipment;

namespace Hi.MachiningProcs;

public sealed class StepPhysicsChannelReader
{
    /// <summary>
    /// Per-step float store, read by step index and channel; the source of every value this reader
    /// returns.
    /// </summary>
    private readonly StepPhysicsChannels channels;
    /// <summary>
    /// Called again on every SnapContext, so a change of equipment takes effect on the next read
    /// without Invalidate.
    /// </summary>
    private readonly Func<MachiningEquipment?> equipment;
    /// <summary>
    /// Also called again on every SnapContext; a different house instance forces a new snapshot.
    /// </summary>
    private readonly Func<MachiningToolHouse?> house;

    /// <summary>
    /// Shared across threads, so it is only touched through Volatile or Interlocked. It is null
    /// before the first snapshot and after Invalidate.
    /// </summary>
    private ReadSnapshot? context;

    /// <summary>
    /// 4096 speed-cache entries per snapshot; past this count, caches are still created and
    /// returned but no longer stored.
    /// </summary>
    public const int CachedSpeedCap = 1 << 12;

    public StepPhysicsChannelReader(
        StepPhysicsChannels channels,
        Func<MachiningEquipment?> equipment,
        Func<MachiningToolHouse?> house)
    {
        this.channels = channels
            ?? throw new ArgumentNullException(nameof(channels));
        this.equipment = equipment
            ?? throw new ArgumentNullException(nameof(equipment));
        this.house = house
            ?? throw new ArgumentNullException(nameof(house));
    }

    /// <summary>
    /// The next read builds a new snapshot with empty speed caches, even when equipment and tool
    /// house are unchanged.
    /// </summary>
    public void Invalidate() =>
        Volatile.Write(ref context, null);

    /// <summary>
    /// Reports 0 when no snapshot exists yet, so the count restarts after Invalidate or after a
    /// snapshot swap.
    /// </summary>
    public int CachedSpeedCount
    {
        get
        {
            ReadSnapshot? context =
                Volatile.Read(in this.context);
            return context is null
                ? 0
                : Volatile.Read(in context.cachedCount);
        }
    }

    /// <summary>
    /// A step counts as held only when the channels report its index as written; null is never
    /// held.
    /// </summary>
    public bool IsHeld(MachiningStep? step) =>
        step is not null && channels.IsWritten(step.StepIndex);

    /// <summary>
    /// Reads the inputs fresh on every call and reuses the current snapshot only when all three
    /// match. Capability and house are matched by reference. Temperature is matched by bit pattern,
    /// so a NaN ambient temperature (no equipment) still matches a stored NaN, which a plain ==
    /// would reject.
    /// </summary>
    private ReadSnapshot SnapContext()
    {
        MachiningEquipment? equipment = this.equipment();
        SpindleCapability? spindleCapability =
            equipment?.SpindleCapability;
        double ambientTemperature_K =
            equipment?.AmbientTemperature_K ?? double.NaN;
        MachiningToolHouse? house = this.house();

        ReadSnapshot? current =
            Volatile.Read(in context);
        if (current is not null &&
            ReferenceEquals(current.GetSpindleCapability(),
                spindleCapability) &&
            BitConverter.DoubleToInt64Bits(
                current.GetAmbientTemperature()) ==
              BitConverter.DoubleToInt64Bits(
                ambientTemperature_K) &&
            ReferenceEquals(current.GetToolHouse(), house))
        {
            return current;
        }

        var fresh = new ReadSnapshot(
            spindleCapability,
            ambientTemperature_K,
            house);
        // Installs the fresh snapshot only if no other thread replaced the one read above in the
        // meantime.
        ReadSnapshot? previous =
            Interlocked.CompareExchange(ref context, fresh, current);
        // If the exchange succeeded, fresh is now shared and is returned. If another thread won
        // the race with matching inputs, its snapshot is returned so both threads share one speed
        // cache. Otherwise fresh is returned for this call only, without being installed.
        return ReferenceEquals(previous, current) ||
            !(previous is not null &&
              ReferenceEquals(previous.GetSpindleCapability(),
                  spindleCapability) &&
              BitConverter.DoubleToInt64Bits(
                  previous.GetAmbientTemperature()) ==
                BitConverter.DoubleToInt64Bits(
                  ambientTemperature_K) &&
              ReferenceEquals(previous.GetToolHouse(), house))
            ? fresh
            : previous!;
    }

    /// <summary>
    /// Returns null when there is no spindle capability or motion, or when building the cache
    /// throws. Callers turn that null into NaN. The key is the raw bit pattern of the commanded
    /// speed, so equal speeds share one cache entry.
    /// </summary>
    private static SpindleSpeedCache? GetSpindleSpeedCache(
        ReadSnapshot context,
        MachineMotionStep? motion)
    {
        if (context.GetSpindleCapability() is null ||
            motion is null)
        {
            return null;
        }

        long key = BitConverter.DoubleToInt64Bits(
            motion.SpindleSpeed_cycleds);
        if (context.GetSpeedCaches().TryGetValue(
                key, out SpindleSpeedCache? cached))
        {
            return cached;
        }

        SpindleSpeedCache? created;
        try
        {
            created = SpindleSpeedCache.Create(
                context.GetSpindleCapability(),
                motion,
                null,
                null);
        }
        catch (Exception)
        {
            return null;
        }

        // The counter rises only when TryAdd actually inserts, so a thread that loses a race on
        // the same key does not count twice. That thread still returns its own created cache.
        if (Volatile.Read(ref context.cachedCount) <
                CachedSpeedCap &&
            context.GetSpeedCaches().TryAdd(key, created))
        {
            Interlocked.Increment(
                ref context.cachedCount);
        }
        return created;
    }

    /// <summary>
    /// Raw float for one channel of one step; no held check is made here, so callers check IsHeld
    /// first.
    /// </summary>
    private float R(
        MachiningStep step,
        StepPhysicsChannel channel) =>
        channels.Read(step.StepIndex, channel);

    /// <summary>
    /// Limits are evaluated at the step's stored engagement ratio. False means no cache could be
    /// had, and callers report NaN.
    /// </summary>
    private bool TryGetSpindleSpeedRatios(
        ReadSnapshot context,
        MachiningStep step,
        out SpindleSpeedCache.SpindleLimits ratios)
    {
        SpindleSpeedCache? cache = GetSpindleSpeedCache(
            context,
            step.MachineMotionStep);
        if (cache is null)
        {
            ratios = default;
            return false;
        }

        ratios = cache.GetLimits(
            R(
                step,
                StepPhysicsChannel.EngagementRatio));
        return true;
    }

    /// <summary>
    /// A step with a force brief that was never touched; the load readers report 0 for it rather
    /// than NaN.
    /// </summary>
    private static bool IsVirtualStep(MachiningStep step) =>
        step.HasMillingForceBrief && !step.IsTouched;

    /// <summary>
    /// Without a tool house, or without motion on the step, there is no tool and the result is
    /// null.
    /// </summary>
    private static IMachiningTool? ToolOf(
        ReadSnapshot context,
        MachiningStep step)
    {
        MachiningToolHouse? house = context.GetToolHouse();
        return house is null
            ? null
            : step.MachineMotionStep?.GetMachiningTool(house);
    }

    /// <summary>
    /// Public entry that resolves the tool against the current snapshot's tool house; returns null
    /// for a null step.
    /// </summary>
    public IMachiningTool? ToolOf(MachiningStep? step) =>
        step is null ? null : ToolOf(SnapContext(), step);

    /// <summary>
    /// Looks the pack up by the motion's tool id through the step's host session; any missing link
    /// in that chain gives null.
    /// </summary>
    private static MillingToolPhysicsPack? ToolPack(
        MachiningStep step) =>
        step.MachineMotionStep is null
            ? null
            : step.Host
                ?.MachiningSession
                ?.GetToolPhysicsPack(
                    step.MachineMotionStep.ToolId);

    /// <summary>
    /// Returns the UsedStress_GPa channel value unchanged.
    /// </summary>
    public double StressRatio(MachiningStep? s) =>
        IsHeld(s)
            ? R(s!, StepPhysicsChannel.UsedStress_GPa)
            : double.NaN;

    /// <summary>
    /// This reader and the three below each return one usability channel unchanged, or NaN when the
    /// step is not held.
    /// </summary>
    public double StressCriticalHeight_mm(MachiningStep? s) =>
        IsHeld(s)
            ? R(
                s!,
                StepPhysicsChannel.LossOfUsabilityReferenceProgress_normalizedStartEnd)
            : double.NaN;

    public double StressCriticalZone(MachiningStep? s) =>
        IsHeld(s)
            ? R(
                s!,
                StepPhysicsChannel.LossOfUsabilityFailureProbability_fraction_of_unit)
            : double.NaN;

    public double StressOnsetHeight_mm(MachiningStep? s) =>
        IsHeld(s)
            ? R(
                s!,
                StepPhysicsChannel.UsabilityLimitReferenceProgress_normalizedStartEnd)
            : double.NaN;

    public double StressOnsetZone(MachiningStep? s) =>
        IsHeld(s)
            ? R(
                s!,
                StepPhysicsChannel.UsabilityLimitFailureProbability_fraction_of_unit)
            : double.NaN;

    /// <summary>
    /// Checks run in this order: not held or no force brief gives NaN, then a virtual step gives 0.
    /// Otherwise the stored stress is mapped to a fraction and scaled by 100. The material is null
    /// when there is no tool or the cutter is not a MillingCutter.
    /// </summary>
    public double BreakageProbability_percent(MachiningStep? s)
    {
        if (!IsHeld(s) || !s!.HasMillingForceBrief)
        {
            return double.NaN;
        }
        if (IsVirtualStep(s))
        {
            return 0;
        }

        IStructureMaterial? material =
            (ToolOf(SnapContext(), s)?.Cutter as MillingCutter)
                ?.BeamMaterial;
        return 100*BreakageProbability.OfStressRatio(
            R(
                s,
                StepPhysicsChannel.UsedStress_GPa),
            material);
    }

    /// <summary>
    /// Stored torque divided by the minimum torque limit at the step's speed and engagement. For
    /// example, 12 N·m against a 40 N·m limit gives 0.3. It returns NaN when no speed cache is
    /// available.
    /// </summary>
    public double MaxSpindleTorqueRatio(MachiningStep? s)
    {
        if (!IsHeld(s) || !s!.HasMillingForceBrief)
        {
            return double.NaN;
        }
        if (IsVirtualStep(s))
        {
            return 0;
        }

        ReadSnapshot context = SnapContext();
        if (!TryGetSpindleSpeedRatios(context, s, out var ratios))
        {
            return double.NaN;
        }

        return R(
                   s,
                    StepPhysicsChannel.SpindleTorque_N_m) /
            ratios.GetMinTorqueNm();
    }

    /// <summary>
    /// Same path as MaxSpindleTorqueRatio, but divides by the continuous-duty torque limit from
    /// GetInfTorqueNm.
    /// </summary>
    public double ContinueSpindleTorqueRatio(MachiningStep? s)
    {
        if (!IsHeld(s) || !s!.HasMillingForceBrief)
        {
            return double.NaN;
        }
        if (IsVirtualStep(s))
        {
            return 0;
        }

        ReadSnapshot context = SnapContext();
        if (!TryGetSpindleSpeedRatios(context, s, out var ratios))
        {
            return double.NaN;
        }

        return R(
                   s,
                    StepPhysicsChannel.SpindleTorque_N_m) /
            ratios.GetInfTorqueNm();
    }

    /// <summary>
    /// Uses the magnitude of the stored power, so a negative value still gives a positive ratio.
    /// For example, -3000 W against a 15000 W limit gives 0.2.
    /// </summary>
    public double MaxSpindlePowerRatio(MachiningStep? s)
    {
        if (!IsHeld(s) || !s!.HasMillingForceBrief)
        {
            return double.NaN;
        }
        if (IsVirtualStep(s))
        {
            return 0;
        }

        ReadSnapshot context = SnapContext();
        if (!TryGetSpindleSpeedRatios(context, s, out var ratios))
        {
            return double.NaN;
        }

        return Math.Abs(
                   R(
                       s,
                        StepPhysicsChannel.SpindlePower_W)) /
            ratios.GetMinPowerW();
    }

    /// <summary>
    /// Same as MaxSpindlePowerRatio, but against the continuous-duty power limit from GetInfPowerW.
    /// </summary>
    public double ContinueSpindlePowerRatio(MachiningStep? s)
    {
        if (!IsHeld(s) || !s!.HasMillingForceBrief)
        {
            return double.NaN;
        }
        if (IsVirtualStep(s))
        {
            return 0;
        }

        ReadSnapshot context = SnapContext();
        if (!TryGetSpindleSpeedRatios(context, s, out var ratios))
        {
            return double.NaN;
        }

        return Math.Abs(
                   R(
                       s,
                        StepPhysicsChannel.SpindlePower_W)) /
            ratios.GetInfPowerW();
    }

    /// <summary>
    /// Gives the same two values as MaxSpindleTorqueRatio and MaxSpindlePowerRatio, with a single
    /// snapshot and cache lookup. Both outputs are NaN on any early exit, except for a virtual
    /// step, where both are 0.
    /// </summary>
    public void MaxSpindleRatios(
        MachiningStep? s,
        out double torqueRatio,
        out double powerRatio)
    {
        torqueRatio = powerRatio = double.NaN;
        if (!IsHeld(s) || !s!.HasMillingForceBrief)
        {
            return;
        }
        if (IsVirtualStep(s))
        {
            torqueRatio = powerRatio = 0;
            return;
        }

        ReadSnapshot context = SnapContext();
        if (!TryGetSpindleSpeedRatios(context, s, out var ratios))
        {
            return;
        }

        torqueRatio = R(
                          s,
                           StepPhysicsChannel.SpindleTorque_N_m) /
            ratios.GetMinTorqueNm();
        powerRatio = Math.Abs(
                         R(
                             s,
                              StepPhysicsChannel.SpindlePower_W)) /
            ratios.GetMinPowerW();
    }

    /// <summary>
    /// Unlike the load readers, this needs no force brief. The stored spindle charge is passed on
    /// together with the snapshot's ambient temperature and capability, which may be NaN and null
    /// when there is no equipment.
    /// </summary>
    public double SpindleWorkingTemperatureRatio(MachiningStep? s)
    {
        if (!IsHeld(s))
        {
            return double.NaN;
        }

        ReadSnapshot context = SnapContext();
        return SeqPhysicsState
            .GetSpindleWorkingTemperatureRatio(
                R(
                    s!,
                    StepPhysicsChannel.SpindleCharge_K),
                context.GetAmbientTemperature(),
                context.GetSpindleCapability());
    }

    /// <summary>
    /// Also needs no force brief. The channels' thermal-stress-evaluated flag for the step is
    /// passed along with the cutter and the temperatures.
    /// </summary>
    public double ThermalStressRatio(MachiningStep? s)
    {
        if (!IsHeld(s))
        {
            return double.NaN;
        }

        ReadSnapshot context = SnapContext();
        return SeqPhysicsState.GetThermalStressRatio(
            ToolOf(context, s!)?.Cutter as MillingCutter,
            context.GetAmbientTemperature(),
            R(
                s!,
                StepPhysicsChannel.WorkpieceCharge_K),
            channels.IsThermalStressEvaluated(s!.StepIndex));
    }

    /// <summary>
    /// The slot is the flute layer count reported by the channels; it stays -1 for a null step or
    /// when the lookup fails.
    /// </summary>
    internal bool TryGetChannelSlot(
        MachiningStep? step,
        out int slot)
    {
        slot = -1;
        return step is not null &&
            channels.TryGetFluteLayerCount(
                step.StepIndex,
                out slot);
    }

    /// <summary>
    /// Returns a float NaN, not a double, when the step is not held.
    /// </summary>
    internal float ReadEngagementRatio(
        MachiningStep? step)
    {
        if (!IsHeld(step))
        {
            return float.NaN;
        }
        return R(
            step!,
            StepPhysicsChannel.EngagementRatio);
    }

    /// <summary>
    /// The loaded speed is stored as a fraction of the commanded speed, and the solver converts
    /// that fraction into a percent reduction.
    /// </summary>
    public double SpindleSpeedDeviation_percent(MachiningStep? s)
    {
        if (!IsHeld(s) || !s!.HasMillingForceBrief)
        {
            return double.NaN;
        }

        return SpindleRunUpSolver.ToPercentReduction(
            R(
                s,
                StepPhysicsChannel.SpindleSpeedUnderLoad_rad_s_normalized));
    }

    /// <summary>
    /// Scales the stored fraction by the commanded rpm. For example, 0.95 with 10000 rpm gives 9500
    /// rpm. It returns NaN when the step has no motion.
    /// </summary>
    public double SpindleSpeedUnderLoad_rpm(MachiningStep? s)
    {
        if (!IsHeld(s) ||
            !s!.HasMillingForceBrief ||
            s.MachineMotionStep is not { } motion)
        {
            return double.NaN;
        }

        return R(
                   s,
                    StepPhysicsChannel.SpindleSpeedUnderLoad_rad_s_normalized) *
            motion.SpindleSpeed_rpm;
    }

    /// <summary>
    /// Returns 0 for virtual steps, rapid or missing motion, and power that is not strictly
    /// positive. The negated comparison also sends a NaN power to 0.
    /// </summary>
    public double SpindleSlowdownEndpointRatio(MachiningStep? s)
    {
        if (!IsHeld(s) || !s!.HasMillingForceBrief)
        {
            return double.NaN;
        }

        MachineMotionStep? motion = s.MachineMotionStep;
        if (IsVirtualStep(s) || motion is null || motion.IsRapid)
        {
            return 0;
        }

        double power_W = Math.Abs(
            R(
                s,
                StepPhysicsChannel.SpindlePower_W));
        if (!(power_W > 0))
        {
            return 0;
        }

        ReadSnapshot context = SnapContext();
        IMachiningTool? tool = ToolOf(context, s);
        // An engagement outside the open range (0,1) is passed as 1; this includes NaN, 0 and 1
        // itself.
        float speedBlend = ReadEngagementRatio(s);
        double allocation = SpindleRunUpSolver.ComputeMinimumRatio(
            R(
                s,
                StepPhysicsChannel.UsedStress_GPa),
            motion.GetFeedPerTooth_mm(tool),
            2*MachineMotionStep.A(
                tool,
                ToolPack(s)),
            speedBlend is > 0 and < 1
                ? speedBlend
                : 1);
        // A stored loaded speed is preferred: the allocation is divided by it. If the channel is
        // NaN, the loaded speed is computed from the speed cache, the commanded rad/s, the power
        // and the spindle efficiency.
        double loadedRadS = R(
            s,
            StepPhysicsChannel.SpindleSpeedUnderLoad_rad_s_normalized);
        if (!double.IsNaN(loadedRadS))
        {
            return SpindleRunUpSolver.DivideIfActive(
                true,
                allocation,
                loadedRadS);
        }

        return SpindleRunUpSolver.ComputeSpindleSpeedUnderLoad(
            GetSpindleSpeedCache(context, motion),
            motion.SpindleSpeed_radds,
            allocation,
            power_W,
            context.GetSpindleCapability()?.EnergyEfficiency ?? double.NaN);
    }

    /// <summary>
    /// A null step gives NaN. Untouched steps, and steps that are not held or have no force brief,
    /// give 0 here rather than NaN. The three stored force components form the load passed to the
    /// deflection calculation.
    /// </summary>
    public double ReCutDepth_um(MachiningStep? s)
    {
        if (s == null)
        {
            return double.NaN;
        }
        if (!s.IsTouched)
        {
            return 0;
        }
        if (!IsHeld(s) || !s.HasMillingForceBrief)
        {
            return 0;
        }

        var delta = new vec3d_t(
            R(
                s,
                StepPhysicsChannel
                    .ForceX_N),
            R(
                s,
                StepPhysicsChannel
                    .ForceY_N),
            R(
                s,
                StepPhysicsChannel
                    .ForceZ_N));

        ReadSnapshot context = SnapContext();
        if (MillingForceBrief.GetMaxBottomEdgeDeflectionOnToolRunningCoordinate_mm(
                ToolOf(context, s),
                ToolPack(s),
                delta,
                R(
                    s,
                    StepPhysicsChannel
                        .ToolRunningCoordinate_mm)) is not vec3d_t deflection)
        {
            // With no deflection result, the re-cut depth is reported as 0.
            return 0;
        }

        // The z deflection is taken as a magnitude and converted from mm to µm, so 0.004 mm gives
        // 4 µm.
        return Math.Abs(deflection.z) * 1e3;
    }

    /// <summary>
    /// Untouched steps give 0 before the held check, so only touched steps that are not held give
    /// NaN.
    /// </summary>
    public double DeltaTipDeflection_um(
        MachiningStep? s,
        int axis)
    {
        if (s == null)
        {
            return double.NaN;
        }
        if (!s.IsTouched)
        {
            return 0;
        }
        if (!IsHeld(s))
        {
            return double.NaN;
        }

        // The channel is chosen by offsetting from DeflectionAheadOnToolCentreX_mm by axis places,
        // and the mm value is scaled to µm.
        return R(
                   s,
                   StepPhysicsChannel
                       .DeflectionAheadOnToolCentreX_mm + (byte)axis) *
            1e3f;
    }

    /// <summary>
    /// Picks the channel that lies axis places after ForceX_N and returns it in newtons, or NaN
    /// when the step is not held.
    /// </summary>
    public double MaxForce_N(
        MachiningStep? s,
        int axis)
    {
        if (!IsHeld(s))
        {
            return double.NaN;
        }
        return R(
            s!,
            StepPhysicsChannel
                .ForceX_N + (byte)axis);
    }

    /// <summary>
    /// Built once and shared by all instances. Keys are compared ordinally, so case matters.
    /// Several keys differ from the method they call, such as UsedStressRatio, which calls
    /// StressRatio.
    /// </summary>
    private static readonly IReadOnlyDictionary<
        string,
        Func<
            StepPhysicsChannelReader,
            MachiningStep,
            double>>
        residentReads =
            new Dictionary<
                string,
                Func<
                    StepPhysicsChannelReader,
                    MachiningStep,
                    double>>(
                StringComparer.Ordinal)
            {
                ["UsedStressRatio"] =
                    (reader, step) =>
                        reader.StressRatio(step),
                [nameof(BreakageProbability_percent)] =
                    (reader, step) =>
                        reader.BreakageProbability_percent(
                            step),
                ["LossOfUsabilityReferenceProgress_mm"] =
                    (reader, step) =>
                        reader.StressCriticalHeight_mm(
                            step),
                ["LossOfUsabilityFailureProbability"] =
                    (reader, step) =>
                        reader.StressCriticalZone(step),
                ["UsabilityLimitReferenceProgress_mm"] =
                    (reader, step) =>
                        reader.StressOnsetHeight_mm(
                            step),
                ["UsabilityLimitFailureProbability"] =
                    (reader, step) =>
                        reader.StressOnsetZone(step),
                [nameof(MaxSpindleTorqueRatio)] =
                    (reader, step) =>
                        reader.MaxSpindleTorqueRatio(
                            step),
                [nameof(ContinueSpindleTorqueRatio)] =
                    (reader, step) =>
                        reader.ContinueSpindleTorqueRatio(
                            step),
                [nameof(MaxSpindlePowerRatio)] =
                    (reader, step) =>
                        reader.MaxSpindlePowerRatio(
                            step),
                [nameof(ContinueSpindlePowerRatio)] =
                    (reader, step) =>
                        reader.ContinueSpindlePowerRatio(
                            step),
                [nameof(SpindleWorkingTemperatureRatio)] =
                    (reader, step) =>
                        reader.SpindleWorkingTemperatureRatio(
                            step),
                [nameof(ThermalStressRatio)] =
                    (reader, step) =>
                        reader.ThermalStressRatio(step),
                [nameof(SpindleSpeedDeviation_percent)] =
                    (reader, step) =>
                        reader.SpindleSpeedDeviation_percent(
                            step),
                [nameof(SpindleSpeedUnderLoad_rpm)] =
                    (reader, step) =>
                        reader.SpindleSpeedUnderLoad_rpm(
                            step),
                [nameof(SpindleSlowdownEndpointRatio)] =
                    (reader, step) =>
                        reader.SpindleSlowdownEndpointRatio(
                            step)
            };

    /// <summary>
    /// Callers pass the reader instance along with the step, so one table serves every reader.
    /// </summary>
    public static IReadOnlyDictionary<
            string,
            Func<
                StepPhysicsChannelReader,
                MachiningStep,
                double>>
        ResidentReads => residentReads;

    /// <summary>
    /// Holds the inputs a snapshot was built from, which never change after construction, plus a
    /// speed cache that grows; a new snapshot always starts with an empty cache.
    /// </summary>
    private sealed class ReadSnapshot
    {
        private readonly SpindleCapability? spindleCapability;
        private readonly double ambientTemperature_K;
        private readonly MachiningToolHouse? house;
        private readonly ConcurrentDictionary<long, SpindleSpeedCache> speedCaches;

        /// <summary>
        /// A public field rather than a property, so Volatile and Interlocked can take it by ref.
        /// </summary>
        public int cachedCount;

        public ReadSnapshot(
            SpindleCapability? spindleCapability,
            double ambientTemperature_K,
            MachiningToolHouse? house)
        {
            this.spindleCapability = spindleCapability;
            this.ambientTemperature_K = ambientTemperature_K;
            this.house = house;
            speedCaches = new ConcurrentDictionary<long, SpindleSpeedCache>();
        }

        public SpindleCapability? GetSpindleCapability() =>
            spindleCapability;

        public double GetAmbientTemperature() =>
            ambientTemperature_K;

        public MachiningToolHouse? GetToolHouse() =>
            house;

        public ConcurrentDictionary<long, SpindleSpeedCache> GetSpeedCaches() =>
            speedCaches;
    }
}
