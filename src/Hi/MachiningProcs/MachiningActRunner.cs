/*
 * Turns machining acts into steps and owns the state that persists between them. Each step runs
 * through RunStep: collision detection first, then MachiningParallelProc.BuildStep, then
 * StateActRunner.CommitStepEnd, and the resulting StepTaskBundle is published to the session and
 * to the post-step callbacks. The ClStrip holds the built steps. A ParallelBulkWriter hands
 * StepConsignment batches to storage and marks each step's outcome in a per-step write-state
 * table. A sequenced, lock-guarded act log records the program position of each act so later code
 * can tell pending positions from stale ones. Licensing refusals, feedback quota and many
 * report-once diagnostics are latched in fields here. ResetStateAndClStrip drains and waits for
 * the pipeline before clearing this state, and Dispose waits for all work before releasing the
 * workers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Hi.Cbtr;
using Hi.Collision;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.ParallelBulkUtils;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.Geom.Resolution;
using Hi.Licenses;
using NormeTo;
using NormeTo.MachiningEquipmentUtils;
using Hi.MachiningSteps;
using TalvoVan;
using TalvoVan.Topo;
using Hi.Milling;
using Hi.Milling.Cutters;
using Hi.Milling.FluteContours;
using Hi.MillingForces;
using Hi.NcMech.Workpieces;
using Hi.NcMech.Xyzabc;
using Hi.NcParsers;
using DrameLio;
using DrameLio.Acts;
using DrameLio.MachiningMotionResolutionUtils;
using DrameLio.Xyzabc;
using Hi.Physics;
using Hi.Scripting;
using Hi.SessionShellUtils;
using NormeTo.Milling;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using App.Localization;
using App.Motion;
using App.Selection;

namespace Hi.MachiningProcs;

#pragma warning disable 1591

public partial class MachiningActRunner : IDisposable
{
    /// <summary>
    /// RaiseStepBuilt passes the previous step and the newly built step, and invokes
    /// InternalMachiningStepBuilt before the public MachiningStepBuilt event.
    /// </summary>
    [SuppressMessage("Design", "CA1006:Do not nest generic types in member signatures", Justification = "This delegate is intentionally shaped this way for its subscribers and callers.")]
    public delegate void MachiningStepBuiltDelegate(MachiningStep preStep, MachiningStep curStep);

    /// <summary>
    /// The outcome of one step's consignment, keyed by step index in _stepWriteStates. The values
    /// start at 1, so a default value of 0 matches neither state.
    /// </summary>
    internal enum StepWriteState
    {
        Written = 1,
        Dropped = 2,
    }

    /// <summary>
    /// Full and Partial are the feed kinds: they advance _lastFeedActSequence and take
    /// _programPointOverride. Marker is the only kind that is not meaningful, so markers never
    /// count as pending and never become the snapshot's Latest. Restored is used when the log is
    /// reseeded or the chain's current position is queued.
    /// </summary>
    internal enum ActKind
    {
        Full = 0,
        Partial = 1,
        Forced = 2,
        Restored = 3,
        Marker = 4,
    }

    /// <summary>
    /// Unset acts wait for MarkActState to settle them once, to Pending or Final. BuildActSnapshot
    /// stops at the first meaningful act whose state is not Pending, so Unset and Final both end
    /// the pending prefix.
    /// </summary>
    private enum ActRecordState
    {
        Unset = 0,
        Pending = 1,
        Final = 2,
    }

    /// <summary>
    /// Holds the message key and the format arguments that ReportRefusal needs to report a refusal
    /// again later. Which fields matter depends on Key.
    /// </summary>
    private sealed record RefusalInfo(string Key, int Level = 0, string? Target = null, long CapValue = 0L, long Used = 0L, DateTime? ResetUtc = null, long Remaining = 0L, string? Source = null);

    /// <summary>
    /// A queued act captured at enqueue time: the chain's coordinate codes and values, program
    /// point, source carrier, tool id, kind and owning chain. Sequence numbers are unique only
    /// until ClearActLogUnlocked resets the counter.
    /// </summary>
    internal sealed class ActRecord(long Sequence, string[]? McCodes, double[]? McValues, dvec3d_t? ProgramPoint, ISentenceCarrier? Source, int ToolId, ActKind Kind, object? Owner)
    {
        public long Sequence { get; } = Sequence;
        public string[]? McCodes { get; private set; } = McCodes;
        public double[]? McValues { get; private set; } = McValues;
        public dvec3d_t? ProgramPoint { get; private set; } = ProgramPoint;
        public ISentenceCarrier? Source { get; } = Source;
        public int ToolId { get; } = ToolId;
        public ActKind Kind { get; } = Kind;
        public object? Owner { get; private set; } = Owner;
        /// <summary>
        /// Only Marker acts are excluded; every other kind counts toward _pendingActCount and can
        /// become the snapshot's Latest.
        /// </summary>
        public bool IsMeaningful => Kind != ActKind.Marker;
        public bool IsFeedKind => Kind is ActKind.Full or ActKind.Partial;
        /// <summary>
        /// The copy receives the same McCodes and McValues array instances, so changing an element
        /// through either record shows in both.
        /// </summary>
        public ActRecord Clone() => new(Sequence, McCodes, McValues, ProgramPoint, Source, ToolId, Kind, Owner);
        public string[]? GetMcCodes() => McCodes;
        public void SetMcCodes(string[]? value) => McCodes = value;
        public double[]? GetMcValues() => McValues;
        public void SetMcValues(double[]? value) => McValues = value;
        public dvec3d_t? GetProgramPoint() => ProgramPoint;
        public void SetProgramPoint(dvec3d_t? value) => ProgramPoint = value;
        public object? GetOwner() => Owner;
        public void SetOwner(object? value) => Owner = value;
    }

    /// <summary>
    /// A mutable wrapper, so MarkActState can change State in place through the LinkedListNode
    /// found in _actLogIndex.
    /// </summary>
    private sealed class QueuedAct
    {
        public ActRecord Act = null!;
        public ActRecordState State;
    }

    /// <summary>
    /// Latest is the last meaningful act in the leading pending run. Source is the carrier of the
    /// first meaningful act after that run. HasPending is true when the run is non-empty. Count
    /// holds the ToolId of the run's last entry, or 0.
    /// </summary>
    internal record struct ActSnapshot(ActRecord? Latest, ISentenceCarrier? Source, bool HasPending, int Count)
    {
        public readonly ActRecord? GetLatest() => Latest;
        public void SetLatest(ActRecord? value) => Latest = value;
        public readonly ISentenceCarrier? GetSource() => Source;
        public readonly bool GetHasPending() => HasPending;
        public readonly int GetCount() => Count;
    }

    /// <summary>
    /// Passed as the capacity argument of the single ClStrip constructed for this runner.
    /// </summary>
    private const int ClStripCapacity = 1048576;
    /// <summary>
    /// When the rejection cache reaches this size, RunCsScriptAct clears all entries at once rather
    /// than evicting single ones.
    /// </summary>
    private const int MaxScriptRejectionCacheEntries = 256;
    /// <summary>
    /// Once the log grows past this many entries, TrimActLog drops entries older than the latest
    /// pending meaningful act.
    /// </summary>
    private const int MaxActLogLength = 4096;

    private bool _disposedValue;
    private MachiningActRunnerConfig? _config;
    public MachiningStepBuiltDelegate? InternalMachiningStepBuilt;
    /// <summary>
    /// Receives an inclusive first and last step index whose results were revised by the overload
    /// fold or the rapid-cut monitor.
    /// </summary>
    public Action<int, int>? InternalStepsRevised;
    private readonly Func<MachiningEquipment?> _machiningEquipmentGetter;
    private readonly Func<WorkpieceService?> _workpieceServiceGetter;
    private readonly Func<MachiningToolHouse?> _machiningToolHouseGetter;
    private bool _enableMotionDependentMachiningResolution;
    private readonly MachiningParallelProc _parallelProc;
    private readonly LooseRunner _looseRunner;
    private readonly Action<Exception, int?> _reportException;
    private readonly ClStrip _clStrip = new ClStrip(ClStripCapacity);
    private readonly SentenceStore _sentenceStore = new SentenceStore();
    /// <summary>
    /// Set once a step runs with a nonzero spindle speed. RunStep treats the spindle as idle for
    /// collision purposes only while the speed is zero and this flag is still false.
    /// </summary>
    private bool _spindleHasTurned;
    private readonly ParallelBulkWriter<StepConsignment> _stepWriter;
    /// <summary>
    /// First recorded state per step index wins. A later, opposite state removes the entry; see
    /// RecordStepWrite.
    /// </summary>
    private readonly ConcurrentDictionary<int, StepWriteState> _stepWriteStates = new ConcurrentDictionary<int, StepWriteState>();
    private Action? _stepLuggageDbResetter;
    /// <summary>
    /// Maps script text to the joined subjects of its rejections. Only rejected scripts are stored
    /// here.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _scriptRejectionCache = new ConcurrentDictionary<string, string>();
    private ISentenceCarrier? _currentSource;
    private int _currentLineNo;
    private bool _actUnsupportedByChainReported;
    private bool _actUnsupportedByXyzReported;
    private bool _axisWithoutTransformerReported;
    private bool _missingChainReported;
    private bool _zeroToolLineWarned;
    private bool _rapidToolLineWarned;
    private bool _mcCodeMismatchReported;
    private RefusalInfo? _refusalInfo;
    private bool _resolutionCapNoted;
    private bool _feedbackInactiveWarned;
    private bool _usagePlayNoted;
    private bool _rapidValidationWarned;
    private bool _spindleValidationWarned;
    private bool _spindleCacheWarned;
    /// <summary>
    /// NaN makes the first comparison in ComputeSpindleCache false, because the absolute difference
    /// with NaN is never below 0.01.
    /// </summary>
    private double _lastFailedSpindleSpeed = double.NaN;
    /// <summary>
    /// Accessed only while locking the set itself, both in WarnToolNotInHouse and in
    /// ClearToolWarnings.
    /// </summary>
    private readonly HashSet<IMachiningTool> _warnedToolsNotInHouse = new HashSet<IMachiningTool>();
    /// <summary>
    /// These three are ints so Interlocked.Exchange can make the first caller the only one that
    /// reports; 1 means already reported.
    /// </summary>
    private int _pipelineWarned;
    private int _exceptionWarned;
    private int _sessionWarned;
    /// <summary>
    /// Held weakly so the workpiece can still be collected. The anchor report is issued again once
    /// the equipment holds a different workpiece instance.
    /// </summary>
    private WeakReference<Workpiece>? _reportedAnchorWorkpiece;
    private readonly object _stepBundleLock = new object();
    /// <summary>
    /// Read and replaced only under _stepBundleLock. The CurrentStepBundle getter creates a seed
    /// bundle when this is null.
    /// </summary>
    private MachiningParallelProc.StepTaskBundle? _stepTaskBundle;
    private IMachiningResultSink? _resultSink;
    /// <summary>
    /// -1 means no step values have been published since reset, and AttachCurrentStep then gives
    /// up.
    /// </summary>
    private int _publishedStepCount = -1;
    private PublishedStepValues? _publishedStepValues;
    private EnvironmentPhysicsFingerprint? _savedEnvFingerprint;
    private readonly object _actLogLock = new object();
    /// <summary>
    /// The log and its sequence index are changed only while _actLogLock is held.
    /// </summary>
    private readonly LinkedList<QueuedAct> _actLog = new LinkedList<QueuedAct>();
    private readonly Dictionary<long, LinkedListNode<QueuedAct>> _actLogIndex = new Dictionary<long, LinkedListNode<QueuedAct>>();
    private long _actSequence;
    private int _pendingActCount;
    /// <summary>
    /// Sequence of the newest Full or Partial act. Any act with a lower sequence is stale in
    /// IsActStale.
    /// </summary>
    private long _lastFeedActSequence;
    /// <summary>
    /// Set by MarkBaselineExtended to the current sequence. Acts at or below a positive baseline
    /// count as stale.
    /// </summary>
    private long _baselineActSequence;
    /// <summary>
    /// When it has a value, it replaces the program point of each Full or Partial act enqueued.
    /// </summary>
    private dvec3d_t? _programPointOverride;
    /// <summary>
    /// 0 or 1. Set by MarkResetPending, and read and cleared atomically by ConsumeResetPending.
    /// </summary>
    private int _resetPending;
    private bool _cacheStale;
    private StepPhysicsChannelReader? _stepPhysicsChannelReader;
    /// <summary>
    /// -1 means no reset has been noted. NoteNcPipelineReset sets it at most once until
    /// ResetStateAndClStrip writes -1 again.
    /// </summary>
    private int _resetStepIndex = -1;

    public MachiningActRunner(
        Action<Exception, int?> reportException,
        Action<IReadOnlyList<StepConsignment>> stepStorageWriter,
        Func<MachiningToolHouse?> machiningToolHouseGetter,
        Func<MachiningEquipment?> machiningEquipmentGetter,
        Func<WorkpieceService?> workpieceServiceGetter,
        Action resetMillingStepLuggageDbAction)
    {
        // Assigned first, because the LooseRunner and step-writer error handlers created below
        // call GetExceptionReporter.
        _reportException = reportException;

        _looseRunner = new LooseRunner(e => GetExceptionReporter()?.Invoke(e, null), null);

        _machiningToolHouseGetter = machiningToolHouseGetter;
        _machiningEquipmentGetter = machiningEquipmentGetter;
        _workpieceServiceGetter = workpieceServiceGetter;

        // The workpiece service is fetched when poses are retired, not now. Retired poses go to
        // its RetireAttachments when a service exists, and otherwise to
        // CubeTree.DisposeBackground.
        ClStrip.StripPosesRetirer = retiring =>
        {
            var service = WorkpieceService;
            if (service != null)
            {
                service.RetireAttachments(retiring);
                return;
            }
            CubeTree.DisposeBackground(retiring);
        };

        MachiningVolumeRemovalProc = new MachiningVolumeRemovalProc(machiningEquipmentGetter, workpieceServiceGetter);

        StepLuggageDbResetter = resetMillingStepLuggageDbAction;

        // The writer passes each batch to storage. If storage throws, the batch is wrapped in
        // StepConsignmentWriteException and reported at its first published step index, or else
        // its first step index. It then returns, so no step in that batch is marked Written.
        _stepWriter = new ParallelBulkWriter<StepConsignment>(
            (List<StepConsignment> steps) =>
            {
                try
                {
                    stepStorageWriter?.Invoke(steps);
                }
                catch (Exception e)
                {
                    var writeException = new StepConsignmentWriteException(steps, e);
                    // A throwing reporter is swallowed so the writer's callback still returns
                    // normally.
                    try
                    {
                        GetExceptionReporter()?.Invoke(writeException, writeException.FirstPublishedStepIndex ?? writeException.FirstStepIndex);
                    }
                    catch
                    {
                    }
                    return;
                }

                // Only consignments that carry a step are marked Written. A failure for one step
                // is reported and the loop continues with the next.
                foreach (var consignment in steps.Where(c => c != null && c.HasStep))
                {
                    try
                    {
                        RecordStepWrite(consignment.StepIndex, StepWriteState.Written);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            GetExceptionReporter()?.Invoke(e, consignment.StepIndex);
                        }
                        catch
                        {
                        }
                    }
                }
            },
            131072,
            10,
            ex => GetExceptionReporter()?.Invoke(ex, null));

        // Created last and given this instance, after every field it could read has been set.
        _parallelProc = new MachiningParallelProc(this);
    }

    public MachiningActRunnerConfig? Config
    {
        get
        {
            return _config;
        }
        set
        {
            // Assigning the same instance again does nothing. Assigning null keeps the current
            // cutter resolution, because the adjustment runs only for a non-null config.
            if (ReferenceEquals(_config, value))
            {
                return;
            }

            _config = value;

            if (_config != null)
            {
                AdjustAptCutterStlResolutionByNcResolutionAndWorkpieceResolution();
            }
        }
    }

    public event MachiningStepBuiltDelegate? MachiningStepBuilt;

    /// <summary>
    /// Invoked with each built machining step.
    /// </summary>
    public static Action<MachiningStep>? GrpcPostStepAction { get; set; }

    /// <summary>
    /// Event fired when a machining step has been built, passing the built step.
    /// </summary>
    public event Action<MachiningStep>? UiPostStepAction;

    /// <summary>
    /// Refreshes per-chain state first, then re-fits the cutter's STL resolution to the equipment's
    /// current tool.
    /// </summary>
    public void UpdateByMachiningEquipment()
    {
        UpdateByMachiningChain();
        AdjustAptCutterStlResolutionByNcResolutionAndWorkpieceResolution();
    }

    /// <summary>
    /// Clears the volume-removal cache and moves the act baseline to the current sequence, so every
    /// act enqueued so far becomes stale. It also re-arms the report-once flags for chain, axis,
    /// anchor and coordinate-code problems.
    /// </summary>
    public void UpdateByMachiningChain()
    {
        MachiningVolumeRemovalProc.ClearCache();
        MarkBaselineExtended();
        _actUnsupportedByChainReported = false;
        _actUnsupportedByXyzReported = false;
        _axisWithoutTransformerReported = false;
        _missingChainReported = false;

        _reportedAnchorWorkpiece = null;
        _mcCodeMismatchReported = false;
    }

    private Func<MachiningEquipment?> MachiningEquipmentGetter => _machiningEquipmentGetter;
    /// <summary>
    /// Evaluated through the getter on every access, so two reads in one method can see different
    /// equipment.
    /// </summary>
    internal MachiningEquipment? CurrentEquipment => MachiningEquipmentGetter?.Invoke();

    private Func<WorkpieceService?> WorkpieceServiceGetter => _workpieceServiceGetter;
    private WorkpieceService? WorkpieceService => WorkpieceServiceGetter?.Invoke();

    /// <summary>
    /// Null when there is no equipment or its chain does not implement IXyzabcMachineTool.
    /// </summary>
    public IXyzabcMachineTool? XyzabcMachineTool => CurrentEquipment?.GetMachiningChain() as IXyzabcMachineTool;

    private Func<MachiningToolHouse?> MachiningToolHouseGetter => _machiningToolHouseGetter;
    public MachiningToolHouse? MachiningToolHouse => MachiningToolHouseGetter?.Invoke();

    public IMachiningMotionResolution? MachiningMotionResolution
    {
        get
        {
            // Stored on Config, so it is null whenever Config is null.
            return Config?.GetMotionResolution();
        }
        set
        {
            // With no Config the value is dropped silently. Otherwise it is stored and the cutter
            // STL resolution is re-fitted to it.
            if (Config == null) { return; }
            Config.SetMotionResolution(value);
            AdjustAptCutterStlResolutionByNcResolutionAndWorkpieceResolution();
        }
    }

    /// <summary>
    /// True only for a fixed motion resolution. Feed-dependent resolutions never sweep.
    /// </summary>
    public bool EnableSweeping => MachiningMotionResolution is FixedMachiningMotionResolution;

    /// <summary>
    /// 0 has a special meaning in AdjustAptCutterStlResolutionByNcResolutionAndWorkpieceResolution,
    /// which then uses the workpiece bottom resolution.
    /// </summary>
    public double MachiningResolution_mm { get; set; } = 0.25;

    /// <summary>
    /// If true, MachiningResolution_mm follows the linear resolution of a feed-dependent motion resolution.
    /// </summary>
    public bool EnableMotionDependentMachiningResolution
    {
        get => _enableMotionDependentMachiningResolution;
        set
        {
            // Turning the flag on copies the linear resolution immediately. Turning it off leaves
            // the current MachiningResolution_mm unchanged.
            _enableMotionDependentMachiningResolution = value;
            if (_enableMotionDependentMachiningResolution)
                SyncMachiningResolutionToMotionResolution();
        }
    }

    internal MachiningParallelProc GetParallelProc() => _parallelProc;
    public bool IsOnPumpThread => GetParallelProc()?.IsOnPumpThread() ?? false;
    internal bool IsPumpQuiet() => GetParallelProc().IsQuiet();
    /// <summary>
    /// Reads the bundle reference under the lock, then asks the parallel proc outside the lock
    /// whether that bundle is still in flight.
    /// </summary>
    internal bool HasCurrentStepBundle()
    {
        MachiningParallelProc.StepTaskBundle? bundle;
        lock (_stepBundleLock) bundle = _stepTaskBundle;
        return bundle != null && GetParallelProc().IsInFlight(bundle);
    }
    internal void ArmPump(int count) => GetParallelProc().Arm(count, 2, 0);
    internal void FlushPump() => GetParallelProc().Flush();
    internal int GetPumpCount() => GetParallelProc().GetCount();
    private LooseRunner LooseRunner => _looseRunner;
    internal Action<Exception, int?> GetExceptionReporter() => _reportException;
    public StateActRunner StateActRunner { get; } = new StateActRunner();
    public MachiningVolumeRemovalProc MachiningVolumeRemovalProc { get; }
    public ClStrip ClStrip => _clStrip;
    /// <summary>
    /// The current count of strip poses. Diagnostics use it as the step index to anchor messages
    /// to.
    /// </summary>
    public int ShellThreadStepIndex => ClStrip.StripPosesCount;

    public RapidCutMonitor RapidCutMonitor { get; } = new RapidCutMonitor();

    public OverloadRunFold OverloadRunFold { get; } = new OverloadRunFold();

    public ToolStressHighWater ToolStressHighWater { get; } = new ToolStressHighWater();

    public PlayedUnderTable PlayedUnder { get; } = new PlayedUnderTable();

    /// <summary>
    /// True only when the service has a CsvRunner and the session's InitializedByNcRunner is that
    /// same runner instance. A missing runner gives false.
    /// </summary>
    private static bool IsSessionOwnedByRunner(MachiningSession? machiningSession, IMachiningService? service)
    {
        var runner = service?.CsvRunner;
        if (runner != null)
        {
            return ReferenceEquals(machiningSession?.NcRunnerSessionState?.InitializedByNcRunner, runner);
        }
        return false;
    }

    /// <summary>
    /// Samples the step's physics channels into the overload fold. When Observe reports a finished
    /// run, the inclusive range is passed to InternalStepsRevised. Errors are reported with the
    /// step index, and a failing reporter is swallowed.
    /// </summary>
    internal void ObserveOverloadStep(MachiningStep step)
    {
        try
        {
            var sample = OverloadRunFold.SampleOf(step, StepPhysicsChannelReader);
            if (OverloadRunFold.Observe(in sample, out int runFirst, out int runLast))
            {
                InternalStepsRevised?.Invoke(runFirst, runLast);
            }
        }
        catch (Exception e)
        {
            try
            {
                GetExceptionReporter()?.Invoke(e, step.StepIndex);
            }
            catch
            {
            }
        }
    }

    internal void ObserveToolStress(MachiningStep step)
    {
        try
        {
            // A step without a stress mark leaves the high-water record unchanged.
            if (ToolStressHighWater.MarkOf(step, StepPhysicsChannelReader) is { } mark)
            {
                ToolStressHighWater.Observe(in mark);
            }
        }
        catch (Exception e)
        {
            try
            {
                GetExceptionReporter()?.Invoke(e, step.StepIndex);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Closes any run still open in the fold and announces its range. Errors are reported without a
    /// step index.
    /// </summary>
    internal void FlushOverloadFold()
    {
        try
        {
            if (OverloadRunFold.Flush(out int runFirst, out int runLast))
            {
                InternalStepsRevised?.Invoke(runFirst, runLast);
            }
        }
        catch (Exception e)
        {
            try
            {
                GetExceptionReporter()?.Invoke(e, null);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Always announces the range returned by NoteRapidCutLine, even when no run existed before.
    /// </summary>
    internal void ObserveRapidCut(in RapidCutMonitor.Report report)
    {
        try
        {
            OverloadRunFold.NoteRapidCutLine(report.StepIndex, report.LastTouchedStepIndex, out int runFirst, out int runLast);
            InternalStepsRevised?.Invoke(runFirst, runLast);
        }
        catch (Exception e)
        {
            try
            {
                GetExceptionReporter()?.Invoke(e, report.StepIndex);
            }
            catch
            {
            }
        }
    }

    internal SentenceStore GetAuxStepStore() => _sentenceStore;

    public ToolSectionTouchMonitor ToolSectionTouchMonitor { get; } = new ToolSectionTouchMonitor();

    public PhysicsNoneMonitor PhysicsNoneMonitor { get; } = new PhysicsNoneMonitor();

    public StepPhysicsChannels StepPhysicsChannels { get; } = new StepPhysicsChannels();

    internal ParallelBulkWriter<StepConsignment> GetStepWriter() => _stepWriter;

    private ConcurrentDictionary<int, StepWriteState> StepWriteStates => _stepWriteStates;

    internal int GetStepWriteStateCount() => StepWriteStates.Count;

    /// <summary>
    /// The first state for an index wins via TryAdd. When the other state arrives later, the entry
    /// is removed only if it still holds that opposite value, and the step's consignment is
    /// detached. For example, Dropped then Written removes the entry and clears the consignment. A
    /// repeated Written changes nothing.
    /// </summary>
    internal void RecordStepWrite(int stepIndex, StepWriteState state)
    {
        if (StepWriteStates.TryAdd(stepIndex, state))
        {
            return;
        }

        var other = state == StepWriteState.Written ? StepWriteState.Dropped : StepWriteState.Written;
        if (!StepWriteStates.TryRemove(new KeyValuePair<int, StepWriteState>(stepIndex, other)))
        {
            return;
        }

        ClStrip.GetStripPos(stepIndex, false)?.MachiningStep?.AttachConsignment((StepConsignment?)null);
    }

    private Action? StepLuggageDbResetter
    {
        get => _stepLuggageDbResetter;
        set => _stepLuggageDbResetter = value;
    }

    public void ResetStepLuggageDb(StepDiagnosticProgress? stepDiagnosticProgress, IProgress<IMessage>? messageHost)
    {
        // Reports start and completion around the resetter call. When no resetter was given, only
        // the two messages appear.
        MessageUtil.SystemProgress(
            messageHost,
            StringTable.Machining_Reset_ResettingMillingStepLuggageDatabase(),
            StringTable.Machining_Reset_ResettingMillingStepLuggageDatabase2());
        StepLuggageDbResetter?.Invoke();
        MessageUtil.SystemSuccess(
            messageHost,
            StringTable.Machining_Reset_CompletedMillingStepLuggageDatabase(),
            StringTable.Machining_Reset_CompletedMillingStepLuggageDatabase2());
    }

    public void ResetStateAndClStrip(StepDiagnosticProgress? stepDiagnosticProgress, IProgress<IMessage>? messageHost)
    {
        // The pump is drained and every outstanding task awaited before anything is cleared, so no
        // worker writes into the strip or state while they are being emptied.
        GetParallelProc().DrainAndStop();
        this.WaitAll();

        ToolStressHighWater.Reset();
        ClStrip.Clear(this);
        Volatile.Write(ref _resetStepIndex, -1);
        StepWriteStates.Clear();
        StateActRunner.ResetState();
        _spindleHasTurned = false;

        RapidCutMonitor.Reset();
        OverloadRunFold.Reset();

        PlayedUnder.Reset();
        GetAuxStepStore().Clear();

        ToolSectionTouchMonitor.Reset();
        PhysicsNoneMonitor.Reset();
        StepPhysicsChannels.Clear();
        _stepPhysicsChannelReader?.Invalidate();
        _mcCodeMismatchReported = false;
        _zeroToolLineWarned = false;
        _rapidToolLineWarned = false;
        _axisWithoutTransformerReported = false;

        // Reads the strip count after Clear has run, so the license step count restarts from the
        // cleared strip.
        LicenseCaps.ResetStepCount(ClStrip.StripPosesCount);
        UsageMeter.PlayReset();

        StepRefusal = StepRefusal.None;
        _refusalInfo = null;

        _resolutionCapNoted = false;
        _feedbackInactiveWarned = false;
        var config = Config;
        if (config != null)
        {
            // Unlatches the weekly feedback quota so the next play checks it again.
            config.FeedbackWeekQuotaLatched = false;
        }
        _usagePlayNoted = false;
        _rapidValidationWarned = false;
        _spindleValidationWarned = false;
        ResetSpindleCache();
        ClearToolWarnings();
        ResetOnceWarnings();

        Volatile.Write(ref _sessionWarned, 0);

        MachiningVolumeRemovalProc.ResetForNewPlay();
        // Clears the act log before dropping the bundle; this also clears any pending reset flag.
        ClearActLog();
        // The next read of CurrentStepBundle creates a fresh seed bundle from the ambient and
        // initial spindle temperatures.
        CurrentStepBundle = null;
        _publishedStepCount = -1;
        _publishedStepValues = null;
        _savedEnvFingerprint = null;

        // The luggage database reset runs after all in-memory state is cleared, and taking the
        // pause/abort request comes last.
        ResetStepLuggageDb(stepDiagnosticProgress, messageHost);
        GetParallelProc().TakePauseAbortRequest();
    }

    internal void RaiseStepBuilt(MachiningStep preStep, MachiningStep curStep)
    {
        InternalMachiningStepBuilt?.Invoke(preStep, curStep);
        MachiningStepBuilt?.Invoke(preStep, curStep);
    }

    /// <summary>
    /// Spindle-mount-to-tip length of the equipped tool, or 0 when there is no equipment or tool.
    /// </summary>
    private double TcLength_mm()
    {
        return this.CurrentEquipment?.MachiningTool?.SpindleMountToToolTipLength ?? 0d;
    }

    /// <summary>
    /// Builds the metadata callback handed to GetActMcXyzabcSteps. The callback warns, anchored to
    /// the current step, with the value it received.
    /// </summary>
    private Action<object?> ResultSinkReceiveMetaDate(StepDiagnosticProgress? stepDiagnosticProgress) => md =>
    {
        MessageUtil.ValidationWarning(
            StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null),
            StringTable.Machining_ResultSinkMetaDataMustBeObjectArray(),
            $"{StringTable.Machining_ResultSinkMetaDataMustBeObjectArray_CurrentValue()}{md}");
    };

    /// <summary>
    /// A lazy iterator, so the motion resolution and chain are read when it is enumerated. When
    /// spindle slowdown applies and ActBuilders accepts the contour, the contour is passed through
    /// whole so ProcTypedActs can change the resolution as steps are produced. Otherwise contours
    /// are split into steps, and any other act is yielded unchanged.
    /// </summary>
    public IEnumerable<IAct> ExpandToActMcStep(IAct act, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        if (SpindleSlowdownApplies)
        {
            if ((act is IActMcXyzContour xyzContour && ActBuilders.TryAsXyzContour(xyzContour, out _))
                || (act is IActMcXyzabcContour xyzabcContour && XyzabcMachineTool != null && ActBuilders.TryAsXyzabcContour(xyzabcContour, out _)))
            {
                yield return act;
                yield break;
            }
        }

        if (act is IActMcXyzContour mcXyzContour)
        {
            foreach (var step in mcXyzContour.GetActMcXyzSteps(MachiningMotionResolution))
            {
                yield return step;
            }
            yield break;
        }

        // Xyzabc contours are split only when the chain is an IXyzabcMachineTool. On other chains
        // they fall through and are yielded unchanged.
        if (act is IActMcXyzabcContour mcXyzabcContour && XyzabcMachineTool != null)
        {
            foreach (var step in mcXyzabcContour.GetActMcXyzabcSteps(MachiningMotionResolution, TcLength_mm(), ResultSinkReceiveMetaDate(stepDiagnosticProgress)))
            {
                yield return step;
            }
            yield break;
        }

        yield return act;
    }

    private static string FormatToolText(int? toolId)
    {
        // Builds the tool label from the string-table prefix, the tool id and a suffix, or the
        // unknown-tool text when there is no id.
        return toolId.HasValue
            ? $"{StringTable.Machining_ToolSessionStateTooltipPrefix()}{toolId.GetValueOrDefault()}{StringTable.CachedText110()}"
            : StringTable.Machining_UnknownToolText();
    }

    public void WarnIfCurrentToolFluteMaterialMissing(MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, int? toolId = null)
    {
        // Checks run only with physics enabled, a milling cutter equipped and a session to keep
        // the warned sets.
        if (Config?.EnablePhysics != true)
        {
            return;
        }

        var machiningTool = CurrentEquipment?.MachiningTool;
        if (machiningTool?.Cutter is not MillingCutter cutter)
        {
            return;
        }

        if (machiningSession is null)
        {
            return;
        }

        var toolText = FormatToolText(toolId);

        if (cutter.FluteMaterial is null)
        {
            // A named but unloaded flute material file is reported once per file path. A cutter
            // with no file is reported once per tool instance.
            if (!string.IsNullOrEmpty(cutter.FluteMaterialFile))
            {
                if (machiningSession.WarnedUnreadableMaterialFiles.Add(StringTable.Machining_FluteMaterialFileUnreadableKeyPrefix() + cutter.FluteMaterialFile))
                {
                    MessageUtil.ConfigurationWarningFmt(
                        StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null),
                        StringTable.Machining_FluteMaterialFileUnreadable(),
                        FormattableStringFactory.Create(StringTable.Machining_FluteMaterialFileUnreadableFormat(), cutter.FluteMaterialFile, toolText));
                }
            }
            else if (machiningSession.WarnedFluteMaterialMissingTools.Add(machiningTool))
            {
                MessageUtil.ConfigurationWarningFmt(
                    StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null),
                    StringTable.Machining_FluteMaterialMissing(),
                    FormattableStringFactory.Create(StringTable.Machining_FluteMaterialMissingFormat(), toolText));
            }
        }

        // An unloaded shank file is reported once per path. A missing shank with no file is
        // reported only when the flute material exists or the cutter is InsertEnd, and once per
        // tool.
        if (cutter.ShankMaterial is null && !string.IsNullOrEmpty(cutter.ShankMaterialFile)
            && machiningSession.WarnedUnreadableMaterialFiles.Add(StringTable.Machining_ShankMaterialFileUnreadableKeyPrefix() + cutter.ShankMaterialFile))
        {
            MessageUtil.ConfigurationWarningFmt(
                StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null),
                StringTable.Machining_ShankMaterialFileUnreadable(),
                FormattableStringFactory.Create(StringTable.Machining_ShankMaterialFileUnreadableFormat(), cutter.ShankMaterialFile, toolText));
        }
        if (cutter.ShankMaterial is null && string.IsNullOrEmpty(cutter.ShankMaterialFile)
            && (cutter.FluteMaterial is not null || cutter.IntegralMode == MillingCutter.IntegralModeEnum.InsertEnd)
            && machiningSession.WarnedShankMaterialMissingTools.Add(machiningTool))
        {
            MessageUtil.ConfigurationWarningFmt(
                StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null),
                StringTable.Machining_ShankMaterialMissing(),
                FormattableStringFactory.Create(StringTable.Machining_ShankMaterialMissingFormat(), toolText));
        }
    }

    /// <summary>
    /// Warns once per tool instance per session when physics is on and the milling tool reports
    /// zero flutes.
    /// </summary>
    public void WarnIfCurrentToolFluteCountZero(MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, int? toolId = null)
    {
        if (Config?.EnablePhysics != true)
        {
            return;
        }

        var machiningTool = CurrentEquipment?.MachiningTool;
        if (machiningTool?.Cutter is not MillingCutter)
        {
            return;
        }

        if (((IGetFluteNum)machiningTool).GetFluteNum() != 0)
        {
            return;
        }

        // A null session yields null here, which is not true, so nothing is reported without a
        // session.
        if (machiningSession?.WarnedFluteCountZeroTools.Add(machiningTool) != true)
        {
            return;
        }

        var note = FormatToolText(toolId);
        var source = StringTable.Machining_FluteCountZero_WarningText() + note + StringTable.Machining_FluteCountZero_WarningText2();
        MessageUtil.ConfigurationWarning(
            StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null),
            StringTable.Machining_FluteCountZero(),
            source);
    }

    /// <summary>
    /// Unlike the other checks, this one runs without the physics gate. It reports once per tool
    /// when the shaper profile has any issues.
    /// </summary>
    public void WarnIfCurrentToolShaperProfileInconsistent(MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, int? toolId = null)
    {
        var machiningTool = CurrentEquipment?.MachiningTool;
        if (machiningTool?.Cutter is not MillingCutter cutter)
        {
            return;
        }

        if (cutter.GetShaperProfileIssues().Count == 0)
        {
            return;
        }

        if (machiningSession?.WarnedShaperProfileTools.Add(machiningTool) != true)
        {
            return;
        }

        var note = FormatToolText(toolId);
        cutter.ReportShaperProfileIssues(StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null), StringTable.Machining_ToolSessionStatePrefix() + note);
    }

    /// <summary>
    /// Runs only when a cloud token provider is set and the cutter's shaper profile is an
    /// AptProfile that does not refuse geometry.
    /// </summary>
    public void WarnIfCurrentToolStickConvexUnavailable(
        MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, int? toolId = null)
    {
        if (InitStickConvex.CloudTokenProvider == null)
        {
            return;
        }

        var machiningTool = CurrentEquipment?.MachiningTool;
        if (machiningTool?.Cutter is not MillingCutter cutter || cutter.ShaperProfile is not AptProfile profile)
        {
            return;
        }

        if (profile.RefusesGeometry)
        {
            return;
        }

        // The convex is disposed on return. An error is raised only when no convex was built and a
        // warning text came back, once per tool.
        using var convex = profile.GetInitStickConvex(out var warning);
        if (convex != null || warning == null)
        {
            return;
        }

        if (machiningSession?.WarnedStickConvexTools.Add(machiningTool) != true)
        {
            return;
        }

        var note = FormatToolText(toolId);
        MessageUtil.ConfigurationErrorFmt(
            StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null),
            StringTable.Machining_StickConvex_Unavailable(),
            FormattableStringFactory.Create(StringTable.Machining_StickConvex_UnavailableFormat(), note, warning));
    }

    public void WarnIfCurrentToolCutterGeometryUnreasonable(
        MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, int? toolId = null)
    {
        WarnCutterGeometryWith(machiningSession, stepDiagnosticProgress, CurrentEquipment?.MachiningTool, toolId, silent: false);
    }

    /// <summary>
    /// In silent mode an exception from the check ends the call quietly, except
    /// OutOfMemoryException. Findings are deduplicated per tool label by their id and notification,
    /// so a changed finding for the same tool is reported again.
    /// </summary>
    private void WarnCutterGeometryWith(MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, IMachiningTool? machiningTool, int? toolId, bool silent)
    {
        if (Config?.EnablePhysics != true)
        {
            return;
        }
        if (machiningSession is null)
        {
            return;
        }
        if (machiningTool?.Cutter is not MillingCutter cutter)
        {
            return;
        }

        if (!toolId.HasValue)
        {
            // A tool id is used only when the house maps the present tool id to this exact tool
            // instance.
            toolId = TryGetPresentToolId(machiningTool);
        }
        var key = FormatToolText(toolId);
        IMessage? finding;
        try
        {
            finding = ReportCutterGeometryFinding(cutter, key);
        }
        catch (Exception e) when (silent && e is not OutOfMemoryException)
        {
            return;
        }
        if (finding is null)
        {
            return;
        }

        var findingTuple = (finding.GetId(), finding.GetNotification());
        if (machiningSession.WarnedCutterGeometryFindings.TryGetValue(key, out var reported)
            && reported.Item1 == findingTuple.Item1 && reported.Item2 == findingTuple.Item2)
        {
            return;
        }
        // Recorded even when there is no progress to report to, so the same finding is not
        // reported on a later call.
        machiningSession.WarnedCutterGeometryFindings[key] = findingTuple;

        if (stepDiagnosticProgress != null)
        {
            StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null)?.Report(finding);
        }
    }

    /// <summary>
    /// The first upper-beam geometry issue is returned when there is one. Otherwise a shank warning
    /// is built only when the shank has no polygon, the no-list reason is not Density, and the
    /// shank material has thermal constants. Null means no finding.
    /// </summary>
    internal static IMessage? ReportCutterGeometryFinding(MillingCutter cutter, string key)
    {
        if (cutter.ShaperProfileRefusesGeometry)
        {
            return null;
        }
        var collector = new MessageCollector();
        if (cutter.ReportUpperBeamGeometryIssues(collector, StringTable.Machining_ToolSessionStatePrefix() + key) > 0)
        {
            return collector.Messages[0];
        }
        var shank = cutter.GetShankMassShape();
        if (shank.GetPoly() != null || shank.GetNoListReason() == ShankThermalNoListReason.Density || !(cutter.ShankMaterial?.HasThermalConstants ?? false))
        {
            return null;
        }
        MessageUtil.ConfigurationWarningFmt(
            collector,
            StringTable.Machining_ShankCannotMakeBeams(),
            FormattableStringFactory.Create(StringTable.Machining_ShankCannotMakeBeamsFormat(), key));
        return collector.Messages[0];
    }

    public void WarnIfCurrentToolShankMassOutsideShapeRange(
        MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, int? toolId = null)
    {
        WarnShankMassShapeRangeWith(machiningSession, stepDiagnosticProgress, CurrentEquipment?.MachiningTool, toolId, silent: false);
    }

    /// <summary>
    /// Deduplicates by tool label against the whole (flag, mass, lower, upper) tuple, so any
    /// changed value is reported again. Silent mode swallows exceptions from the shape query except
    /// OutOfMemoryException.
    /// </summary>
    private void WarnShankMassShapeRangeWith(MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, IMachiningTool? machiningTool, int? toolId, bool silent)
    {
        if (Config?.EnablePhysics != true)
        {
            return;
        }
        if (machiningSession is null)
        {
            return;
        }
        if (machiningTool?.Cutter is not MillingCutter cutter)
        {
            return;
        }

        bool hasShape;
        bool shapeFlag;
        double mass, lower, upper;
        try
        {
            hasShape = cutter.TryGetShankMassShape(out shapeFlag, out mass, out lower, out upper);
        }
        catch (Exception e) when (silent && e is not OutOfMemoryException)
        {
            return;
        }
        if (!hasShape)
        {
            return;
        }

        if (!toolId.HasValue)
        {
            toolId = TryGetPresentToolId(machiningTool);
        }
        var key = FormatToolText(toolId);
        var outcome = (shapeFlag, mass, lower, upper);
        if (machiningSession.WarnedShankMassShapeIssues.TryGetValue(key, out var reported)
            && reported == outcome)
        {
            return;
        }
        machiningSession.WarnedShankMassShapeIssues[key] = outcome;

        // With no step progress, a null sink is passed on instead of anchoring.
        MillingCutter.ReportShankMassShapeWarning(
            stepDiagnosticProgress is null ? null : StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null),
            shapeFlag, mass, lower, upper, StringTable.Machining_ToolSessionStatePrefix() + key);
    }

    /// <summary>
    /// Returns StateActRunner's tool id only when the house maps it to this exact instance;
    /// otherwise null.
    /// </summary>
    private int? TryGetPresentToolId(IMachiningTool? machiningTool)
    {
        if (machiningTool == null)
        {
            return null;
        }
        int toolId = StateActRunner.ToolId;
        var house = MachiningToolHouse;
        if (house != null && house.TryGetValue(toolId, out var found) && ReferenceEquals(found, machiningTool))
        {
            return toolId;
        }
        return null;
    }

    /// <summary>
    /// Runs the thermal check, then the geometry and shank-mass checks in silent mode. The house
    /// entry for the current tool id is preferred over the equipped tool.
    /// </summary>
    public void WarnOfEquippedToolAtPlayStart(MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        WarnIfThermalConstantsUnreasonable(machiningSession, stepDiagnosticProgress);
        var machiningTool = CurrentEquipment?.MachiningTool;
        if (machiningTool != null)
        {
            var house = MachiningToolHouse;
            if (house != null && house.TryGetValue(StateActRunner.ToolId, out var houseTool) && houseTool != null)
            {
                machiningTool = houseTool;
            }
        }
        WarnCutterGeometryWith(machiningSession, stepDiagnosticProgress, machiningTool, null, silent: true);
        WarnShankMassShapeRangeWith(machiningSession, stepDiagnosticProgress, machiningTool, null, silent: true);
    }

    /// <summary>
    /// Cutter materials are checked only when UsesClUpd accepts the equipped tool. The workpiece
    /// material is checked even without a cutter.
    /// </summary>
    public void WarnIfThermalConstantsUnreasonable(MachiningSession? machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, int? toolId = null)
    {
        if (Config?.EnablePhysics != true)
        {
            return;
        }
        if (machiningSession is null)
        {
            return;
        }
        var equipment = CurrentEquipment;
        var machiningTool = equipment?.MachiningTool;
        var cutter = MachiningParallelProc.UsesClUpd(machiningTool) ? (MillingCutter)machiningTool!.Cutter! : null;
        if (!toolId.HasValue && cutter != null)
        {
            toolId = TryGetPresentToolId(machiningTool);
        }
        var text = FormatToolText(toolId);
        // Cutter groups are reported to the step-anchored sink, and the workpiece material to the
        // session's ShellProgress.
        ReportCoatingThermalIssues(
            cutter,
            text,
            equipment?.Workpiece,
            stepDiagnosticProgress != null ? StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, null) : null,
            machiningSession.ShellProgress,
            machiningSession.WarnedThermalConstantMaterials);
    }

    /// <summary>
    /// Groups materials by content key, so a material shared by several roles is checked once with
    /// all its roles joined. Coatings and flute are resettable roles, which enables the wear-curve
    /// check, and shank is not. For example, a flute sharing coating 0's material forms one group
    /// with roles coating 0 and flute. Returns the number of issues reported.
    /// </summary>
    internal static int ReportCoatingThermalIssues(
        MillingCutter? cutter,
        string toolKeyText,
        Workpiece? workpiece,
        IProgress<IMessage>? shellProgress,
        IProgress<IMessage>? subscriberProgress,
        HashSet<(string Key, (string Context, double Elongation, double Stretch, double Heat, bool Singular) Values)> reported)
    {
        var groups = new List<(IStructureMaterial Material, List<string> Roles, List<string> ResetRoles, string? ContextFile)>();
        if (cutter != null)
        {
            var coatings = cutter.CoatingLayerList;
            for (int i = 0; i < (coatings?.Count ?? 0); i++)
            {
                var material = coatings![i]?.Material;
                Record(material, $"{StringTable.Machining_ThermalSpringConstantCoatingRolePrefix()}{i}{StringTable.Machining_ThermalSpringConstantCoatingRoleSuffix()}", null, true);
            }
            Record(cutter.FluteMaterial, StringTable.Machining_ThermalSpringConstantRole_Flute(), cutter.FluteMaterialFile, true);
            Record(cutter.ShankMaterial, StringTable.Machining_ThermalSpringConstantRole_Shank(), cutter.ShankMaterialFile, false);
        }

        var count = 0;
        foreach (var group in groups)
        {
            count += WarnOneThermalConstantGroup(
                toolKeyText,
                group.Material,
                string.Join(StringTable.CachedText96(), group.Roles.Select(role => StringTable.Machining_ThermalSpringConstantRolePrefix() + role)),
                string.Join(StringTable.CachedText96(), group.ResetRoles.Select(role => StringTable.Machining_ThermalSpringConstantRolePrefix() + role)),
                MaterialThermalConstantCheck.DescribeContext(toolKeyText, group.ContextFile),
                shellProgress,
                reported);
        }

        var workpieceMaterial = workpiece?.WorkpieceMaterial;
        if (workpieceMaterial != null)
        {
            count += WarnOneThermalConstantGroup(
                StringTable.Machining_ThermalSpringConstantWorkpieceKey(),
                workpieceMaterial,
                StringTable.Machining_ThermalSpringConstantWorkpieceRole(),
                null,
                MaterialThermalConstantCheck.DescribeContext(null, workpiece!.WorkpieceMaterialFile),
                subscriberProgress,
                reported);
        }
        return count;

        // Adds a role to the group with the same content key, or starts a new group. The first
        // non-empty context file seen for a group is kept.
        void Record(IStructureMaterial? material, string role, string? contextFile, bool resettable)
        {
            if (material is null)
            {
                return;
            }
            var key = MaterialThermalConstantCheck.GetContentKey(material);
            var index = groups.FindIndex(entry => MaterialThermalConstantCheck.GetContentKey(entry.Material).Equals(key));
            if (index < 0)
            {
                var resetRoles = new List<string>();
                if (resettable)
                {
                    resetRoles.Add(role);
                }
                groups.Add((material, new List<string> { role }, resetRoles, contextFile));
                return;
            }
            groups[index].Roles.Add(role);
            if (resettable)
            {
                groups[index].ResetRoles.Add(role);
            }
            if (string.IsNullOrEmpty(groups[index].ContextFile) && !string.IsNullOrEmpty(contextFile))
            {
                groups[index] = (groups[index].Material, groups[index].Roles, groups[index].ResetRoles, contextFile);
            }
        }
    }

    /// <summary>
    /// Deduplicates by tool label and material content key. The key is stored only when something
    /// was reported, so a material with no issues is checked again on every call. Returns the issue
    /// count.
    /// </summary>
    private static int WarnOneThermalConstantGroup(
        string toolKeyText,
        IStructureMaterial material,
        string roleText,
        string? resetRoleText,
        string? context,
        IProgress<IMessage>? shellProgress,
        HashSet<(string Key, (string Context, double Elongation, double Stretch, double Heat, bool Singular) Values)> reported)
    {
        var dedupKey = (toolKeyText, MaterialThermalConstantCheck.GetContentKey(material));
        if (reported.Contains(dedupKey))
        {
            return 0;
        }

        var count = MaterialThermalConstantCheck.ReportThermalConstantIssues(material, roleText, shellProgress, context);
        // The wear-curve check needs a CutterMaterial and at least one resettable role.
        if (material is CutterMaterial cutterMaterial && !string.IsNullOrEmpty(resetRoleText))
        {
            count += MaterialThermalConstantCheck.ReportWearCurvesNotGiven(cutterMaterial, resetRoleText, shellProgress, context);
        }
        if (count > 0)
        {
            reported.Add(dedupKey);
        }
        return count;
    }

    /// <summary>
    /// Rejections are cached by script text; the string-table text stands in for null text.
    /// Accepted scripts are created and checked again on every call, and compile errors throw. A
    /// cached rejection is reported again without recompiling, and null is returned so the caller
    /// runs nothing.
    /// </summary>
    private Task? RunCsScriptAct(ActLineCsScript act, ISessionShell shell, IMachiningService service, ISentenceCarrier? carrier, CancellationToken cancellationToken, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string cacheKey = act.ScriptText ?? StringTable.CachedText17();
        if (!_scriptRejectionCache.TryGetValue(cacheKey, out var subjects))
        {
            var script = CSharpScript.Create(ScriptRenameBridge.Apply(act.ScriptText), shell.ScriptOptions, shell.GetType());
            var check = NormalScriptCheck.Check(script, cancellationToken);
            if (check.CompileErrors.Count > 0)
            {
                throw check.ToCompilationError();
            }
            if (check.Rejections.Count == 0)
            {
                return script.RunAsync(shell, cancellationToken);
            }
            // At the cap the cache is emptied completely before the new entry is added.
            if (_scriptRejectionCache.Count >= MaxScriptRejectionCacheEntries)
            {
                _scriptRejectionCache.Clear();
            }
            _scriptRejectionCache[cacheKey] = subjects = string.Join(StringTable.CachedText96(), check.Rejections.Select(rejection => rejection.Subject).Distinct());
        }
        MessageUtil.ConfigurationErrorFmt(
            GetDiagnosticSink(service, carrier, stepDiagnosticProgress),
            StringTable.Machining_ScriptRejected(),
            FormattableStringFactory.Create(StringTable.Machining_ScriptRejectedFormat(), GetSourceFilePath(carrier), subjects));
        return null;
    }

    private IProgress<IMessage>? GetDiagnosticSink(IMachiningService service, ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        // Prefers the service's NC diagnostic sink for the carrier and falls back to the current
        // step's anchor.
        return service.NcDiagnosticProgress?.AsMessageSink(carrier) ?? StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier);
    }

    private static string GetSourceFilePath(ISentenceCarrier? carrier)
    {
        string? path = carrier?.GetSentence()?.FirstIndexedFileLine?.FilePath;
        if (string.IsNullOrEmpty(path))
        {
            return StringTable.Machining_UnknownScriptFile();
        }
        return path;
    }

    /// <summary>
    /// Runs only when the step result task completes successfully. It scans steps firstIndex
    /// through lastIndex inclusive, stops at the first touched one, and anchors the warning at
    /// lastIndex. The scan runs on the continuation's thread, after the caller has returned.
    /// </summary>
    private void WarnIfTouchedAfter(MachiningParallelProc.StepTaskBundle? bundle, int firstIndex, int lastIndex, int stepIndex, ISentenceCarrier? source, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        if (stepDiagnosticProgress == null || bundle == null)
        {
            return;
        }
        var strip = ClStrip;
        if (strip == null)
        {
            return;
        }
        bundle.GetStepResultTask()?.ContinueWith(_ =>
        {
            bool touched = false;
            for (int i = firstIndex; !touched && i <= lastIndex; i++)
            {
                touched = strip.GetStripPos(i, false)?.MachiningStep?.IsTouched ?? false;
            }
            if (!touched)
            {
                return;
            }
            MessageUtil.ValidationWarningFmt(
                StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, lastIndex, source),
                StringTable.Machining_TouchedDuringRetract(),
                FormattableStringFactory.Create(StringTable.Machining_TouchedDuringRetractFormat(), stepIndex));
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    private void ReportActUnsupportedByChain(IAct act, ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        // Reported once until UpdateByMachiningChain clears the flag.
        if (_actUnsupportedByChainReported)
        {
            return;
        }
        _actUnsupportedByChainReported = true;
        MessageUtil.ConfigurationErrorFmt(
            StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier),
            StringTable.Machining_ActNotSupportedByChain(),
            FormattableStringFactory.Create(
                StringTable.Machining_ActNotSupportedByChainFormat(),
                act.GetType().Name,
                StringTable.Machining_ActNotSupportedByChainHint(),
                CurrentEquipment?.GetMachiningChain()?.GetType().Name ?? StringTable.Machining_NullChainTypeName()));
    }

    /// <summary>
    /// Returns true without touching the device when there is no tool tip. With no workpiece the
    /// chain is reported missing. With no geometry anchor the anchors are reported. Without a
    /// program-zero anchor, the anchors count as connected when the assembly resolves a matrix from
    /// the geometry anchor to the tool tip. Otherwise the device is tried.
    /// </summary>
    private bool TrySetProgramCl(ClMillingDevice device, dvec3d_t cl, ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        var equipment = CurrentEquipment;
        var workpiece = equipment?.Workpiece;
        var toolTip = equipment?.MachiningTool?.ToolTip;
        if (toolTip == null)
        {
            return true;
        }
        bool anchorsConnected;
        if (workpiece == null)
        {
            anchorsConnected = false;
        }
        else if (workpiece.GeomAnchor == null)
        {
            anchorsConnected = true;
        }
        else if (workpiece.ProgramZeroAnchor == null)
        {
            anchorsConnected = equipment!.Asmb.TryGetMat4d(workpiece.GeomAnchor, toolTip, out _);
        }
        else
        {
            if (device.TrySetCl(cl, out var leg))
            {
                return true;
            }
            // A leg of None means the device could not resolve which leg failed, so this throws
            // instead of reporting.
            if (leg == ClDeviceLeg.None)
            {
                throw new InvalidOperationException(
                    $"{StringTable.Machining_ClDeviceLegUnresolvedPrefix()}{device.MainAsmb?.Name}{StringTable.Machining_ClDeviceLegUnresolvedMiddle()}{StringTable.Machining_ClDeviceLegUnresolvedHint()}{StringTable.Machining_ClDeviceLegUnresolvedSuffix()}");
            }
            // Only a table-mount-to-program-zero failure with a resolvable anchor-to-tip matrix is
            // blamed on the workpiece anchors.
            anchorsConnected = leg == ClDeviceLeg.TableMountToProgramZero && equipment!.Asmb.TryGetMat4d(workpiece.GeomAnchor, toolTip, out _);
        }
        if (anchorsConnected)
        {
            ReportWorkpieceAnchors(carrier, stepDiagnosticProgress);
        }
        else
        {
            ReportMissingChain(carrier, stepDiagnosticProgress);
        }
        // Every false return clears the volume-removal cache.
        MachiningVolumeRemovalProc.ClearCache();
        return false;
    }

    /// <summary>
    /// Copies the modeled spindle angle to the transformer only while the spindle is not turning,
    /// and only when the two differ.
    /// </summary>
    private void SyncSpindleAngle(IXyzabcMachineTool machineTool)
    {
        if (StateActRunner.IsSpindleTurning)
        {
            return;
        }
        var spindle = machineTool.GetSpindleTransformer();
        if (spindle != null && spindle.Angle_rad != StateActRunner.SpindleAngle_rad)
        {
            spindle.Angle_rad = StateActRunner.SpindleAngle_rad;
        }
    }

    private void ReportActUnsupportedByXyz(IAct act, ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        if (_actUnsupportedByXyzReported)
        {
            return;
        }
        _actUnsupportedByXyzReported = true;
        MessageUtil.ConfigurationErrorFmt(
            StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier),
            StringTable.Machining_ActNotSupportedByXyzabc(),
            FormattableStringFactory.Create(
                StringTable.Machining_ActNotSupportedByXyzabcFormat(),
                act.GetType().Name,
                StringTable.Machining_ActNotSupportedByXyzabcHint(),
                CurrentEquipment?.GetMachiningChain()?.GetType().Name ?? StringTable.Machining_NullChainTypeName()));
    }

    /// <summary>
    /// Reports once, and only when some axis has a nonzero, non-NaN offset but no transformer. The
    /// moved list names those axes, and the missing list names every axis without a transformer.
    /// The flag is set even when there is no progress to report to.
    /// </summary>
    private void ReportAxisWithoutTransformer(IXyzabcMachineTool machineTool, vec3d_t offset, ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        if (_axisWithoutTransformerReported)
        {
            return;
        }
        var axes = (IXyzabcAxes)machineTool;
        bool x = IsNonZero(offset.X) && axes.GetTransformerX() == null;
        bool y = IsNonZero(offset.Y) && axes.GetTransformerY() == null;
        bool z = IsNonZero(offset.Z) && axes.GetTransformerZ() == null;
        if (!x && !y && !z)
        {
            return;
        }
        _axisWithoutTransformerReported = true;
        string movedAxes = JoinAxisNames(x, y, z);
        string missingAxes = JoinAxisNames(axes.GetTransformerX() == null, axes.GetTransformerY() == null, axes.GetTransformerZ() == null);
        var fileLine = carrier?.GetSentence()?.FirstIndexedFileLine;
        string lineNo = fileLine?.LineNo.ToString(CultureInfo.InvariantCulture) ?? StringTable.Machining_UnknownLineText();
        string filePath = fileLine?.FilePath ?? StringTable.Machining_UnknownLineText();
        if (stepDiagnosticProgress != null)
        {
            MessageUtil.ConfigurationErrorFmt(
                StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier),
                StringTable.Machining_McAxisWithoutTransformer(),
                FormattableStringFactory.Create(StringTable.Machining_McAxisWithoutTransformerFormat(), lineNo, filePath, movedAxes, missingAxes));
        }
    }

    /// <summary>
    /// NaN counts as zero, so a NaN offset never triggers the axis report.
    /// </summary>
    private static bool IsNonZero(double value)
    {
        return value != 0d && !double.IsNaN(value);
    }

    private static string JoinAxisNames(bool x, bool y, bool z)
    {
        return string.Join(
            StringTable.CachedText96(),
            new[] { x ? StringTable.CachedText152() : null, y ? StringTable.CachedText153() : null, z ? StringTable.CachedText154() : null }
                .Where(name => name != null));
    }

    /// <summary>
    /// The flag is set before the chain check, so a call made with no chain uses up the single
    /// report.
    /// </summary>
    internal void ReportMissingChain(ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        if (_missingChainReported)
        {
            return;
        }
        _missingChainReported = true;
        var equipment = CurrentEquipment;
        var chain = equipment?.GetMachiningChain();
        if (chain == null)
        {
            return;
        }
        if (stepDiagnosticProgress != null)
        {
            MessageUtil.ConfigurationErrorFmt(
                StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier),
                StringTable.Machining_ToolTipToWorkpieceUnresolved(),
                FormattableStringFactory.Create(
                    StringTable.Machining_ToolTipToWorkpieceUnresolvedFormat(),
                    equipment!.MachiningTool?.ToolTip?.Name,
                    equipment.Workpiece?.GeomAnchor?.Name,
                    chain.GetType().Name));
        }
    }

    /// <summary>
    /// Warns once, for a non-rapid move while tool 0 is selected.
    /// </summary>
    internal void WarnZeroToolLine(ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        if (_zeroToolLineWarned)
        {
            return;
        }
        if (StateActRunner.IsRapid)
        {
            return;
        }
        if (StateActRunner.ToolId != 0)
        {
            return;
        }
        _zeroToolLineWarned = true;
        var fileLine = carrier?.GetSentence()?.FirstIndexedFileLine;
        string lineNo = fileLine?.LineNo.ToString(CultureInfo.InvariantCulture) ?? StringTable.Machining_UnknownLineText();
        string filePath = fileLine?.FilePath ?? StringTable.Machining_UnknownLineText();
        if (stepDiagnosticProgress != null)
        {
            MessageUtil.ConfigurationWarningFmt(
                StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier),
                StringTable.Machining_ZeroToolFeed(),
                FormattableStringFactory.Create(StringTable.Machining_ZeroToolFeedFormat(), lineNo, filePath));
        }
    }

    /// <summary>
    /// Warns once for the first rapid move checked, naming the current tool id.
    /// </summary>
    internal void WarnRapidToolLine(ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        if (_rapidToolLineWarned)
        {
            return;
        }
        if (!StateActRunner.IsRapid)
        {
            return;
        }
        _rapidToolLineWarned = true;
        var fileLine = carrier?.GetSentence()?.FirstIndexedFileLine;
        string lineNo = fileLine?.LineNo.ToString(CultureInfo.InvariantCulture) ?? StringTable.Machining_UnknownLineText();
        string filePath = fileLine?.FilePath ?? StringTable.Machining_UnknownLineText();
        if (stepDiagnosticProgress != null)
        {
            MessageUtil.ConfigurationWarningFmt(
                StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier),
                StringTable.Machining_RapidToolLine(),
                FormattableStringFactory.Create(StringTable.Machining_RapidToolLineFormat(), StateActRunner.ToolId, lineNo, filePath));
        }
    }

    /// <summary>
    /// Reports once until ResetMcCheck or a chain update clears the flag. The text lists only axes
    /// whose transformer is present.
    /// </summary>
    internal void ReportMcCodeMismatch(double[]? mcValues, ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        if (_mcCodeMismatchReported)
        {
            return;
        }
        _mcCodeMismatchReported = true;
        var chain = CurrentEquipment?.GetMachiningChain();
        string[]? mcCodes = chain?.McCodes;
        bool[]? transformerPresent = chain?.McTransformers?.Select(transformer => transformer != null).ToArray();
        string text = FormatMcValues(mcCodes, transformerPresent, mcValues);
        if (stepDiagnosticProgress != null)
        {
            MessageUtil.ValidationErrorFmt(
                StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier),
                StringTable.Machining_McCodeMismatch(),
                FormattableStringFactory.Create(StringTable.Machining_McCodeMismatchFormat(), text));
        }
    }

    /// <summary>
    /// An entry is skipped only when a flag exists for that index and is false. The code text falls
    /// back to the index number. For example, codes [A, B], flags [true, false] and values [1, 2]
    /// yield a single entry for A.
    /// </summary>
    internal static string FormatMcValues(string[]? mcCodes, bool[]? transformerPresent, double[]? mcValues)
    {
        if (mcValues == null)
        {
            return StringTable.Machining_NoMcValues();
        }
        var culture = CultureInfo.InvariantCulture;
        var entries = new List<string>(mcValues.Length);
        for (int i = 0; i < mcValues.Length; i++)
        {
            if (transformerPresent == null || i >= transformerPresent.Length || transformerPresent[i])
            {
                string code = mcCodes != null && i < mcCodes.Length && mcCodes[i] != null ? mcCodes[i] : i.ToString(culture);
                entries.Add(code + StringTable.Machining_McValueSeparator() + mcValues[i].ToString(StringTable.Machining_McValueFormat(), culture));
            }
        }
        if (entries.Count != 0)
        {
            return string.Join(StringTable.CachedText96(), entries);
        }
        return StringTable.Machining_NoMcValues();
    }

    internal void ResetMcCheck()
    {
        _mcCodeMismatchReported = false;
    }

    public StepRefusal StepRefusal { get; private set; }

    public bool StepRefused => StepRefusal != StepRefusal.None;

    public bool StepCapReached => StepRefusal == StepRefusal.CapReached;

    public bool IsPipelineDead => GetParallelProc().IsDead();

    /// <summary>
    /// An unverified hint with the verified quota kind produces the verified-session-cap refusal,
    /// whose target is the cap or, when the cap is 0, the unverified text. Otherwise the plain
    /// step-cap key is used.
    /// </summary>
    internal void RefuseAtCap(IProgress<IMessage>? progress)
    {
        var hint = LeaseSource.CloudStepHint;
        int stepCap = LicenseCaps.StepCap;
        RefusalInfo info;
        if (hint != null && hint.Verified == false && hint.QuotaKind == StringTable.License_QuotaKindVerified())
        {
            info = new RefusalInfo(
                StringTable.License_VerifiedSessionCapKey(),
                stepCap,
                hint.VerifiedSessionCap == 0u ? StringTable.License_UnverifiedSessionCap() : hint.VerifiedSessionCap.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            info = new RefusalInfo(StringTable.License_StepCapReachedKey(), stepCap);
        }
        Refuse(StepRefusal.CapReached, progress, info);
    }

    internal void RefuseOnLeaseExpired(IProgress<IMessage>? progress)
    {
        string? stopReason = LeaseSource.StopReason;
        // A null stop reason or the expired reason means LeaseExpired. Any other reason becomes
        // LeaseStopped and carries the reason text.
        if (stopReason == null || stopReason == StringTable.License_StopReasonExpired())
        {
            Refuse(StepRefusal.LeaseExpired, progress, new RefusalInfo(StringTable.License_LeaseExpiredKey()));
            return;
        }
        Refuse(StepRefusal.LeaseStopped, progress, new RefusalInfo(StringTable.License_LeaseStoppedKey(), Source: stopReason));
    }

    internal void RefuseOnQuotaExhausted(IProgress<IMessage>? progress)
    {
        var hint = LeaseSource.CloudStepHint;
        // QuotaExhausted is used only when a hint exists with a zero balance. The quota kind then
        // selects the refill or weekly details.
        if (hint == null || hint.Balance != 0L)
        {
            Refuse(StepRefusal.LeaseStepsExhausted, progress, new RefusalInfo(StringTable.License_LeaseStepsExhaustedKey()));
            return;
        }
        RefusalInfo info;
        var quotaKind = hint.QuotaKind;
        if (quotaKind == StringTable.License_QuotaKindRefill())
        {
            info = new RefusalInfo(StringTable.License_QuotaRefillKey(), CapValue: hint.Cap, Used: hint.RefillNextSteps, ResetUtc: hint.RefillNextUtc);
        }
        else if (quotaKind == StringTable.License_QuotaKindVerified())
        {
            info = new RefusalInfo(StringTable.License_VerifiedWeekQuotaKey(), CapValue: hint.Cap, Remaining: hint.VerifiedWeekCap);
        }
        else
        {
            info = new RefusalInfo(StringTable.License_LeaseStepsExhaustedKey());
        }
        Refuse(StepRefusal.QuotaExhausted, progress, info);
    }

    private void Refuse(StepRefusal refusal, IProgress<IMessage>? progress, RefusalInfo info)
    {
        // Repeating the current refusal does nothing, so each refusal is reported once when it
        // begins. A different refusal replaces it and is reported.
        if (StepRefusal == refusal)
        {
            return;
        }
        StepRefusal = refusal;
        _refusalInfo = info;
        ReportRefusal(progress);
    }

    internal void ApplyCurrentLeaseState(IProgress<IMessage>? progress)
    {
        ApplyLeaseStateAndSteps(progress, LeaseSource.State, LicenseCaps.LeaseStepsLeft);
    }

    internal void ApplyLeaseStateOnly(IProgress<IMessage>? progress, LeaseState leaseState)
    {
        ApplyLeaseStateAndSteps(progress, leaseState, LicenseCaps.LeaseStepsLeft);
    }

    /// <summary>
    /// Reports the stored refusal again if it still holds for the given lease state and steps left;
    /// otherwise clears it without a message.
    /// </summary>
    internal void ApplyLeaseStateAndSteps(IProgress<IMessage>? progress, LeaseState leaseState, long leaseStepsLeft)
    {
        if (!IsRefusalStillValid(StepRefusal, leaseState, leaseStepsLeft))
        {
            ClearRefusal();
            return;
        }
        ReportRefusal(progress);
    }

    /// <summary>
    /// None is never valid and CapReached always stays. Step and quota exhaustion stay only while
    /// exactly 0 steps are left. Every other refusal stays only while the lease state is Expired.
    /// </summary>
    private static bool IsRefusalStillValid(StepRefusal refusal, LeaseState leaseState, long leaseStepsLeft)
    {
        switch (refusal)
        {
            case StepRefusal.None:
                return false;
            case StepRefusal.CapReached:
                return true;
            case StepRefusal.LeaseStepsExhausted:
            case StepRefusal.QuotaExhausted:
                return leaseStepsLeft == 0L;
            default:
                return leaseState == LeaseState.Expired;
        }
    }

    /// <summary>
    /// Silent when there is no refusal info or no progress. Each key selects its own message and
    /// format arguments.
    /// </summary>
    private void ReportRefusal(IProgress<IMessage>? progress)
    {
        var info = _refusalInfo;
        string? key = info?.Key;
        if (key == null || progress == null)
        {
            return;
        }
        if (key == StringTable.License_StepCapReachedKey())
        {
            MessageUtil.ConfigurationErrorFmt(progress, key, FormattableStringFactory.Create(StringTable.License_StepCapReachedFormat(), info!.Level));
        }
        else if (key == StringTable.License_VerifiedSessionCapKey())
        {
            MessageUtil.ConfigurationErrorFmt(progress, key, FormattableStringFactory.Create(StringTable.License_VerifiedSessionCapFormat(), info!.Level, info.Target));
        }
        else if (key == StringTable.License_LeaseExpiredKey())
        {
            MessageUtil.ConfigurationError(progress, key, StringTable.License_LeaseExpiredText());
        }
        else if (key == StringTable.License_LeaseStoppedKey())
        {
            MessageUtil.ConfigurationErrorFmt(progress, key, FormattableStringFactory.Create(StringTable.License_LeaseStoppedFormat(), info!.Source));
        }
        else if (key == StringTable.License_LeaseStepsExhaustedKey())
        {
            // Of all refusal keys, only lease-steps-exhausted is reported as a warning rather than
            // an error.
            MessageUtil.ConfigurationWarning(progress, key, StringTable.License_LeaseStepsExhaustedText());
        }
        else if (key == StringTable.License_QuotaRefillKey())
        {
            MessageUtil.ConfigurationErrorFmt(progress, key, FormattableStringFactory.Create(StringTable.License_QuotaRefillFormat(), info!.CapValue, info.Used, info.ResetUtc));
        }
        else if (key == StringTable.License_VerifiedWeekQuotaKey())
        {
            MessageUtil.ConfigurationErrorFmt(progress, key, FormattableStringFactory.Create(StringTable.License_VerifiedWeekQuotaFormat(), info!.CapValue, info.Remaining));
        }
    }

    internal void ClearRefusal()
    {
        StepRefusal = StepRefusal.None;
        _refusalInfo = null;
    }

    /// <summary>
    /// Notes once per play when the requested resolution is finer than both the licensed grid width
    /// and the mesh resolution. For example, requested 0.1 with licensed 0.2 and mesh 0.3 reports
    /// an effective 0.2, the smaller of the two limits.
    /// </summary>
    internal void WarnResolutionCap(double resolution, WorkpieceService? workpieceService, IProgress<IMessage>? progress)
    {
        if (_resolutionCapNoted || !LicenseCaps.HasResolutionCap)
        {
            return;
        }
        var meshedGeom = workpieceService?.BuiltMeshedGeom;
        if (meshedGeom == null || resolution <= 0d)
        {
            return;
        }
        double referenceSize = meshedGeom.ReferenceSize_mm;
        if (referenceSize <= 0d)
        {
            return;
        }
        double licensedWidth = LicenseCaps.LicensedGridWidth_mm(referenceSize);
        // Written as a negated less-than so a NaN value also returns early. The factor allows for
        // rounding of about one part in a billion.
        if (!(resolution < licensedWidth * 0.999999999))
        {
            return;
        }
        double meshResolution = meshedGeom.Resolution;
        if (!(resolution < meshResolution * 0.999999999))
        {
            return;
        }
        double effective = Math.Min(licensedWidth, meshResolution);
        _resolutionCapNoted = true;
        if (progress != null)
        {
            MessageUtil.ConfigurationWarningFmt(
                progress,
                StringTable.License_ResolutionCapped(),
                FormattableStringFactory.Create(StringTable.License_ResolutionCappedFormat(), resolution, LicenseCaps.ResolutionCapRatio, referenceSize, effective));
        }
    }

    /// <summary>
    /// When exhausted, latches the weekly quota on Config so later checks return early, and warns
    /// with the reset time when one is known.
    /// </summary>
    internal void ApplyFeedbackWeekQuota(MachiningParallelProc.StepTaskBundle bundle, IProgress<IMessage>? progress, CancellationToken cancellationToken)
    {
        if (!IsFeedbackQuotaExhausted(Config!, bundle, cancellationToken))
        {
            return;
        }
        Config!.FeedbackWeekQuotaLatched = true;
        var resetUtc = LeaseSource.FeedbackWeekResetUtc;
        if (resetUtc.HasValue)
        {
            if (progress != null)
            {
                MessageUtil.ConfigurationWarningFmt(
                    progress,
                    StringTable.License_FeedbackWeekQuotaReached(),
                    FormattableStringFactory.Create(StringTable.License_FeedbackWeekQuotaReachedFormat(), resetUtc.GetValueOrDefault()));
            }
        }
        else if (progress != null)
        {
            MessageUtil.ConfigurationWarning(progress, StringTable.License_FeedbackWeekQuotaReachedNoReset(), StringTable.License_FeedbackWeekQuotaReachedNoResetText());
        }
    }

    /// <summary>
    /// Returns false when already latched, when feedback steps are negative, when feedback mode is
    /// not in the plan, or when no feedback feature is enabled. Otherwise it first consumes
    /// feedback steps for the bundle, then reports exhaustion only at exactly 0 steps left.
    /// </summary>
    private bool IsFeedbackQuotaExhausted(MachiningActRunnerConfig config, MachiningParallelProc.StepTaskBundle bundle, CancellationToken cancellationToken)
    {
        if (config.FeedbackWeekQuotaLatched
            || LeaseSource.FeedbackStepsLeft < 0L
            || !LeaseSource.FeedbackModeInPlan
            || (!config.EnableDeflectionTransformation && !config.EnableChipStockTruncation && !config.EnableSpindleSlowdownFeedback))
        {
            return false;
        }
        GetParallelProc().ConsumeFeedbackSteps(bundle, cancellationToken);
        return LeaseSource.FeedbackStepsLeft == 0L;
    }

    /// <summary>
    /// A negative count is left unmetered. Otherwise one lease feedback step is taken and counted
    /// in the usage meter.
    /// </summary>
    internal void CountFeedbackStep()
    {
        if (LeaseSource.FeedbackStepsLeft < 0L)
        {
            return;
        }
        LeaseSource.TakeFeedbackStep();
        UsageMeter.FeedbackStepCounted();
    }

    /// <summary>
    /// Warns once when a feedback feature is enabled but the plan lacks feedback mode. Config must
    /// be non-null here.
    /// </summary>
    internal void WarnFeedbackInactive(IProgress<IMessage>? progress)
    {
        if (_feedbackInactiveWarned
            || (!Config!.EnableDeflectionTransformation && !Config.EnableChipStockTruncation && !Config.EnableSpindleSlowdownFeedback)
            || LeaseSource.FeedbackModeInPlan)
        {
            return;
        }
        _feedbackInactiveWarned = true;
        if (progress != null)
        {
            MessageUtil.ConfigurationWarning(progress, StringTable.License_FeedbackNotInPlan(), StringTable.License_FeedbackNotInPlanText());
        }
    }

    /// <summary>
    /// Runs once per play, and only while usage metering and report collection are on. A workpiece
    /// box is included only when its reference box can be computed, and a non-positive resolution
    /// is sent as null.
    /// </summary>
    internal void NoteUsagePlay(double resolution, WorkpieceService? workpieceService)
    {
        if (_usagePlayNoted || !UsageMeter.Enabled || !UsageMeter.CollectReports)
        {
            return;
        }
        _usagePlayNoted = true;
        var workpiece = workpieceService?.Workpiece;
        uint[]? workpieceMm = WorkpieceService.TryGetReferenceBox_mm(workpiece?.InitGeom, out uint x, out uint y, out uint z)
            ? new uint[] { x, y, z }
            : null;
        var snapshot = new UsagePlaySnapshot { WorkpieceMm = workpieceMm };
        snapshot.InitResolutionMm = workpiece?.InitResolution;
        snapshot.MachiningResolutionMm = resolution > 0d ? resolution : (double?)null;
        snapshot.FlagIds = BuildPlayFlagIds(Config, MachiningMotionResolution);
        UsageMeter.NotePlay(snapshot);
    }

    /// <summary>
    /// At most three flags: collision detection, physics, and one motion-resolution kind.
    /// </summary>
    internal static List<string> BuildPlayFlagIds(MachiningActRunnerConfig? config, IMachiningMotionResolution? motionResolution)
    {
        var flagIds = new List<string>(3);
        if (config?.EnableCollisionDetection == true)
        {
            flagIds.Add(StringTable.Usage_FlagCollision());
        }
        if (config?.EnablePhysics == true)
        {
            flagIds.Add(StringTable.Usage_FlagPhysics());
        }
        if (motionResolution is FixedMachiningMotionResolution)
        {
            flagIds.Add(StringTable.Usage_FlagFixedResolution());
        }
        else if (motionResolution is FeedPerCycleMachiningMotionResolution)
        {
            flagIds.Add(StringTable.Usage_FlagFeedPerCycle());
        }
        else if (motionResolution is FeedPerToothMachiningMotionResolution)
        {
            flagIds.Add(StringTable.Usage_FlagFeedPerTooth());
        }
        return flagIds;
    }

    internal void WarnRapidValidation(IProgress<IMessage>? progress)
    {
        if (_rapidValidationWarned)
        {
            return;
        }
        _rapidValidationWarned = true;
        if (progress != null)
        {
            MessageUtil.ValidationWarning(progress, StringTable.Machining_RapidValidation(), StringTable.Machining_RapidValidationText());
        }
    }

    internal void ResetRapidValidation()
    {
        _rapidValidationWarned = false;
    }

    internal void WarnSpindleValidation(IProgress<IMessage>? progress)
    {
        if (_spindleValidationWarned)
        {
            return;
        }
        _spindleValidationWarned = true;
        if (progress != null)
        {
            MessageUtil.ValidationWarning(progress, StringTable.Machining_SpindleValidation(), StringTable.Machining_SpindleValidationText());
        }
    }

    internal void ResetSpindleValidation()
    {
        _spindleValidationWarned = false;
    }

    /// <summary>
    /// A speed within 0.01 of the last failed speed returns null without retrying; for example,
    /// after a failure at 1000.0, 1000.005 is skipped and 1000.02 is retried. Warnings and failures
    /// are reported once until reset. A cache built without a warning clears both the warning latch
    /// and the failed speed.
    /// </summary>
    internal SpindleSpeedCache? ComputeSpindleCache(SpindleCapability capability, MachineMotionStep step, SpindleSpeedCache? previous, IProgress<IMessage>? progress)
    {
        double spindleSpeed = step.SpindleSpeed_cycleds;
        if (Math.Abs(spindleSpeed - _lastFailedSpindleSpeed) < 0.01)
        {
            return null;
        }
        bool warned = false;
        SpindleSpeedCache? cache;
        try
        {
            cache = SpindleSpeedCache.Create(capability, step, previous, out var warning);
            if (warning != SpindleSpeedCacheWarning.None)
            {
                warned = true;
                if (!_spindleCacheWarned)
                {
                    _spindleCacheWarned = true;
                    if (progress != null)
                    {
                        MessageUtil.ValidationWarning(progress, StringTable.Machining_SpindleSpeedCacheWarning(), SpindleSpeedCache.WarningText(warning));
                    }
                }
            }
        }
        catch (Exception)
        {
            _lastFailedSpindleSpeed = spindleSpeed;
            if (!_spindleCacheWarned)
            {
                _spindleCacheWarned = true;
                if (progress != null)
                {
                    MessageUtil.ValidationWarning(progress, StringTable.Machining_SpindleSpeedCacheFailed(), StringTable.CachedString949());
                }
            }
            return null;
        }
        if (cache != null && !warned)
        {
            ResetSpindleCache();
        }
        return cache;
    }

    internal void ResetSpindleCache()
    {
        _spindleCacheWarned = false;
        _lastFailedSpindleSpeed = double.NaN;
    }

    /// <summary>
    /// Reports once per tool instance until ClearToolWarnings. A null tool or progress returns
    /// before the instance is recorded. The label uses the tool id only when the house maps that id
    /// to this exact instance.
    /// </summary>
    internal void WarnToolNotInHouse(IMachiningTool? machiningTool, int toolId, IProgress<IMessage>? progress)
    {
        if (machiningTool == null || progress == null)
        {
            return;
        }
        lock (_warnedToolsNotInHouse)
        {
            if (!_warnedToolsNotInHouse.Add(machiningTool))
            {
                return;
            }
        }
        var house = MachiningToolHouse;
        string toolText;
        if (house == null || !house.TryGetValue(toolId, out var found) || !ReferenceEquals(found, machiningTool))
        {
            toolText = StringTable.Machining_UnknownToolText();
        }
        else
        {
            toolText = FormatToolText(toolId);
        }
        MessageUtil.ConfigurationWarningFmt(
            progress,
            StringTable.Machining_ToolNotInHouse(),
            FormattableStringFactory.Create(StringTable.Machining_ToolNotInHouseFormat(), toolText));
    }

    internal void ClearToolWarnings()
    {
        lock (_warnedToolsNotInHouse)
        {
            _warnedToolsNotInHouse.Clear();
        }
    }

    /// <summary>
    /// Interlocked.Exchange makes only the first caller report. A null progress returns before the
    /// exchange, so it does not use up the notice.
    /// </summary>
    internal void WarnSessionOnce(IProgress<IMessage>? progress)
    {
        if (progress == null || Interlocked.Exchange(ref _sessionWarned, 1) != 0)
        {
            return;
        }
        MessageUtil.ValidationWarning(progress, StringTable.Machining_SessionNotice(), StringTable.Machining_SessionNoticeText());
    }

    internal void WarnPipelineOnce(IProgress<IMessage>? progress)
    {
        if (progress == null || Interlocked.Exchange(ref _pipelineWarned, 1) != 0)
        {
            return;
        }
        MessageUtil.ValidationWarning(progress, StringTable.Machining_PipelineNotice(), StringTable.Machining_PipelineNoticeText());
    }

    internal void WarnExceptionOnce(Exception? exception, IProgress<IMessage>? progress)
    {
        if (progress == null || Interlocked.Exchange(ref _exceptionWarned, 1) != 0)
        {
            return;
        }
        string? message = exception?.Message;
        MessageUtil.ValidationWarningFmt(
            progress,
            StringTable.Machining_ExceptionNotice(),
            FormattableStringFactory.Create(StringTable.Machining_ExceptionNoticeFormat(), message));
    }

    internal void ResetOnceWarnings()
    {
        Volatile.Write(ref _pipelineWarned, 0);
        Volatile.Write(ref _exceptionWarned, 0);
    }

    /// <summary>
    /// Reports once per workpiece instance; a different workpiece is reported again.
    /// </summary>
    internal void ReportWorkpieceAnchors(ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        var workpiece = CurrentEquipment?.Workpiece;
        if (workpiece == null)
        {
            return;
        }
        if (_reportedAnchorWorkpiece != null && _reportedAnchorWorkpiece.TryGetTarget(out var reported) && ReferenceEquals(reported, workpiece))
        {
            return;
        }
        _reportedAnchorWorkpiece = new WeakReference<Workpiece>(workpiece);
        if (stepDiagnosticProgress != null)
        {
            MessageUtil.ConfigurationErrorFmt(
                StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier),
                StringTable.Machining_WorkpieceAnchors(),
                FormattableStringFactory.Create(
                    StringTable.Machining_WorkpieceAnchorsFormat(),
                    workpiece.GeomAnchor?.Name ?? StringTable.Machining_NullAnchorName(),
                    workpiece.ProgramZeroAnchor?.Name ?? StringTable.Machining_NullAnchorName()));
        }
    }

    /// <summary>
    /// Read and written with volatile semantics so workers see the latest sink without locking.
    /// </summary>
    public IMachiningResultSink? ResultSink
    {
        get => Volatile.Read(ref _resultSink);
        set => Volatile.Write(ref _resultSink, value);
    }

    internal PublishedStepValues? GetPublishedStepValues() => Volatile.Read(ref _publishedStepValues);

    /// <summary>
    /// The count is always published. Values are published only when the consignment has written
    /// values; otherwise any earlier values are cleared.
    /// </summary>
    internal void PublishStepValues(int stepCount, StepConsignment? consignment)
    {
        Volatile.Write(ref _publishedStepCount, stepCount);
        var writtenValues = consignment?.WrittenValues;
        Volatile.Write(ref _publishedStepValues, writtenValues != null ? new PublishedStepValues(stepCount, writtenValues) : null);
    }

    public void ForgetPublishedStepValues()
    {
        Volatile.Write(ref _publishedStepValues, null);
    }

    /// <summary>
    /// Compared with object.Equals, so two nulls count as unchanged. A changed fingerprint is
    /// stored and re-arms the rapid, spindle, spindle-cache and once-only warnings. Returns whether
    /// it changed.
    /// </summary>
    internal bool ApplyFingerprint(EnvironmentPhysicsFingerprint? fingerprint)
    {
        if (object.Equals(fingerprint, _savedEnvFingerprint))
        {
            return false;
        }

        _savedEnvFingerprint = fingerprint;
        ResetRapidValidation();
        ResetSpindleValidation();
        ResetSpindleCache();
        ResetOnceWarnings();
        return true;
    }

    internal bool IsResetPending() => Volatile.Read(ref _resetPending) != 0;

    internal bool IsCacheStale() => _cacheStale;

    internal void SetCacheStale(bool value)
    {
        _cacheStale = value;
    }

    /// <summary>
    /// Runs only when the stale flag is set. Clearing the volume cache and moving the baseline
    /// makes every queued act stale.
    /// </summary>
    private void RefreshIfCacheStale()
    {
        if (!IsCacheStale())
        {
            return;
        }
        SetCacheStale(false);
        MachiningVolumeRemovalProc.ClearCache();
        MarkBaselineExtended();
    }

    internal void MarkResetPending()
    {
        Volatile.Write(ref _resetPending, 1);
    }

    /// <summary>
    /// Atomically reads and clears the flag, so only one caller sees true for each
    /// MarkResetPending.
    /// </summary>
    internal bool ConsumeResetPending()
    {
        return Interlocked.Exchange(ref _resetPending, 0) != 0;
    }

    internal ActRecord? GetLatestAct() => GetActSnapshot().Latest;

    internal bool HasPendingSteps() => Volatile.Read(ref _pendingActCount) > 0;

    /// <summary>
    /// Null is never stale. An act is stale once a newer feed act exists, or once a positive
    /// baseline has reached its sequence. For example, act 5 is stale when the last feed act is 7
    /// or the baseline is 5.
    /// </summary>
    internal bool IsActStale(ActRecord? act)
    {
        if (act == null)
        {
            return false;
        }
        long baseline = Volatile.Read(ref _baselineActSequence);
        return Volatile.Read(ref _lastFeedActSequence) > act.Sequence || (baseline > 0L && baseline >= act.Sequence);
    }

    /// <summary>
    /// Full acts start Unset and wait for MarkActState to settle them as Pending or Final.
    /// </summary>
    internal long EnqueueAct(double[]? mcValues, dvec3d_t? programPoint)
    {
        return EnqueueActWithState(mcValues, programPoint, ActKind.Full, ActRecordState.Unset);
    }

    internal long EnqueueActWithKind(double[]? mcValues, dvec3d_t? programPoint, ActKind kind)
    {
        return EnqueueActWithState(mcValues, programPoint, kind, ActRecordState.Pending);
    }

    /// <summary>
    /// The coordinate codes and owner chain are read before taking the lock. Values are copied into
    /// a new array, so later changes by the caller do not reach the record. Only feed kinds take
    /// the program-point override.
    /// </summary>
    private long EnqueueActWithState(double[]? mcValues, dvec3d_t? programPoint, ActKind kind, ActRecordState state)
    {
        string[]? mcCodes = CurrentEquipment?.GetMachiningChain()?.McCodes;
        object? owner = GetAuthoredChain();
        if (kind is ActKind.Full or ActKind.Partial)
        {
            var overridePoint = _programPointOverride;
            if (overridePoint.HasValue)
            {
                programPoint = overridePoint.GetValueOrDefault();
            }
        }
        lock (_actLogLock)
        {
            long sequence = ++_actSequence;
            var record = new ActRecord(sequence, mcCodes, (double[]?)mcValues?.Clone(), programPoint, _currentSource, StateActRunner.ToolId, kind, owner);
            AppendQueuedAct(new QueuedAct { Act = record, State = state });
            if (record.IsMeaningful)
            {
                _pendingActCount++;
            }
            // A feed act makes every earlier act stale and clears the cache-stale flag.
            if (record.IsFeedKind)
            {
                _lastFeedActSequence = sequence;
                SetCacheStale(false);
            }
            return sequence;
        }
    }

    /// <summary>
    /// Markers carry the current tool id and source but no position, and never add to the pending
    /// count.
    /// </summary>
    internal void EnqueueMarker()
    {
        lock (_actLogLock)
        {
            long sequence = ++_actSequence;
            AppendQueuedAct(new QueuedAct
            {
                Act = new ActRecord(sequence, null, null, null, _currentSource, StateActRunner.ToolId, ActKind.Marker, GetAuthoredChain()),
                State = ActRecordState.Pending,
            });
        }
    }

    internal object? GetAuthoredChain() => CurrentEquipment?.AuthoredFace?.MachiningChain;

    /// <summary>
    /// The caller must hold _actLogLock. The index always points at the node just added.
    /// </summary>
    private void AppendQueuedAct(QueuedAct queuedAct)
    {
        _actLogIndex[queuedAct.Act.Sequence] = _actLog.AddLast(queuedAct);
        if (_actLog.Count > MaxActLogLength)
        {
            TrimActLog();
        }
    }

    /// <summary>
    /// Removes entries older than the latest act in the pending run. If the run contains no
    /// meaningful act, nothing is removed and the log keeps its length.
    /// </summary>
    private void TrimActLog()
    {
        var latest = BuildActSnapshot().Latest;
        if (latest == null)
        {
            return;
        }
        while (true)
        {
            var first = _actLog.First;
            if (first == null || first.Value.Act.Sequence >= latest.Sequence)
            {
                break;
            }
            _actLogIndex.Remove(first.Value.Act.Sequence);
            _actLog.RemoveFirst();
        }
    }

    /// <summary>
    /// Only an Unset act changes, and only once. Sequences of 0 or below, or acts already trimmed,
    /// are ignored.
    /// </summary>
    internal void MarkActState(long sequence, bool pending)
    {
        if (sequence <= 0L)
        {
            return;
        }
        lock (_actLogLock)
        {
            if (!_actLogIndex.TryGetValue(sequence, out var node) || node.Value.State != ActRecordState.Unset)
            {
                return;
            }
            node.Value.State = pending ? ActRecordState.Pending : ActRecordState.Final;
        }
    }

    internal void ClearActLog()
    {
        lock (_actLogLock)
        {
            ClearActLogUnlocked();
        }
    }

    /// <summary>
    /// Sequences restart at 1 after this, and a pending reset is dropped along with the log.
    /// </summary>
    private void ClearActLogUnlocked()
    {
        _actLog.Clear();
        _actLogIndex.Clear();
        _actSequence = 0L;
        _pendingActCount = 0;
        _lastFeedActSequence = 0L;
        _baselineActSequence = 0L;
        Volatile.Write(ref _resetPending, 0);
    }

    /// <summary>
    /// Replaces the whole log with a single Restored act that shares the given act's arrays, takes
    /// the current tool id and has no source. With a null act the log stays empty.
    /// </summary>
    internal void ResetActLog(ActRecord? act)
    {
        lock (_actLogLock)
        {
            ClearActLogUnlocked();
            if (act == null)
            {
                return;
            }
            long sequence = ++_actSequence;
            AppendQueuedAct(new QueuedAct
            {
                Act = new ActRecord(sequence, act.McCodes, act.McValues, act.ProgramPoint, null, StateActRunner.ToolId, ActKind.Restored, GetAuthoredChain()),
                State = ActRecordState.Pending,
            });
            _pendingActCount = 1;
        }
    }

    /// <summary>
    /// Every act enqueued up to now becomes stale in IsActStale.
    /// </summary>
    private void MarkBaselineExtended()
    {
        lock (_actLogLock)
        {
            _baselineActSequence = _actSequence;
        }
    }

    internal ActSnapshot GetActSnapshot()
    {
        lock (_actLogLock)
        {
            return BuildActSnapshot();
        }
    }

    /// <summary>
    /// Walks from the oldest entry and stops at the first meaningful act that is not Pending,
    /// taking its source. Before that point it tracks the last entry and the last meaningful entry.
    /// For example, Pending Full 1, Marker 2, Final Full 3 gives Latest 1, the tool id of 2, and
    /// 3's source.
    /// </summary>
    private ActSnapshot BuildActSnapshot()
    {
        ActRecord? latest = null;
        ActRecord? last = null;
        ISentenceCarrier? source = null;
        foreach (var queuedAct in _actLog)
        {
            if (queuedAct.Act.IsMeaningful && queuedAct.State != ActRecordState.Pending)
            {
                source = queuedAct.Act.Source;
                break;
            }
            last = queuedAct.Act;
            if (queuedAct.Act.IsMeaningful)
            {
                latest = queuedAct.Act;
            }
        }
        return new ActSnapshot(latest, source, last != null, last?.ToolId ?? 0);
    }

    /// <summary>
    /// Skipped while acts are pending. An xyzabc chain queues a Restored act with values computed
    /// from its current axes, a ClMillingDevice queues one with no values, and other chains queue
    /// nothing.
    /// </summary>
    internal void QueueChainMcAct()
    {
        if (HasPendingSteps())
        {
            return;
        }
        var chain = CurrentEquipment?.GetMachiningChain();
        if (chain is IXyzabcMachineTool xyzabcMachineTool)
        {
            EnqueueActWithKind(ComputeMcValues(chain, XyzabcUtil.GetMcXyzabc(xyzabcMachineTool)), CurrentEquipment?.GetProgramCl(), ActKind.Restored);
            return;
        }
        if (chain is ClMillingDevice)
        {
            EnqueueActWithKind(null, CurrentEquipment?.GetProgramCl(), ActKind.Restored);
        }
    }

    /// <summary>
    /// The six codes matched by CachedText152 through CachedText157 select Point X, Y, Z and Normal
    /// X, Y, Z in that order. Any other code gets NaN, and a chain without codes returns null.
    /// </summary>
    internal static double[]? ComputeMcValues(IMachiningChain? chain, dvec3d_t point)
    {
        string[]? mcCodes = chain?.McCodes;
        if (mcCodes == null)
        {
            return null;
        }
        var values = new double[mcCodes.Length];
        for (int i = 0; i < mcCodes.Length; i++)
        {
            string code = mcCodes[i];
            if (code == StringTable.CachedText152()) values[i] = point.Point.X;
            else if (code == StringTable.CachedText153()) values[i] = point.Point.Y;
            else if (code == StringTable.CachedText154()) values[i] = point.Point.Z;
            else if (code == StringTable.CachedText155()) values[i] = point.Normal.X;
            else if (code == StringTable.CachedText156()) values[i] = point.Normal.Y;
            else if (code == StringTable.CachedText157()) values[i] = point.Normal.Z;
            else values[i] = double.NaN;
        }
        return values;
    }

    /// <summary>
    /// The inverse of ComputeMcValues. Unmatched components stay NaN, extra entries in the longer
    /// array are ignored, and a repeated code keeps the later value.
    /// </summary>
    internal static dvec3d_t BuildPointFromMc(string[]? mcCodes, double[]? mcValues)
    {
        double x = double.NaN;
        double y = double.NaN;
        double z = double.NaN;
        double nx = double.NaN;
        double ny = double.NaN;
        double nz = double.NaN;
        if (mcCodes != null && mcValues != null)
        {
            for (int i = 0; i < mcCodes.Length && i < mcValues.Length; i++)
            {
                string code = mcCodes[i];
                if (code == StringTable.CachedText152()) x = mcValues[i];
                else if (code == StringTable.CachedText153()) y = mcValues[i];
                else if (code == StringTable.CachedText154()) z = mcValues[i];
                else if (code == StringTable.CachedText155()) nx = mcValues[i];
                else if (code == StringTable.CachedText156()) ny = mcValues[i];
                else if (code == StringTable.CachedText157()) nz = mcValues[i];
            }
        }
        return new dvec3d_t(x, y, z, nx, ny, nz);
    }

    /// <summary>
    /// Sets the axes first and then the spindle angle, so a stopped spindle ends at the modeled
    /// angle.
    /// </summary>
    internal void SetXyzabcMc(IXyzabcMachineTool machineTool, dvec3d_t mc)
    {
        XyzabcUtil.SetMc((IXyzabcAxes)machineTool, mc);
        SyncSpindleAngle(machineTool);
    }

    internal bool TrySetProgramCl(ClMillingDevice device, dvec3d_t cl, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        return TrySetProgramCl(device, cl, null, stepDiagnosticProgress);
    }

    internal void ApplyResolutionToVolume()
    {
        MachiningVolumeRemovalProc.RemoveVolumeAtStep(MachiningResolution_mm, StateActRunner.EndTimecode.Ticks);
    }

    /// <summary>
    /// A different id is always a replacement. For the same id it is a replacement only when the
    /// house has an entry that is not the equipped instance; an id missing from the house is not.
    /// </summary>
    internal bool IsToolReplaced(int toolId)
    {
        if (StateActRunner.ToolId == toolId)
        {
            var house = MachiningToolHouse;
            if (house != null && house.TryGetValue(toolId, out var found))
            {
                return !ReferenceEquals(found, CurrentEquipment?.MachiningTool);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// The tool id is set first so the code below sees the new tool. A missing tool is reported,
    /// and the method goes on. A tool without a cutter is removed from the equipment. The marker
    /// comes last so it carries the new tool id.
    /// </summary>
    internal void SelectTool(int toolId, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        StateActRunner.ToolId = toolId;
        try
        {
            CurrentEquipment?.Tooling(toolId, MachiningToolHouse);
        }
        catch (ToolNotFoundException e)
        {
            if (stepDiagnosticProgress != null)
            {
                MessageUtil.ConfigurationError(
                    StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, _currentSource),
                    StringTable.Machining_ToolNotFound(),
                    e.Message,
                    e);
            }
        }
        var machiningTool = CurrentEquipment?.MachiningTool;
        if (machiningTool != null && machiningTool.Cutter == null)
        {
            CurrentEquipment!.MachiningTool = null;
        }
        CurrentEquipment?.MachiningTool?.ClearCache();
        AdjustAptCutterStlResolutionByNcResolutionAndWorkpieceResolution();
        AdjustMotionResolution();
        if (EnableMotionDependentMachiningResolution)
        {
            SyncMachiningResolutionToMotionResolution();
        }
        EnqueueMarker();
    }

    /// <summary>
    /// The getter creates a seed bundle when none exists, using the ambient temperature (NaN
    /// without equipment) and Config's initial spindle temperature. Config must then be non-null.
    /// </summary>
    private MachiningParallelProc.StepTaskBundle? CurrentStepBundle
    {
        get
        {
            lock (_stepBundleLock)
            {
                return _stepTaskBundle ??= new MachiningParallelProc.StepTaskBundle(CurrentEquipment?.AmbientTemperature_K ?? double.NaN, Config!.InitSpindleTemperature_K);
            }
        }
        set
        {
            lock (_stepBundleLock)
            {
                _stepTaskBundle = value;
            }
        }
    }

    /// <summary>
    /// Replaces the current bundle only when its motion step is the same instance as step. The new
    /// build result uses the given physics state, and the force brief and luggage are overridden
    /// when given. A compare-and-swap under the lock abandons the change if another bundle was
    /// installed meanwhile. The fingerprint is saved only when the swap succeeds.
    /// </summary>
    internal bool AttachStepResults(MachiningSession? machiningSession, MachineMotionStep step, SeqPhysicsState? seqPhysicsState, MillingForceBrief? forceBrief, StepLuggageBytes? luggage, SpindleSpeedCache? spindleSpeedCache, EnvironmentPhysicsFingerprint? fingerprint)
    {
        if (seqPhysicsState == null)
        {
            return false;
        }
        MachiningParallelProc.StepTaskBundle? current;
        lock (_stepBundleLock)
        {
            current = _stepTaskBundle;
        }
        if (current?.MachineMotionStep == null || !ReferenceEquals(current.MachineMotionStep, step))
        {
            return false;
        }

        MachiningStep? builtStep = null;
        var stepTask = current.GetStepResultTask();
        if (stepTask?.IsCompletedSuccessfully == true)
        {
            builtStep = stepTask.Result?.GetStep();
        }
        var physicsTask = current.GetPhysicsTask();
        if (physicsTask?.IsCompletedSuccessfully == true)
        {
            var physics = physicsTask.Result;
            if (physics != null)
            {
                var replacedPhysics = new MachiningParallelProc.StepPhysicsResult(forceBrief ?? physics.GetForceBrief(), physics.GetSubstractionBrief(), luggage ?? physics.GetLuggage());
                replacedPhysics.SetChipState(physics.GetChipState());
                physicsTask = Task.FromResult(replacedPhysics);
            }
        }
        var replacement = new MachiningParallelProc.StepTaskBundle(
            current.StepIndex,
            current.MachineMotionStep,
            spindleSpeedCache,
            current.GetGeomBoolTask(),
            current.GetSubstractionTask(),
            physicsTask,
            Task.FromResult(new MachiningParallelProc.StepBuildResult(builtStep, seqPhysicsState)));
        replacement.SetThermalSeed(current.GetThermalSeed());
        replacement.SetSpindleSeed(current.GetSpindleSeed());

        lock (_stepBundleLock)
        {
            if (!ReferenceEquals(_stepTaskBundle, current))
            {
                return false;
            }
            _stepTaskBundle = replacement;
            if (fingerprint != null)
            {
                _savedEnvFingerprint = fingerprint;
            }
        }
        if (machiningSession != null)
        {
            machiningSession.StepTaskBundle = replacement;
        }
        return true;
    }

    /// <summary>
    /// Acts only when the current step task finished without a step, whether faulted, canceled or
    /// with a null step. It then builds a completed bundle from the strip pose at the published
    /// step count and installs it with the same compare-and-swap as AttachStepResults.
    /// </summary>
    internal bool AttachCurrentStep(MachiningSession? machiningSession)
    {
        MachiningParallelProc.StepTaskBundle? current;
        lock (_stepBundleLock)
        {
            current = _stepTaskBundle;
        }
        var stepTask = current?.GetStepResultTask();
        if (stepTask == null || !stepTask.IsCompleted)
        {
            return false;
        }
        if (stepTask.IsCompletedSuccessfully && stepTask.Result?.GetStep() != null)
        {
            return false;
        }
        var strip = ClStrip;
        if (strip == null)
        {
            return false;
        }
        int publishedStepCount = Volatile.Read(ref _publishedStepCount);
        if (publishedStepCount < 0)
        {
            return false;
        }

        int lastIndex;
        ClStripPos? stripPos;
        MachiningStep? step;
        // The last index and the strip pose are read while the strip's clear lock is held in read
        // mode.
        strip.StripPosesClearLock.EnterReadLock();
        try
        {
            lastIndex = strip.StripPoses.Count - 1;
            stripPos = strip.GetStripPos(publishedStepCount, true);
            step = stripPos?.MachiningStep;
        }
        finally
        {
            strip.StripPosesClearLock.ExitReadLock();
        }
        if (step?.MachineMotionStep == null)
        {
            return false;
        }
        var motionStep = step.MachineMotionStep;
        if (!step.TryGetSeqPhysicsState(out var seqPhysicsState) || seqPhysicsState == null)
        {
            return false;
        }
        step.TryGetMillingForceBrief(out var forceBrief);
        var house = MachiningToolHouse;
        IMachiningTool? machiningTool = house != null && house.TryGetValue(motionStep.ToolId, out var found) ? found : null;
        var segment = motionStep.ToStepSegment(machiningTool);
        var substraction = new MachiningParallelProc.SubstractionResult((Substraction?)null, stripPos);
        substraction.SetSegment(segment);
        var bundle = new MachiningParallelProc.StepTaskBundle(
            lastIndex,
            motionStep,
            (SpindleSpeedCache?)null,
            (Task<GeomBoolCache>?)null,
            Task.FromResult(substraction),
            Task.FromResult(new MachiningParallelProc.StepPhysicsResult(forceBrief, step.SubstractionBrief, (StepLuggageBytes?)null)),
            Task.FromResult(new MachiningParallelProc.StepBuildResult(step, seqPhysicsState)));

        lock (_stepBundleLock)
        {
            if (!ReferenceEquals(_stepTaskBundle, current))
            {
                return false;
            }
            _stepTaskBundle = bundle;
        }
        if (machiningSession != null)
        {
            machiningSession.StepTaskBundle = bundle;
        }
        return true;
    }

    /// <summary>
    /// A lazy iterator. It checks the feedback quota, records how the step was played, runs
    /// collision detection, then builds the step and commits its end motion. It yields the
    /// collision result when collided, then either the new bundle or a SkippedStep.
    /// </summary>
    private IEnumerable<object> RunStep(TimeSpan firstSpan, TimeSpan secondSpan, ISentenceCarrier? carrier, MachiningSession machiningSession, CancellationToken cancellationToken, IMachiningService service, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        GetParallelProc().SetStage(StringTable.Machining_StageCollision());
        MechCollisionResult? collision = null;
        MachiningStep.CollidedKeyPair[]? collidedPairs = null;
        var scopedProgress = stepDiagnosticProgress != null ? new StepScopedProgress(ShellThreadStepIndex, carrier) : null;
        if (LeaseSource.FeedbackStepsLeft >= 0L && !Config!.FeedbackWeekQuotaLatched)
        {
            ApplyFeedbackWeekQuota(CurrentStepBundle!, StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier), cancellationToken);
        }
        bool detect = Config!.EnableCollisionDetection;
        PlayedUnder.Observe(ShellThreadStepIndex, detect, IsSessionOwnedByRunner(machiningSession, service), Config.EnablePhysics);
        if (!detect)
        {
            PlayedUnder.ObserveDetectionResult(ShellThreadStepIndex, false);
        }
        else
        {
            // The spindle counts as idle only while its speed is zero and it has not turned since
            // the last reset.
            bool spindleIdle = StateActRunner.SpindleSpeed_radds == 0d && !_spindleHasTurned;
            var bundle = CurrentStepBundle!;
            bool inFlight = GetParallelProc().IsInFlight(bundle);
            var equipment = CurrentEquipment;
            collision = equipment?.Detect(spindleIdle, StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier));
            // A hard collision is checked again with the tool transform when one is available, or
            // otherwise after the in-flight substraction finishes. The second result replaces the
            // first.
            if (HasHardCollision(collision))
            {
                var toolTransform = GetParallelProc().TryGetToolTransform(StateActRunner.ToolId, bundle, service);
                if (toolTransform.HasValue)
                {
                    collision = equipment?.DetectWithToolTransform(spindleIdle, toolTransform.GetValueOrDefault());
                }
                else if (inFlight && GetParallelProc().WaitForSubstraction(bundle, cancellationToken))
                {
                    collision = equipment?.Detect(spindleIdle);
                }
            }
            // Recorded as a clean detection only when equipment exists and no collision remained.
            PlayedUnder.ObserveDetectionResult(ShellThreadStepIndex, equipment != null && collision == null);
            if (collision != null && collision.PrimaryCollisionFlag == CollisionFlag.Collided)
            {
                var pairs = collision.CollisionIndexPairList.Where(pair => pair.CollisionFlag == CollisionFlag.Collided).ToList();
                if (pairs.Any())
                {
                    collidedPairs = pairs.Select(pair => new MachiningStep.CollidedKeyPair(pair.IndexA.Key, pair.IndexB.Key)).ToArray();
                }
                string text = string.Join(
                    StringTable.CachedText277(),
                    pairs.Select(pair => $"{StringTable.Machining_CollisionPairPrefix()}{pair.IndexA.Key}{StringTable.CachedText135()}{pair.IndexB.Key}{StringTable.CachedText136()}"));
                MessageUtil.ValidationError(
                    StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier),
                    StringTable.Machining_Collision(),
                    text);
                yield return collision;
            }
        }

        var stepObserver = StateActRunner.GetStepObserver();
        var stepBundle = GetParallelProc().BuildStep(
            StateActRunner.ToolId,
            StateActRunner.CommandedClFeedrate_mmds,
            StateActRunner.SpindleSpeed_radds,
            StateActRunner.SpindleDirection,
            StateActRunner.CoolantMode,
            firstSpan,
            secondSpan,
            MachiningResolution_mm,
            carrier,
            stepObserver,
            CurrentStepBundle,
            collidedPairs,
            cancellationToken,
            service,
            stepDiagnosticProgress,
            scopedProgress);
        // When no step is built, the scoped messages are flushed at once because no bundle will
        // carry them.
        if (stepBundle == null)
        {
            scopedProgress?.FlushTo(stepDiagnosticProgress);
        }
        if (stepBundle != null)
        {
            CurrentStepBundle = stepBundle;
            // The end motion is committed before the continuations are attached, so the next act
            // starts from this step's end.
            StateActRunner.CommitStepEnd(stepBundle.GetEndMotion(), firstSpan);
            if (StateActRunner.SpindleSpeed_radds != 0d)
            {
                _spindleHasTurned = true;
            }
            stepBundle.GetStepResultTask()?.ContinueWith(task => UiPostStepAction?.Invoke(task.Result?.GetStep()!), TaskContinuationOptions.OnlyOnRanToCompletion);
            var grpcPostStep = GrpcPostStepAction;
            if (grpcPostStep != null)
            {
                stepBundle.GetStepResultTask()?.ContinueWith(task => grpcPostStep.Invoke(task.Result?.GetStep()!), TaskContinuationOptions.OnlyOnRanToCompletion);
            }
        }
        // The session always receives the current bundle; after a skip this is the previous one.
        machiningSession.StepTaskBundle = CurrentStepBundle;
        if (stepBundle != null)
        {
            yield return stepBundle;
            yield break;
        }
        yield return new SkippedStep(ShellThreadStepIndex);
    }

    /// <summary>
    /// True only when the primary flag is Collided and at least one collided pair is a hard pair.
    /// </summary>
    private static bool HasHardCollision(MechCollisionResult? collision)
    {
        if (collision != null && collision.PrimaryCollisionFlag == CollisionFlag.Collided)
        {
            return collision.CollisionIndexPairList.Any(pair => pair.CollisionFlag == CollisionFlag.Collided && MachiningEquipment.IsHardPair(pair));
        }
        return false;
    }

    /// <summary>
    /// Requires slowdown feedback in effect and a motion resolution of exactly the feed-per-cycle
    /// or feed-per-tooth type; subclasses do not match.
    /// </summary>
    private bool SpindleSlowdownApplies
    {
        get
        {
            if (Config?.SpindleSlowdownFeedbackInEffect ?? false)
            {
                var type = MachiningMotionResolution?.GetType();
                if (type != null)
                {
                    return type == typeof(FeedPerCycleMachiningMotionResolution) || type == typeof(FeedPerToothMachiningMotionResolution);
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Returns 1 without Config, when the weekly quota turns out to be exhausted (a check that may
    /// consume feedback steps), or when slowdown feedback is not in effect. Otherwise it returns
    /// the estimated slowdown ratio for the current bundle.
    /// </summary>
    private double ComputeFeedbackSpindleRatio(IMachiningService service, CancellationToken cancellationToken)
    {
        var bundle = CurrentStepBundle!;
        var config = Config;
        if (config == null)
        {
            return 1d;
        }
        if (LeaseSource.FeedbackStepsLeft >= 0L && !config.FeedbackWeekQuotaLatched && IsFeedbackQuotaExhausted(config, bundle, cancellationToken))
        {
            return 1d;
        }
        if (!config.SpindleSlowdownFeedbackInEffect)
        {
            return 1d;
        }
        return GetParallelProc().EstimateSpindleSlowdown(
            StateActRunner.ToolId,
            StateActRunner.CommandedClFeedrate_mmds,
            StateActRunner.SpindleSpeed_radds,
            StateActRunner.SpindleDirection,
            StateActRunner.EndTimecode,
            bundle,
            cancellationToken,
            service).GetRatio();
    }

    /// <summary>
    /// Adjusts only when the resolved offset is positive and equal to the current spindle speed.
    /// The speed passed in is scaled by the ratio; for example, 100 rad/s at a ratio of 0.9 gives
    /// 90.
    /// </summary>
    private bool TryAdjustMotionResolution(double spindleRatio, out CoreInterop.MotionResolution resolution)
    {
        resolution = default;
        var machiningTool = CurrentEquipment?.MachiningTool;
        if (machiningTool == null || !ActBuilders.TryResolveMotion(MachiningMotionResolution, out resolution))
        {
            return false;
        }
        if (!(resolution.Offset > 0d) || resolution.Offset != StateActRunner.SpindleSpeed_radds)
        {
            return false;
        }
        CoreInterop.MotionResolutionAdjust(ref resolution, ((IGetFluteNum)machiningTool).GetFluteNum(), StateActRunner.CommandedClFeedrate_mmds, StateActRunner.SpindleSpeed_radds * spindleRatio);
        return true;
    }

    /// <summary>
    /// A lazy loop. When state.Index is 0, the selector is advanced once and the loop ends without
    /// processing acts. Before each act the ratio is recomputed and applied only on the first pass
    /// or while the state is active, when it moves more than 1% from the applied ratio or returns
    /// to exactly 1. For example, 1 to 0.985 adjusts and 1 to 0.995 does not.
    /// </summary>
    private IEnumerable<object> ProcTypedActs<TAct>(Func<ResolutionState, IEnumerable<TAct>> selector, MachiningSession machiningSession, IMachiningService service, ISentenceCarrier? carrier, CancellationToken cancellationToken, StepDiagnosticProgress? stepDiagnosticProgress) where TAct : IAct
    {
        var state = new ResolutionState();
        double appliedRatio = 1d;
        bool first = true;
        using var acts = selector(state).GetEnumerator();
        while (true)
        {
            if (state.Index == 0)
            {
                acts.MoveNext();
                yield break;
            }
            double ratio = ComputeFeedbackSpindleRatio(service, cancellationToken);
            if (first || state.IsActive)
            {
                if (Math.Abs(ratio - appliedRatio) > 0.01 * appliedRatio || (ratio == 1d && appliedRatio != 1d))
                {
                    if (TryAdjustMotionResolution(ratio, out var resolution))
                    {
                        // The first pass only seeds CachedResolution. Later passes push the change
                        // into the active resolution state.
                        if (first)
                        {
                            state.CachedResolution = resolution;
                        }
                        else
                        {
                            state.SetResolution(in resolution);
                        }
                        appliedRatio = ratio;
                    }
                }
            }
            first = false;
            if (!acts.MoveNext())
            {
                yield break;
            }
            foreach (var item in ProcAct(acts.Current, machiningSession, service, carrier, cancellationToken, stepDiagnosticProgress))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Re-fits feed-based resolutions to the current feedrate and spindle speed. The per-tooth kind
    /// also uses the tool's flute count, and other kinds are left unchanged.
    /// </summary>
    private void AdjustMotionResolution()
    {
        var machiningTool = CurrentEquipment?.MachiningTool;
        if (machiningTool == null)
        {
            return;
        }
        if (MachiningMotionResolution is FeedPerCycleMachiningMotionResolution perCycle)
        {
            perCycle.AdjustMotionResolution(StateActRunner.CommandedClFeedrate_mmds, StateActRunner.SpindleSpeed_radds);
            return;
        }
        if (MachiningMotionResolution is FeedPerToothMachiningMotionResolution perTooth)
        {
            perTooth.AdjustResolution(((IGetFluteNum)machiningTool).GetFluteNum(), StateActRunner.CommandedClFeedrate_mmds, StateActRunner.SpindleSpeed_radds);
        }
    }

    /// <summary>
    /// Only feed-based motion resolutions supply a value; for any other kind the current value is
    /// written back unchanged.
    /// </summary>
    private void SyncMachiningResolutionToMotionResolution()
    {
        double mr = MachiningResolution_mm;

        if (MachiningMotionResolution is FeedPerCycleMachiningMotionResolution mes)
        {
            mr = mes.LinearResolution_mm;
        }
        else if (MachiningMotionResolution is FeedPerToothMachiningMotionResolution fpt)
        {
            mr = fpt.LinearResolution_mm;
        }

        MachiningResolution_mm = mr;
    }

    /// <summary>
    /// A fixed resolution uses its linear value and its rotary value capped at 15 degrees.
    /// Feed-based kinds use MachiningResolution_mm, or when that is 0 the workpiece bottom
    /// resolution (0.25 without a service), with 15 degrees rotary. Any other kind throws, as does
    /// a null resolution.
    /// </summary>
    public void AdjustAptCutterStlResolutionByNcResolutionAndWorkpieceResolution()
    {
        if (this.CurrentEquipment?.MachiningTool?.Cutter is not MillingCutter mc)
        {
            return;
        }

        double lr_mm;
        double rr_rad;
        if (MachiningMotionResolution is FixedMachiningMotionResolution fix)
        {
            lr_mm = fix.LinearResolution_mm;
            rr_rad = Math.Min(fix.RotaryResolution_rad, 15d.ToRad());
        }
        else if (MachiningMotionResolution is FeedPerCycleMachiningMotionResolution or FeedPerToothMachiningMotionResolution)
        {
            lr_mm = this.MachiningResolution_mm == 0d ? this.WorkpieceService?.BottomResolution ?? 0.25 : this.MachiningResolution_mm;
            rr_rad = 15d.ToRad();
        }
        else
        {
            throw new NotImplementedException($"{StringTable.Machining_UnsupportedMachiningMotionResolutionType_Prefix()}{StringTable.Machining_UnsupportedMachiningMotionResolutionType_Name()}{StringTable.Machining_UnsupportedMachiningMotionResolutionType_Separator()}{MachiningMotionResolution}");
        }
        var polar = new PolarResolution2d(lr_mm, rr_rad);

        var oldShaperBrick = mc.ShaperTopoBrick?.GetSolid();
        var oldStrutBrick = mc.StrutTopoBrick?.GetSolid();

        mc.SetShaperStlResolution(polar);
        // The strut's second argument is true only when not sweeping and the shaper profile is an
        // AptProfile that does not refuse geometry.
        mc.SetStrutStlResolution(polar, !EnableSweeping && mc.ShaperProfile is AptProfile { RefusesGeometry: false });

        // Collision flags are reset only when either solid instance changed.
        if (!ReferenceEquals(oldShaperBrick, mc.ShaperTopoBrick?.GetSolid()) ||
            !ReferenceEquals(oldStrutBrick, mc.StrutTopoBrick?.GetSolid()))
        {
            var me = CurrentEquipment;
            if (me == null) { return; }

            me.ResetCollisionFlags();
        }
    }

    public void WaitAll() => WaitAll(CancellationToken.None);

    /// <summary>
    /// Waits for the parallel proc first, then for the loose runner's last action.
    /// </summary>
    public void WaitAll(CancellationToken cancellationToken)
    {
        GetParallelProc().WaitAll(cancellationToken);
        LooseRunner.WaitLastActionDone();
    }

    /// <summary>
    /// Waits for all work before disposing the runners, the writer and the strip, then detaches UI
    /// subscribers. Later calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                this.WaitAll();
                LooseRunner.Dispose();
                GetParallelProc().Dispose();
                GetStepWriter().Dispose();
                ClStrip.Dispose();
                UiPostStepAction = null;
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Created lazily on first access. LazyInitializer may run the factory more than once in a
    /// race, but only one reader is kept.
    /// </summary>
    public StepPhysicsChannelReader StepPhysicsChannelReader =>
        LazyInitializer.EnsureInitialized(ref _stepPhysicsChannelReader,
            () => new StepPhysicsChannelReader(
                StepPhysicsChannels,
                () => CurrentEquipment,
                () => MachiningToolHouse))!;

    public MachiningActRunner GetMillingActRunner()
    {
        return this;
    }

    /// <summary>
    /// Null until NoteNcPipelineReset records a step count.
    /// </summary>
    public int? NcPipelineResetStepIndex
    {
        get
        {
            int index = Volatile.Read(ref _resetStepIndex);
            if (index >= 0)
            {
                return index;
            }
            return null;
        }
    }

    /// <summary>
    /// Records the strip count once; the first call after a clear wins through the
    /// compare-exchange. It does nothing after dispose or while the strip is empty. The count is
    /// read under the strip's clear lock in read mode.
    /// </summary>
    public void NoteNcPipelineReset()
    {
        if (_disposedValue)
        {
            return;
        }
        var clearLock = ClStrip.StripPosesClearLock;
        clearLock.EnterReadLock();
        try
        {
            int count = ClStrip.StripPoses.Count;
            if (count > 0)
            {
                Interlocked.CompareExchange(ref _resetStepIndex, count, -1);
            }
        }
        finally
        {
            clearLock.ExitReadLock();
        }
    }
}

#pragma warning restore 1591
