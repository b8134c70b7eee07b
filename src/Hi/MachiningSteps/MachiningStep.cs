/*
 * Wraps one built machining step. It holds the step index, the kinematic step that timing and tool
 * data come from, the source NC sentence, the collided key pairs and the material-removal brief.
 * TryGetMillingForceBrief and TryGetSeqPhysicsState look in three places in a fixed order: a
 * process-wide pin table keyed by step index, then a consignment attached to this instance, then
 * the host service. Resident physics figures are read through the host runner's channel reader,
 * and the result is NaN when any link is missing. The string indexer over the step variables locks
 * on the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Hi.Coloring;
using Hi.Geom;
using Hi.Geom.UnitUtils;
using Hi.MillingForces;
using Hi.NcParsers;
using Hi.Physics;

namespace Hi.MachiningSteps;

/// <summary>
/// A built machining step: its index on the strip, the kinematic step, the NC sentence it came from,
/// the collision and material-removal results and, when computed, the physics results.
/// </summary>
public class MachiningStep : IMotionStepIndex, DrameLio.IFlexDictionaryHost<object>, IGetRgbWithPriority
{
    /// <summary>The separator of joined step texts (tags, names).</summary>
    public const string StringSplitter = ", ";

    /// <summary>The keys of two collided parts.</summary>
    public sealed record CollidedKeyPair(string KeyA, string KeyB);

    /// <summary>A pin of briefs held by <see cref="PinBriefs"/> until <see cref="ReleasePin"/>.</summary>
    public readonly record struct PinHandle(int StepIndex, long Serial);

    /// <summary>
    /// Shared by every step in the process and keyed only by step index, so a pin shows its briefs
    /// on any MachiningStep with that index, whatever its host. Each entry keeps the serial of the
    /// pin that wrote it, which is what ReleasePin compares against.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (long Serial, MillingForceBrief? Brief, SeqPhysicsState? State)> Pins = new();
    /// <summary>
    /// Incremented atomically by PinBriefs, so serials start at 1 and no two pins get the same one.
    /// </summary>
    private static long pinSerial;

    /// <summary>
    /// Read and written through Volatile, so a consignment attached on one thread is seen by
    /// readers on another; null means none is attached.
    /// </summary>
    private StepConsignment? consignment;
    /// <summary>
    /// Stays null until the indexer setter first writes a value or FlexDictionary is assigned.
    /// </summary>
    private Dictionary<string, object>? variables;

    public MachiningStep(int stepIndex, IMachiningService? host, MachineMotionStep machineMotionStep, ISentenceCarrier? sourceCommand, CollidedKeyPair[]? collidedKeyPairs)
    {
        StepIndex = stepIndex;
        Host = host;
        // Only the motion step is required. Host, source command and collision pairs may be null,
        // and the members that depend on them then yield null, NaN or false.
        MachineMotionStep = machineMotionStep ?? throw new ArgumentNullException(nameof(machineMotionStep));
        SourceCommand = sourceCommand;
        CollidedKeyPairs = collidedKeyPairs;
    }

    [Present("Step Index", "Step", PhysicsUnit.None, "G")]
    public int StepIndex { get; }

    public IMachiningService? Host { get; }

    public MachineMotionStep MachineMotionStep { get; }

    public ISentenceCarrier? SourceCommand { get; }

    public Sentence? GetSentence() => SourceCommand?.GetSentence();

    /// <summary>
    /// Null when there is no source command, no sentence, or no indexed file line.
    /// </summary>
    [Present("Line No", "Line", PhysicsUnit.None, "G")]
    public int? LineNo => GetSentence()?.FirstIndexedFileLine?.LineNo;

    /// <summary>The NC text of the source sentence.</summary>
    public string? LineText => GetSentence()?.BlockText;

    public bool IsRapid => MachineMotionStep.IsRapid;

    public TimeSpan StepDuration => MachineMotionStep.StepDuration;

    [Present("Tool ID", "T", PhysicsUnit.None, "G")]
    public int ToolId => MachineMotionStep.ToolId;

    public TimeSpan EndTimecode => MachineMotionStep.EndTimecode;

    public CollidedKeyPair[]? CollidedKeyPairs { get; }

    /// <summary>
    /// Starts as SubstractionBrief.None and is replaced as a whole, for example by A(byte).
    /// Touched, depth, MRR and the force-brief flag all read from it.
    /// </summary>
    public SubstractionBrief SubstractionBrief { get; internal set; } = SubstractionBrief.None;

    [Present("Touched", "Touched", PhysicsUnit.None, "G")]
    public bool IsTouched => SubstractionBrief.IsTouched;

    public bool HasMillingForceBrief => SubstractionBrief.HasMillingForceBrief;

    [Present("Cutting Depth", "Depth", PhysicsUnit.mm, "F3")]
    public double CuttingDepth_mm => SubstractionBrief.CuttingDepth_mm;

    [Present("Material Removal Rate", "MRR", PhysicsUnit.CubicMmPerSecond, "F3")]
    public double Mrr_mm3ds => SubstractionBrief.Mrr_mm3ds;

    [Present("Spindle Cycle Period", "Cycle", PhysicsUnit.sec, "G5")]
    public double SpindleCyclePeriod_s => MachineMotionStep.CyclePeriod_s;

    /// <summary>The spindle cycle period at the speed the forces are computed at (the speed under load when physics ran).</summary>
    [Present("Spindle Cycle Period At Force Speed", "Cycle@F", PhysicsUnit.sec, "G5")]
    public double SpindleCyclePeriodAtForceSpeed_s => SpindleCyclePeriod_s / ForceSpeedRatio;

    /// <summary>
    /// Looks up the step's tool in the host's tool house, passing null when there is no host. It
    /// divides the tooth arc duration by the same ratio as the cycle period.
    /// </summary>
    [Present("Tooth Arc Duration At Force Speed", "Tooth@F", PhysicsUnit.sec, "G5")]
    public double ToothArcDurationAtForceSpeed_s
        => MachineMotionStep.GetToothArcDuration_s(MachineMotionStep.GetMachiningTool(Host?.MachiningToolHouse)) / ForceSpeedRatio;

    /// <summary>
    /// Uses the physics state's spindle force-speed ratio when a state is found and the ratio is
    /// positive, otherwise 1. Example: a 0.01 s cycle with ratio 0.8 gives 0.0125 s at force speed;
    /// with ratio 0 or no state it stays 0.01 s.
    /// </summary>
    private double ForceSpeedRatio => TryGetSeqPhysicsState(out var state) && state!.SpindleForceSpeedRatio > 0 ? state.SpindleForceSpeedRatio : 1d;

    // The physics results held in the runner's channels, each read by the resident read of its name (StepPhysicsChannelReader.ResidentReads).
    [Present("Used Stress Ratio", "Stress", PhysicsUnit.ratio, "F3")]
    public double UsedStressRatio => ReadResident(nameof(UsedStressRatio));

    [Present("Breakage Probability", "Breakage", PhysicsUnit.percent, "F2")]
    public double BreakageProbability_percent => ReadResident(nameof(BreakageProbability_percent));

    [Present("Loss Of Usability Reference Progress", "LossRef", PhysicsUnit.mm, "F3")]
    public double LossOfUsabilityReferenceProgress_mm => ReadResident(nameof(LossOfUsabilityReferenceProgress_mm));

    [Present("Loss Of Usability Failure Probability", "LossProb", PhysicsUnit.None, "G")]
    public double LossOfUsabilityFailureProbability => ReadResident(nameof(LossOfUsabilityFailureProbability));

    [Present("Usability Limit Reference Progress", "LimitRef", PhysicsUnit.mm, "F3")]
    public double UsabilityLimitReferenceProgress_mm => ReadResident(nameof(UsabilityLimitReferenceProgress_mm));

    [Present("Usability Limit Failure Probability", "LimitProb", PhysicsUnit.None, "G")]
    public double UsabilityLimitFailureProbability => ReadResident(nameof(UsabilityLimitFailureProbability));

    [Present("Max Spindle Torque Ratio", "MaxTorque", PhysicsUnit.ratio, "F3")]
    public double MaxSpindleTorqueRatio => ReadResident(nameof(MaxSpindleTorqueRatio));

    [Present("Continue Spindle Torque Ratio", "ContTorque", PhysicsUnit.ratio, "F3")]
    public double ContinueSpindleTorqueRatio => ReadResident(nameof(ContinueSpindleTorqueRatio));

    [Present("Max Spindle Power Ratio", "MaxPower", PhysicsUnit.ratio, "F3")]
    public double MaxSpindlePowerRatio => ReadResident(nameof(MaxSpindlePowerRatio));

    [Present("Continue Spindle Power Ratio", "ContPower", PhysicsUnit.ratio, "F3")]
    public double ContinueSpindlePowerRatio => ReadResident(nameof(ContinueSpindlePowerRatio));

    [Present("Spindle Working Temperature Ratio", "SpindleTemp", PhysicsUnit.ratio, "F3")]
    public double SpindleWorkingTemperatureRatio => ReadResident(nameof(SpindleWorkingTemperatureRatio));

    [Present("Thermal Stress Ratio", "Thermal", PhysicsUnit.ratio, "F3")]
    public double ThermalStressRatio => ReadResident(nameof(ThermalStressRatio));

    [Present("Spindle Speed Deviation", "SpeedDev", PhysicsUnit.percent, "F2")]
    public double SpindleSpeedDeviation_percent => ReadResident(nameof(SpindleSpeedDeviation_percent));

    [Present("Spindle Speed Under Load", "SpeedLoad", PhysicsUnit.rpm, "F0")]
    public double SpindleSpeedUnderLoad_rpm => ReadResident(nameof(SpindleSpeedUnderLoad_rpm));

    [Present("Spindle Slowdown Endpoint Ratio", "Slowdown", PhysicsUnit.ratio, "F3")]
    public double SpindleSlowdownEndpointRatio => ReadResident(nameof(SpindleSlowdownEndpointRatio));

    /// <summary>
    /// Each property passes its own nameof as the key into ResidentReads. With no host, no runner
    /// or no reader, the result is NaN rather than 0.
    /// </summary>
    private double ReadResident(string key) => Host?.MachiningActRunner?.StepPhysicsChannelReader is { } reader
        ? Hi.MachiningProcs.StepPhysicsChannelReader.ResidentReads[key](reader, this) : double.NaN;

    public StepActualTime? ActualTime { get; set; }

    public TimeSpan? ActualTimecode => ActualTime?.Timecode;

    /// <summary>Step variables written by data acts.</summary>
    public Dictionary<string, object>? FlexDictionary { get => variables; set => variables = value; }

    public object? this[string key]
    {
        // A missing key, no dictionary yet, and a stored null all read back as null.
        get { lock (this) return variables != null && variables.TryGetValue(key, out var v) ? v : null; }
        // Creates the dictionary on the first write and overwrites an existing key. The lock is on
        // this instance, so any other code locking the step also blocks these accesses.
        set { lock (this) (variables ??= new Dictionary<string, object>())[key] = value!; }
    }

    /// <summary>Holds the consignment written for this step; null drops it.</summary>
    public void AttachConsignment(StepConsignment? stepConsignment) => Volatile.Write(ref consignment, stepConsignment);

    // The forms StepPhysicsRecomputer calls: the attached consignment, the force brief's format code (read and set), attaching.
    internal StepConsignment? b() => Volatile.Read(ref consignment);
    /// <summary>
    /// The setter below replaces the whole SubstractionBrief with the copy that WithMillingForceTag
    /// returns for the given code.
    /// </summary>
    internal byte A() => SubstractionBrief.MillingForceBriefTag;
    internal void A(byte formatCode) => SubstractionBrief = SubstractionBrief.WithMillingForceTag(formatCode);
    internal void A(StepConsignment? stepConsignment) => AttachConsignment(stepConsignment);

    public bool TryGetMillingForceBrief(out MillingForceBrief? brief)
    {
        // Order is pin, then attached consignment, then host. A pin with a null brief falls
        // through to the later sources. An attached consignment does not fall through: its brief
        // is returned even when null, and the host is not asked.
        if (Pins.TryGetValue(StepIndex, out var pin) && pin.Brief != null)
            brief = pin.Brief;
        else if (Volatile.Read(ref consignment) is { } c)
            brief = c.MillingForceBrief;
        else if (Host == null || !Host.TryGetMillingForceBrief(StepIndex, out brief))
            brief = null;
        return brief != null;
    }

    public bool TryGetSeqPhysicsState(out SeqPhysicsState? state)
    {
        // Same order and fall-through as TryGetMillingForceBrief. A pin may carry only one of
        // brief and state and leave the other to the consignment or host.
        if (Pins.TryGetValue(StepIndex, out var pin) && pin.State != null)
            state = pin.State;
        else if (Volatile.Read(ref consignment) is { } c)
            state = c.SeqPhysicsState;
        else if (Host == null || !Host.TryGetSeqPhysicsState(StepIndex, out state))
            state = null;
        return state != null;
    }

    /// <summary>The step's colour on the strip by the host's colour guide.</summary>
    public bool TryGetRgbWithPriority(out vec3d_t rgb, out double priority)
    {
        // Preset so both outputs are defined when there is no host or colour guide; the method
        // returns true only when the guide itself reports true.
        rgb = default;
        priority = double.NaN;
        return Host?.DictionaryColorGuide?.TryGetRgbWithPriority(this, out rgb, out priority) == true;
    }

    /// <summary>Makes the briefs readable on the step of <paramref name="stepIndex"/> until the pin is disposed.</summary>
    public static StepBriefPin PinBriefs(int stepIndex, MillingForceBrief? brief, SeqPhysicsState? state)
    {
        // The serial from the atomic counter lets a later pin on the same index be told apart from
        // an earlier one.
        long serial = Interlocked.Increment(ref pinSerial);
        // Overwrites any existing pin on this index. The earlier handle then no longer matches,
        // and releasing it leaves the new entry in place.
        Pins[stepIndex] = (serial, brief, state);
        return new StepBriefPin(new PinHandle(stepIndex, serial));
    }

    public static void ReleasePin(in PinHandle handle)
    {
        // Removes only when the stored serial equals the handle's. TryRemove with the key-value
        // pair removes only if the entry still equals the one just read, so a pin written between
        // the check and the removal survives.
        if (Pins.TryGetValue(handle.StepIndex, out var pin) && pin.Serial == handle.Serial)
            Pins.TryRemove(new KeyValuePair<int, (long, MillingForceBrief?, SeqPhysicsState?)>(handle.StepIndex, pin));
    }
}
