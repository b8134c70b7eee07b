using Hi.Common.FileLines;
using Hi.CutterLocations.ClStrips;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Common.ParallelBulkUtils;
using Hi.Common.PathUtils;
using Hi.Collision;
using Hi.Geom;
using Hi.Licenses;
using NormeTo;
using Hi.MachiningSteps;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcOpt;
using TalvoVan;
using NormeTo.MachiningEquipmentUtils;
using TalvoVan.Topo;
using Hi.Milling.MillingTools;
using Hi.NcParsers;
using Hi.NcParsers.NcWriteback;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;
using Hi.NcMech.Xyzabc;
using DrameLio;
using DrameLio.Xyzabc;
using Hi.MillingForces.Fittings;
using DrameLio.Acts;
using Hi.NcParsers.Syntaxs;
using NormeTo.Milling;
using App.Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace Hi.MachiningProcs
{
    /// <summary>
    /// Subscribes to the host's pace player in the constructor and to its cancellation token
    /// through PacePlayee; Dispose removes both, so a session that is never disposed stays
    /// reachable from the player.
    /// </summary>
    public class MachiningSession : IDisposable
    {
        /// <summary>
        /// Alert text for the PlayerLockedOnAnotherThread refusal, shared by play and act admission
        /// and by ReportActRegistrationRefused.
        /// </summary>
        public const string PlayRefusedForTheLockedPlayerSentence = "The player is running or paused: this session's play belongs to the mission on the player thread, and a second play from another thread would build steps underneath it. Wait for the mission to finish, or stop it first.";
        public const string PlayRefusedForTheTeardownSentence = "An NC program cannot be played on this session while the player is being reset, since the reset ends the session: play after the reset.";

        const string PlayRefusedForAnotherJobSentence = "The player is running or paused: this session's steps are being built on the player thread -- the mission, or a job such as the step-physics recompute -- and an act from another thread would build its steps among them. Wait for it to finish, or stop it first.";
        /// <summary>
        /// Alert text for the AnotherThreadPlaying refusal of both NC plays and acts.
        /// </summary>
        const string PlayRefusedForAnotherThreadSentence = "An NC program is being played on this session by another thread; an act played now would build its steps among that play's. Wait for it to finish first.";
        /// <summary>
        /// Alert text used only by ReportActRefusedForTheTeardown, which both act-admission paths
        /// call for a teardown refusal.
        /// </summary>
        public const string ActRefusedForTheTeardownSentence = "An act cannot be played on this session while the session is being torn down by a player reset, a runtime reset, a session end or a project change, since its steps would land on the strip that teardown clears: play it after the teardown.";

        /// <summary>
        /// Title of every refusal alert raised by this class.
        /// </summary>
        const string PlayRefusedTitle = "Play Refused";

        /// <summary>Why an NC program can not start a build on this session.</summary>
        public enum NcLinesRegistrationRefusal
        {
            /// <summary>
            /// Registration granted; the caller's depth in _NcLinesDepthByThread was incremented.
            /// </summary>
            None,
            /// <summary>
            /// A thread other than the caller already holds an NC-line registration; this check
            /// runs first, so it wins over the other reasons.
            /// </summary>
            AnotherThreadPlaying,
            /// <summary>
            /// A teardown depth is open, and the caller neither plays already on this thread nor is
            /// the player thread.
            /// </summary>
            TeardownInFlight,
            /// <summary>
            /// The pace player is locked, and the caller is not the player thread, not re-entering
            /// its own play and not a parallel-proc worker.
            /// </summary>
            PlayerLockedOnAnotherThread,
        }
        /// <summary>Why an act registration does not run.</summary>
        public enum ActRegistrationRefusal
        {
            /// <summary>
            /// Admitted; set both for in-play callers, which are not counted, and for outside
            /// callers, which are counted until ExitAct.
            /// </summary>
            None,
            /// <summary>
            /// Checked before the player lock, so a teardown running while the player is locked
            /// reports as a teardown.
            /// </summary>
            TeardownInFlight,
            /// <summary>
            /// Any lock on the pace player refuses an outside act, because this check runs only
            /// after the caller proved it is not the player thread.
            /// </summary>
            PlayerLockedOnAnotherThread,
            /// <summary>
            /// Any registered NC play refuses an outside act, since the caller has no play of its
            /// own on this thread.
            /// </summary>
            AnotherThreadPlaying,
        }

        /// <summary>Why a pace-checked NC-program call does not run.</summary>
        public enum PacedPlayRefusal
        {
            /// <summary>
            /// No refusal; also returned at once for parallel-proc worker threads by
            /// FindPacedCallRefusal.
            /// </summary>
            None,
            /// <summary>
            /// Checked before AnotherThreadPlaying, so when both hold, this reason is the one
            /// reported.
            /// </summary>
            PlayerLockedOnAnotherThread,
            /// <summary>
            /// A play is registered on a thread other than the caller's.
            /// </summary>
            AnotherThreadPlaying,
        }

        /// <summary>
        /// Most members guard Host with null checks, but RunNcLines, _RunFile, PlayNc and the
        /// warning helpers dereference it directly, so a play needs a non-null host.
        /// </summary>
        public IMachiningService Host { get { return _Host; } }
        readonly IMachiningService _Host;
        /// <summary>
        /// Starts the fingerprint table at the current strip pose count, or 0 with no host or
        /// strip, and clears the act log so earlier entries do not carry into this session.
        /// </summary>
        public MachiningSession(IMachiningService host) {
            this._Host = host;
            PhysicsInputFingerprints.BeginRecordAt(host?.ClStrip?.StripPosesCount ?? 0);
            host?.MachiningActRunner?.ClearActLog();
            var pacePlayer = host?.PacePlayer;
            if (pacePlayer != null)
            {
                // The delegate is kept in a field so Dispose can unsubscribe the same instance
                // from IsFinishedChangedEvent.
                this._PlayerFinDisarmsReset = _OnPlayerIsFinishedChanged;
                pacePlayer.IsFinishedChangedEvent += this._PlayerFinDisarmsReset;
            }
        }
        /// <summary>
        /// Stays null when the host had no pace player at construction, and is set back to null
        /// after Dispose unsubscribes it.
        /// </summary>
        Action<bool> _PlayerFinDisarmsReset;

        public int FileIndexOnRunCommand { get { return _FileIndexOnRunCommand; } set { _FileIndexOnRunCommand = value; } }
        int _FileIndexOnRunCommand;

        /// <summary>
        /// Holds the syntax-piece layers, deferred freezes and resume request of the NC pipeline;
        /// ResetNcPipeline resets it and Dispose disposes it.
        /// </summary>
        public NcRunnerSessionState NcRunnerSessionState { get { return _NcRunnerSessionState; } }
        readonly NcRunnerSessionState _NcRunnerSessionState = new NcRunnerSessionState();

        /// <summary>
        /// Default sink for refusal alerts, anchor and resume warnings and end-of-play warnings
        /// whenever a caller passes no progress.
        /// </summary>
        public ShellProgress ShellProgress { get { return _ShellProgress; } }
        readonly ShellProgress _ShellProgress = new ShellProgress();

        /// <summary>
        /// The Warned* collections record which tools, files and findings have already been warned
        /// about, so each warning is reported once until RearmOneShotToolWarnings clears them.
        /// </summary>
        public HashSet<IMachiningTool> WarnedFluteMaterialMissingTools { get { return _WarnedFluteMaterialMissingTools; } }
        readonly HashSet<IMachiningTool> _WarnedFluteMaterialMissingTools = new HashSet<IMachiningTool>();
        public HashSet<IMachiningTool> WarnedShankMaterialMissingTools { get { return _WarnedShankMaterialMissingTools; } }
        readonly HashSet<IMachiningTool> _WarnedShankMaterialMissingTools = new HashSet<IMachiningTool>();
        public HashSet<string> WarnedUnreadableMaterialFiles { get { return _WarnedUnreadableMaterialFiles; } }
        readonly HashSet<string> _WarnedUnreadableMaterialFiles = new HashSet<string>();
        public Dictionary<string, (string, string)> WarnedCutterGeometryFindings { get { return _WarnedCutterGeometryFindings; } }
        readonly Dictionary<string, (string, string)> _WarnedCutterGeometryFindings = new Dictionary<string, (string, string)>();
        public HashSet<IMachiningTool> WarnedShaperProfileTools { get { return _WarnedShaperProfileTools; } }
        readonly HashSet<IMachiningTool> _WarnedShaperProfileTools = new HashSet<IMachiningTool>();
        public HashSet<IMachiningTool> WarnedStickConvexTools { get { return _WarnedStickConvexTools; } }
        readonly HashSet<IMachiningTool> _WarnedStickConvexTools = new HashSet<IMachiningTool>();
        public HashSet<IMachiningTool> WarnedFluteCountZeroTools { get { return _WarnedFluteCountZeroTools; } }
        readonly HashSet<IMachiningTool> _WarnedFluteCountZeroTools = new HashSet<IMachiningTool>();
        public HashSet<(string, (string, double, double, double, bool))> WarnedThermalConstantMaterials { get { return _WarnedThermalConstantMaterials; } }
        readonly HashSet<(string, (string, double, double, double, bool))> _WarnedThermalConstantMaterials = new HashSet<(string, (string, double, double, double, bool))>();
        public Dictionary<string, (bool, double, double, double)> WarnedShankMassShapeIssues { get { return _WarnedShankMassShapeIssues; } }
        readonly Dictionary<string, (bool, double, double, double)> _WarnedShankMassShapeIssues = new Dictionary<string, (bool, double, double, double)>();

        /// <summary>
        /// Clears all nine one-shot warning collections, so every tool warning can be raised once
        /// more.
        /// </summary>
        public void RearmOneShotToolWarnings()
        {
            WarnedFluteMaterialMissingTools.Clear();
            WarnedShankMaterialMissingTools.Clear();
            WarnedUnreadableMaterialFiles.Clear();
            WarnedCutterGeometryFindings.Clear();
            WarnedShaperProfileTools.Clear();
            WarnedStickConvexTools.Clear();
            WarnedFluteCountZeroTools.Clear();
            WarnedThermalConstantMaterials.Clear();
            WarnedShankMassShapeIssues.Clear();
        }

        /// <summary>
        /// Physics packs cached by tool id; the concurrent dictionary allows GetOrAdd and indexer
        /// writes without taking the session lock.
        /// </summary>
        readonly ConcurrentDictionary<int, MillingToolPhysicsPack> _ToolPhysicsPacks = new ConcurrentDictionary<int, MillingToolPhysicsPack>();

        /// <summary>
        /// Returns null when the host has no tool house or the id is unknown. The first call for an
        /// id builds through GetOrAdd. A cached pack that is null or stale for the current tool and
        /// workpiece cutting parameters is rebuilt and overwrites the entry. For example, tool 3 is
        /// built on first use and rebuilt after its parameters change. GetOrAdd may run its factory
        /// more than once under contention, so a tool fingerprint can be recorded twice.
        /// </summary>
        public MillingToolPhysicsPack GetToolPhysicsPack(int toolId)
        {
            IMachiningTool tool = null;
            Host.MachiningToolHouse?.TryGetValue(toolId, out tool);
            if (tool == null) {
                return null;
            }
            ICuttingPara cuttingPara = Host.MachiningEquipment?.Workpiece?.CuttingPara;
            var pack = _ToolPhysicsPacks.GetOrAdd(toolId, id => _BuildToolPhysicsPack(toolId, tool, cuttingPara));
            if (pack == null || pack.IsStaleFor(tool, cuttingPara)) {
                pack = _BuildToolPhysicsPack(toolId, tool, cuttingPara);
                _ToolPhysicsPacks[toolId] = pack;
            }
            return pack;
        }
        /// <summary>
        /// Records the tool's fingerprint before every build, so the table covers the inputs of
        /// each pack that is handed out.
        /// </summary>
        MillingToolPhysicsPack _BuildToolPhysicsPack(int toolId, IMachiningTool tool, ICuttingPara cuttingPara)
        {
            PhysicsInputFingerprints.RecordTool(toolId, tool);
            return MillingToolPhysicsPack.Build(tool, cuttingPara);
        }
        /// <summary>
        /// Empties the cache so the next GetToolPhysicsPack rebuilds every pack; RunNcLines calls
        /// this at the start of each play, and OptimizeNcFiles calls it when no play is running.
        /// </summary>
        public void InvalidateToolPhysicsPacks()
        {
            _ToolPhysicsPacks.Clear();
        }

        /// <summary>
        /// Starts recording in the constructor; plays add the workpiece and current tool, and each
        /// pack build adds its tool.
        /// </summary>
        public PhysicsInputFingerprintTable PhysicsInputFingerprints { get { return _PhysicsInputFingerprints; } }
        readonly PhysicsInputFingerprintTable _PhysicsInputFingerprints = new PhysicsInputFingerprintTable();

        /// <summary>
        /// Records the workpiece and the tool held by the state act runner, using tool id 0 when
        /// there is no runner. A tool that is missing from the tool house is skipped.
        /// </summary>
        void _RecordEquipmentFingerprints()
        {
            var equipment = Host.MachiningEquipment;
            PhysicsInputFingerprints.RecordWorkpiece(equipment?.Workpiece);
            int toolId = Host.MachiningActRunner?.StateActRunner?.ToolId ?? 0;
            var toolHouse = Host.MachiningToolHouse;
            if (toolHouse != null && toolHouse.TryGetValue(toolId, out IMachiningTool tool)) {
                PhysicsInputFingerprints.RecordTool(toolId, tool);
            }
        }

        /// <summary>
        /// Runs the recompute job on the calling thread and returns its result.
        /// </summary>
        public StepPhysicsRecomputeResult RecomputeStepPhysics(StepPhysicsRecomputeOptions options)
        {
            return CreateStepPhysicsRecomputeJob(options).Run();
        }
        /// <summary>
        /// Only constructs the job; the caller decides where and when to call Run.
        /// </summary>
        public StepPhysicsRecomputer CreateStepPhysicsRecomputeJob(StepPhysicsRecomputeOptions options)
        {
            return new StepPhysicsRecomputer(this, options);
        }

        PacePlayee _PacedPlayedPacePlayee;
        CancellationTokenRegistration _PacedPlayedTokenRegistration;

        /// <summary>
        /// Setting this property disposes the previous token registration; disposing a default
        /// registration does nothing. A non-null value with a pace player then registers
        /// ArmResetAfterStop on the player's cancellation token, so cancelling the player arms a
        /// reset. If that token is already cancelled, Register invokes the callback at once.
        /// Setting null only drops the registration.
        /// </summary>
        public PacePlayee PacePlayee
        {
            get { return this._PacedPlayedPacePlayee; }
            set
            {
                this._PacedPlayedPacePlayee = value;
                _PacedPlayedTokenRegistration.Dispose();
                _PacedPlayedTokenRegistration =
                    (value != null && Host?.PacePlayer is { } pacePlayer) ?
                    pacePlayer.CancellationToken.Register(ArmResetAfterStop)
                    : default;
            }
        }
        /// <summary>Does the paced play's lock have its owner on THIS thread.</summary>
        internal bool IsPlayerLockedOnPlayerThread()
        {
            // Without a paced playee this returns false whatever the player's lock state.
            if (PacePlayee == null) {
                return false;
            }
            var pp = Host?.PacePlayer;
            return pp is { IsLocked: true, IsOnPlayerThread: true };
        }

        /// <summary>
        /// Volatile because it is read and written from different threads without the session lock.
        /// </summary>
        public bool PausedByLease
        {
            get { return this._IsPausedByLease; }
            set { this._IsPausedByLease = value; }
        }
        volatile bool _IsPausedByLease;

        /// <summary>
        /// Cleared by _EndOuterPlay when an outer play ends.
        /// </summary>
        public IIndexedFileLine CurrentSourceCommand
        {
            get { return this._CurrentSourceCommand; }
            set { this._CurrentSourceCommand = value; }
        }
        IIndexedFileLine _CurrentSourceCommand;

        public MachiningParallelProc.StepTaskBundle StepTaskBundle
        {
            get { return this._StepTaskBundle; }
            set { this._StepTaskBundle = value; }
        }
        MachiningParallelProc.StepTaskBundle _StepTaskBundle;

        /// <summary>
        /// Set by RaiseCurrentLineEnd before the handlers run, so _OnPreservedLineEnd records its
        /// option at that step.
        /// </summary>
        int _CurrentStepIndex;
        internal int GetCurrentStepIndex() { return _CurrentStepIndex; }
        void SetCurrentStepIndex(int stepIndex) { _CurrentStepIndex = stepIndex; }

        /// <summary>The step index carried by a step-processing result, or null when it carries none.</summary>
        internal static int? ResolveStepIndex(object item)
        {
            // A bundle whose task was cancelled yields null. A bundle with no task yields its
            // StepIndex, because the null-conditional compares null with true. A SkippedStep
            // yields the index after it. Any other result yields null, and RunNcLines then skips
            // the stroke-limit check.
            if (item is MachiningParallelProc.StepTaskBundle bundle) {
                if (bundle.GetStepTask()?.IsCanceled != true) {
                    return bundle.StepIndex;
                }
                return null;
            }
            if (item is SkippedStep skippedStep) {
                return skippedStep.NextStepIndex;
            }
            return null;
        }

        /// <summary>Fired once by <see cref="RaiseCurrentLineEnd"/>, then cleared.</summary>
        public event Action<CancellationToken> OnCurrentLineEnd;
        /// <summary>
        /// The step index is set first so handlers can read it. The finally clears the event even
        /// when a handler throws, so each subscription fires at most once. A handler that
        /// subscribes again during the call is dropped, because the clearing runs after the
        /// invocation.
        /// </summary>
        internal void RaiseCurrentLineEnd(int stepIndex, CancellationToken cancellationToken)
        {
            SetCurrentStepIndex(stepIndex);
            try {
                OnCurrentLineEnd?.Invoke(cancellationToken);
            } finally {
                OnCurrentLineEnd = null;
            }
        }
        /// <summary>The current NcOpt option settings</summary>
        public NcOptOption NcOptOption { get { return _NcOptOption; } set { _NcOptOption = value; } }
        NcOptOption _NcOptOption;
        /// <summary>
        /// Maps a step index to a copy of the NcOptOption in force from that step on; readers and
        /// writers lock on the list itself.
        /// </summary>
        public SortedList<int, NcOptOption> StepIndexToNcOptOptionSortedList { get { return _StepIndexToNcOptOptionSortedList; } set { _StepIndexToNcOptOptionSortedList = value; } }
        SortedList<int, NcOptOption> _StepIndexToNcOptOptionSortedList = new SortedList<int, NcOptOption>();
        public bool IsNcOptOptionListUpdatedByStep { get { return _IsNcOptOptionListUpdatedByStep; } set { _IsNcOptOptionListUpdatedByStep = value; } }
        bool _IsNcOptOptionListUpdatedByStep;
        /// <summary>Update the NcOptOption list to match the current NcOptOption if needed, based on the current step index.</summary>
        /// <param name="stepIndex"></param>
        /// <returns>Whether the list was updated.</returns>
        public bool UpdateNcOptOptionMapIfNeeded(int stepIndex)
        {
            lock (StepIndexToNcOptOptionSortedList) {
                var count = StepIndexToNcOptOptionSortedList.Count;
                if (count > 0 && object.Equals(StepIndexToNcOptOptionSortedList.Values[count - 1], NcOptOption)) {
                    return false;
                }
                StepIndexToNcOptOptionSortedList[stepIndex] = NcOptOption is { }o ? new NcOptOption(o) : null;
                return true;
            }
        }
        /// <summary>
        /// Null means no pairing flag is set, and the per-step map is then left alone.
        /// </summary>
        public bool? CwePhasePairing { get { return CwePhasePairing_; } set { CwePhasePairing_ = value; } }
        bool? CwePhasePairing_;
        public SortedList<int, bool> StepIndexToCwePhasePairingSortedList { get { return _StepIndexToCwePhasePairingSortedList; } }
        readonly SortedList<int, bool> _StepIndexToCwePhasePairingSortedList = new SortedList<int, bool>();
        /// <summary>Record the pairing flag at the step if it differs from the last record. Null flag no-op.</summary>
        public bool UpdateCwePhasePairingMapIfNeeded(int stepIndex)
        {
            if (!CwePhasePairing_.HasValue) {
                return false;
            }
            var pp = CwePhasePairing_.Value;
            lock (StepIndexToCwePhasePairingSortedList) {
                var count = StepIndexToCwePhasePairingSortedList.Count;
                if (count > 0 && StepIndexToCwePhasePairingSortedList.Values[count - 1] == pp) {
                    return false;
                }
                StepIndexToCwePhasePairingSortedList[stepIndex] = pp;
                return true;
            }
        }
        /// <summary>
        /// Locks the list so a concurrent update or lookup does not see it half cleared.
        /// </summary>
        public void ClearCwePhasePairingMap() {
            lock (StepIndexToCwePhasePairingSortedList) {
                StepIndexToCwePhasePairingSortedList.Clear();
            }
        }
        /// <summary>The pairing flag in force at a step (null before the first record or when the map is empty).</summary>
        public bool? GetCwePhasePairingAt(int stepIndex)
        {
            lock (StepIndexToCwePhasePairingSortedList) {
                var ks = StepIndexToCwePhasePairingSortedList.Keys;
                int lo = 0, hi = ks.Count - 1, best = -1;
                while (lo <= hi) {
                    int mid = lo + (hi - lo) / 2;
                    if (ks[mid] <= stepIndex) { best = mid; lo = mid + 1; } else { hi = mid - 1; }
                }
                return best < 0 ? null : StepIndexToCwePhasePairingSortedList.Values[best];
            }
        }

        /// <summary>
        /// <seealso cref="Hi.MachiningProcs.MachiningActRunner.MachiningStepBuilt"/>
        /// </summary>
        public event MachiningActRunner.MachiningStepBuiltDelegate MachiningStepBuilt;
        /// <summary>
        /// Each Run* raiser below invokes its event with a null-conditional call, so having no
        /// subscribers is a no-op.
        /// </summary>
        public void RunMachiningStepBuilt(MachiningStep preStep, MachiningStep curStep) { MachiningStepBuilt?.Invoke(preStep, curStep); }

        public event Action<MachiningStep> MachiningStepSelected;
        public void RunMachiningStepSelected(MachiningStep machiningStep) { MachiningStepSelected?.Invoke(machiningStep); }

        public event Action<SyntaxPiece> SyntaxPieceRan;
        public void RunSyntaxPieceRan(SyntaxPiece syntaxPiece) { SyntaxPieceRan?.Invoke(syntaxPiece); }
        public event Action<SourcedActEntry> SourcedActEntry;
        public void RunSourcedActEntry(SourcedActEntry entry) { SourcedActEntry?.Invoke(entry); }
        public event Action NcFileRan;
        public void RunNcFileRan() { NcFileRan?.Invoke(); }
        /// <summary>
        /// When true, RunNcLines yields one pause as the sentence source changes and then clears
        /// the flag, so each set steps one sentence.
        /// </summary>
        public bool IsSteppingSentence { get => _IsSteppingSentence; set => _IsSteppingSentence = value; }
        bool _IsSteppingSentence;

        /// <summary>
        /// Holds one thread id per counted act registration; duplicates are allowed, and ExitAct
        /// removes one per call.
        /// </summary>
        readonly List<int> _ActThreadIds = new List<int>();
        /// <summary>
        /// Guards every admission field below, and the teardown and act counters.
        /// </summary>
        readonly object _RuningThreadIdSetLock = new object();
        /// <summary>
        /// Maps a thread id to how deeply that thread has registered NC plays; entries are removed
        /// at depth zero, so Count equals the number of playing threads.
        /// </summary>
        readonly Dictionary<int, int> _NcLinesDepthByThread = new Dictionary<int, int>();
        /// <summary>
        /// Id of the player thread while it holds a play registration, otherwise -1; a play on this
        /// thread does not block a teardown.
        /// </summary>
        int _OwnerThreadId = -1;
        /// <summary>
        /// Per-thread nesting depth set by Enter/ExitNestedNcLines, separate from the registration
        /// depth.
        /// </summary>
        readonly Dictionary<int, int> _NestedPlayDepthByThread = new Dictionary<int, int>();
        /// <summary>
        /// Number of open teardowns; a non-exclusive begin may nest.
        /// </summary>
        int _SessionTeardownDepth;
        /// <summary>
        /// Number of acts registered by threads outside any play; while it is above zero, teardown
        /// is refused with ActInFlight.
        /// </summary>
        int _PacedPlayedElsewhereCount;

        /// <summary>Is an NC program being played right now, on any thread.</summary>
        public bool IsRunningNcLines { get { lock (_RuningThreadIdSetLock) { return _NcLinesDepthByThread.Count > 0; } } }
        /// <summary>Is an NC program being played on the calling thread right now.</summary>
        public bool IsRunningNcLinesOnThisThread { get { lock (_RuningThreadIdSetLock) { return _NcLinesDepthByThread.ContainsKey(Environment.CurrentManagedThreadId); } } }
        /// <summary>Is an NC program being played on another thread right now.</summary>
        public bool IsRunningNcLinesOnOtherThreads
        {
            get
            {
                int thisThreadId = Environment.CurrentManagedThreadId;
                lock (_RuningThreadIdSetLock) {
                    // Example: depths {7: 1, 9: 1} seen from thread 7 give 2 > 1, so true; {7: 1}
                    // alone from thread 7 gives 1 > 1, so false.
                    return _NcLinesDepthByThread.Count > (_NcLinesDepthByThread.ContainsKey(thisThreadId) ? 1 : 0);
                }
            }
        }
        /// <summary>How many threads are inside a play right now.</summary>
        public int NcLinesPlayingThreadCount { get { lock (_RuningThreadIdSetLock) { return _NcLinesDepthByThread.Count; } } }
        /// <summary>This thread's play depth; 0 = not playing on this thread.</summary>
        public int NcLinesDepthOnThisThread
        {
            get
            {
                lock (_RuningThreadIdSetLock) {
                    return _NcLinesDepthByThread.TryGetValue(Environment.CurrentManagedThreadId, out var myDepth) ? myDepth : 0;
                }
            }
        }
        /// <summary>A play of this session is in flight on a thread other than the owner thread pinned by the player thread.</summary>
        public bool IsRunningNcLinesOffThePlayerThread { get { lock (_RuningThreadIdSetLock) { return _IsRunningNcLinesOffThePlayerThread(); } } }
        /// <summary>
        /// The caller must hold _RuningThreadIdSetLock. Example: owner 5 and thread 8 both playing
        /// give 2 &gt; 1, so true; only thread 8 with no owner gives 1 &gt; 0, so true; only the
        /// owner gives false.
        /// </summary>
        bool _IsRunningNcLinesOffThePlayerThread() {
            int playingThreadCount = _NcLinesDepthByThread.Count;
            int ownerCount = (_OwnerThreadId < 0 || !_NcLinesDepthByThread.ContainsKey(_OwnerThreadId)) ? 0 : 1;
            return playingThreadCount > ownerCount;
        }

        /// <summary>
        /// Start the session teardown. MUST be paired with <see cref="EndSessionTeardown"/> in a finally when true.
        /// </summary>
        public bool TryBeginSessionTeardown() { return TryBeginSessionTeardown(false, out _); }

        /// <summary>
        /// Start the session teardown; <paramref name="exclusive"/> also refuses a teardown already in flight and a player
        /// locked off the player thread. Pair a true return with <see cref="EndSessionTeardown"/> in a finally.</summary>
        public bool TryBeginSessionTeardown(bool exclusive, out SessionTeardownRefusal refusal)
        {
            lock (_RuningThreadIdSetLock) {
                if (_IsRunningNcLinesOffThePlayerThread()) {
                    refusal = SessionTeardownRefusal.AnotherThreadPlaying;
                    return false;
                }
                if (_PacedPlayedElsewhereCount > 0) {
                    refusal = SessionTeardownRefusal.ActInFlight;
                    return false;
                }
                if (exclusive && _SessionTeardownDepth > 0) {
                    refusal = SessionTeardownRefusal.TeardownInFlight;
                    return false;
                }
                if (exclusive) {
                    var pp = Host?.PacePlayer;
                    if (pp != null && pp.IsLocked && !pp.IsOnPlayerThread) {
                        refusal = SessionTeardownRefusal.PlayerLockedOnAnotherThread;
                        return false;
                    }
                }
                refusal = SessionTeardownRefusal.None;
                _SessionTeardownDepth++;
                return true;
            }
        }

        /// <summary>Why the session teardown is not taken.</summary>
        public enum SessionTeardownRefusal
        {
            None,
            AnotherThreadPlaying,
            ActInFlight,
            TeardownInFlight,
            PlayerLockedOnAnotherThread,
        }

        /// <summary>
        /// End the session teardown started by a true <see cref="TryBeginSessionTeardown()"/>.</summary>
        public void EndSessionTeardown()
        {
            lock (_RuningThreadIdSetLock) {
                if (_SessionTeardownDepth > 0)
                    _SessionTeardownDepth--;
            }
        }
        public bool IsSessionTeardownInFlight { get { lock (_RuningThreadIdSetLock) { return _SessionTeardownDepth > 0; } } }
        public bool IsPlayingActOffThePlayerThread { get { lock (_RuningThreadIdSetLock) { return _PacedPlayedElsewhereCount > 0; } } }
        /// <summary>Start an act registration; pair a true return with <see cref="ExitAct"/>.</summary>
        public bool TryEnterAct()
        {
            return TryEnterAct(out _);
        }
        /// <summary>Like <see cref="TryEnterAct()"/>, and <paramref name="refusal"/> names the reason of a refusal.</summary>
        public bool TryEnterAct(out ActRegistrationRefusal refusal)
        {
            lock (_RuningThreadIdSetLock) {
                var pid = Host?.PacePlayer;
                bool ownsPlay = pid?.IsOnPlayerThread ?? false;
                bool ownsPlayHere = _NcLinesDepthByThread.ContainsKey(Environment.CurrentManagedThreadId);
                var parallelProc = Host?.MachiningActRunner?.GetParallelProc();
                bool onWorkerThread = parallelProc != null && parallelProc.IsOnWorkerThread();
                refusal = ActRegistrationRefusal.None;
                if (ownsPlay | ownsPlayHere | onWorkerThread) {
                    return true;
                }
                if (_SessionTeardownDepth > 0) {
                    refusal = ActRegistrationRefusal.TeardownInFlight;
                    return false;
                }
                if (pid != null && pid.IsLocked) {
                    refusal = ActRegistrationRefusal.PlayerLockedOnAnotherThread;
                    return false;
                }
                if (_NcLinesDepthByThread.Count > 0) {
                    refusal = ActRegistrationRefusal.AnotherThreadPlaying;
                    return false;
                }
                _PacedPlayedElsewhereCount++;
                _ActThreadIds.Add(Environment.CurrentManagedThreadId);
                return true;
            }
        }
        /// <summary>Alert the refusal of an act registration. <paramref name="messageProgress"/> null reports on the session's ShellProgress.</summary>
        public void ReportActRegistrationRefused(ActRegistrationRefusal refusal, IProgress<IMessage> messageProgress = null)
        {
            var m = messageProgress ?? ShellProgress;
            switch (refusal) {
                case ActRegistrationRefusal.TeardownInFlight:
                    ReportActRefusedForTheTeardown(messageProgress);
                    break;
                case ActRegistrationRefusal.PlayerLockedOnAnotherThread:
                    if (m != null) {
                        MessageUtil.SystemError(m, PlayRefusedTitle, PlayRefusedForTheLockedPlayerSentence, null);
                    }
                    break;
                case ActRegistrationRefusal.AnotherThreadPlaying:
                    if (m != null) {
                        MessageUtil.SystemError(m, PlayRefusedTitle, PlayRefusedForAnotherThreadSentence, null);
                    }
                    break;
            }
        }
        /// <summary>End the act registration <see cref="TryEnterAct()"/> holds.</summary>
        public void ExitAct()
        {
            lock (_RuningThreadIdSetLock) {
                if (_ActThreadIds.Remove(Environment.CurrentManagedThreadId) && _PacedPlayedElsewhereCount > 0)
                    _PacedPlayedElsewhereCount--;
            }
        }
        /// <summary>
        /// Checks only the player lock and other-thread plays, without the worker-thread exemption
        /// or the teardown check of IsPacedActAdmitted; refusals are alerted on i or ShellProgress.
        /// </summary>
        bool _IsPacedCallAdmitted(IProgress<IMessage> i = null)
        {
            IProgress<IMessage> m = i ?? this.ShellProgress;
            switch (_GetPacedPlayRefusal()) {
                case PacedPlayRefusal.PlayerLockedOnAnotherThread:
                    if (m != null) {
                        MessageUtil.SystemError(m, PlayRefusedTitle, PlayRefusedForTheLockedPlayerSentence, null);
                    }
                    return false;
                case PacedPlayRefusal.AnotherThreadPlaying:
                    _AnotherThreadRefusalAlert(i);
                    return false;
                default:
                    return true;
            }
        }
        /// <summary>
        /// The alert helpers below each fall back to ShellProgress and report nothing when both
        /// sinks are null.
        /// </summary>
        void _AnotherThreadRefusalAlert(IProgress<IMessage> i = null) {
            IProgress<IMessage> m = i ?? this.ShellProgress;
            if (m == null) {
                return;
            }
            MessageUtil.SystemError(m, PlayRefusedTitle, PlayRefusedForAnotherThreadSentence, null);
        }
        void _PlayerLockedRefusalAlert(IProgress<IMessage> i = null)
        {
            IProgress<IMessage> m = i ?? this.ShellProgress;
            if (m == null) {
                return;
            }
            MessageUtil.SystemError(m, PlayRefusedTitle, PlayRefusedForTheLockedPlayerSentence, null);
        }
        void _TeardownPlayerRefusalAlert(IProgress<IMessage> i = null) {
            IProgress<IMessage> m = i ?? this.ShellProgress;
            if (m == null) {
                return;
            }
            MessageUtil.SystemError(m, PlayRefusedTitle, PlayRefusedForTheTeardownSentence, null);
        }
        /// <summary>
        /// Any reason other than the two named ones, None included, reports the another-thread
        /// alert, so it should be called only after a refusal.
        /// </summary>
        void _PacedPlayRefusalAlert(NcLinesRegistrationRefusal r, IProgress<IMessage> i = null) {
            switch (r) {
                case NcLinesRegistrationRefusal.TeardownInFlight:
                    _TeardownPlayerRefusalAlert(i);
                    break;
                case NcLinesRegistrationRefusal.PlayerLockedOnAnotherThread:
                    _PlayerLockedRefusalAlert(i);
                    break;
                default:
                    _AnotherThreadRefusalAlert(i);
                    break;
            }
        }
        /// <summary>Whether an act may be played now; a refusal is alerted on <paramref name="messageProgress"/> or the session's ShellProgress.</summary>
        public bool IsPacedActAdmitted(IProgress<IMessage> messageProgress = null)
        {
            var m = messageProgress ?? ShellProgress;
            switch (FindPacedCallRefusal()) {
                case PacedPlayRefusal.PlayerLockedOnAnotherThread:
                    if (m != null) {
                        MessageUtil.SystemError(m, PlayRefusedTitle, PlayRefusedForTheLockedPlayerSentence, null);
                    }
                    return false;
                case PacedPlayRefusal.AnotherThreadPlaying:
                    if (m != null) {
                        MessageUtil.SystemError(m, PlayRefusedTitle, PlayRefusedForAnotherThreadSentence, null);
                    }
                    return false;
                default:
                    if (_IsActRefusedForTheTeardown()) {
                        ReportActRefusedForTheTeardown(messageProgress);
                        return false;
                    }
                    return true;
            }
        }
        /// <summary>
        /// A parallel-proc worker is never refused. During a teardown, a caller off the player
        /// thread is refused unless it already holds a play registration on this thread. A null
        /// Host counts as being off the player thread.
        /// </summary>
        bool _IsActRefusedForTheTeardown()
        {
            var parallelProc = Host?.MachiningActRunner?.GetParallelProc();
            if (parallelProc != null && parallelProc.IsOnWorkerThread()) {
                return false;
            }
            lock (_RuningThreadIdSetLock) {
                if (_SessionTeardownDepth > 0) {
                    bool offPlayerThread = Host == null || !(Host.PacePlayer?.IsOnPlayerThread ?? false);
                    if (offPlayerThread) {
                        return !_NcLinesDepthByThread.ContainsKey(Environment.CurrentManagedThreadId);
                    }
                }
                return false;
            }
        }
        /// <summary>Alert the <see cref="ActRefusedForTheTeardownSentence"/> refusal.</summary>
        public void ReportActRefusedForTheTeardown(IProgress<IMessage> messageProgress = null)
        {
            var m = messageProgress ?? ShellProgress;
            if (m == null) {
                return;
            }
            MessageUtil.SystemError(m, PlayRefusedTitle, ActRefusedForTheTeardownSentence, null);
        }

        /// <summary>
        /// Reads the player lock outside the session lock, while IsRunningNcLinesOnOtherThreads
        /// takes it. The locked-player reason is checked first and so wins.
        /// </summary>
        PacedPlayRefusal _GetPacedPlayRefusal() {
            var pacePlayer = Host?.PacePlayer;
            if (pacePlayer != null && pacePlayer.IsLocked && !pacePlayer.IsOnPlayerThread) {
                return PacedPlayRefusal.PlayerLockedOnAnotherThread;
            }
            if (IsRunningNcLinesOnOtherThreads) {
                return PacedPlayRefusal.AnotherThreadPlaying;
            }
            return PacedPlayRefusal.None;
        }
        /// <summary>Which refusal (if any) blocks a pace-checked call on this session.</summary>
        public PacedPlayRefusal FindPacedCallRefusal()
        {
            var parallelProc = Host?.MachiningActRunner?.GetParallelProc();
            if (parallelProc != null && parallelProc.IsOnWorkerThread()) {
                return PacedPlayRefusal.None;
            }
            return _GetPacedPlayRefusal();
        }

        /// <summary>
        /// Checks and registration happen under one lock, so two threads cannot both pass. A thread
        /// may register again on itself: thread 4 at depth 1 passes the count test (1 &gt; 1 is
        /// false) and moves to depth 2. A teardown or a locked player blocks only a caller that is
        /// neither playing here nor the player thread, and a worker thread is exempt from the
        /// player lock.
        /// </summary>
        bool _TryBeginNcLines(out NcLinesRegistrationRefusal refusalReason)
        {
            var currentTid = Environment.CurrentManagedThreadId;
            lock (_RuningThreadIdSetLock) {
                bool playingHere = _NcLinesDepthByThread.ContainsKey(currentTid);
                if (_NcLinesDepthByThread.Count > (playingHere ? 1 : 0)) {
                    refusalReason = NcLinesRegistrationRefusal.AnotherThreadPlaying;
                    return false;
                }
                var pid = Host?.PacePlayer;
                bool ownsPlay = pid?.IsOnPlayerThread ?? false;
                if (_SessionTeardownDepth > 0 && !playingHere && !ownsPlay) {
                    refusalReason = NcLinesRegistrationRefusal.TeardownInFlight;
                    return false;
                }
                if (pid != null && pid.IsLocked && !playingHere && !ownsPlay) {
                    var parallelProc = Host?.MachiningActRunner?.GetParallelProc();
                    if (parallelProc == null || !parallelProc.IsOnWorkerThread()) {
                        refusalReason = NcLinesRegistrationRefusal.PlayerLockedOnAnotherThread;
                        return false;
                    }
                }
                _RegisterNcLinesOnThread(currentTid);
                refusalReason = NcLinesRegistrationRefusal.None;
                return true;
            }
        }

        /// <summary>
        /// True while this thread's nested depth is above zero; RunNcLines reads it once, after
        /// registering.
        /// </summary>
        public bool IsNestedNcLines { get {
            lock (_RuningThreadIdSetLock) {
                return _NestedPlayDepthByThread.TryGetValue(Environment.CurrentManagedThreadId, out int d) && d > 0;
            }
        } }
        internal void EnterNestedNcLines() {
            int currentTid = Environment.CurrentManagedThreadId;
            lock (_RuningThreadIdSetLock) {
                _NestedPlayDepthByThread[currentTid] = _NestedPlayDepthByThread.TryGetValue(currentTid, out int d) ? d + 1 : 1;
            }
        }
        /// <summary>
        /// A missing entry is ignored. Depth 1 removes the entry instead of storing 0.
        /// </summary>
        internal void ExitNestedNcLines() {
            int currentTid = Environment.CurrentManagedThreadId;
            lock (_RuningThreadIdSetLock) {
                if (!_NestedPlayDepthByThread.TryGetValue(currentTid, out int d)) {
                    return;
                }
                if (d <= 1) {
                    _NestedPlayDepthByThread.Remove(currentTid);
                    return;
                }
                _NestedPlayDepthByThread[currentTid] = d - 1;
            }
        }

        /// <summary>
        /// The caller must hold the lock. Each registration made from the player thread re-pins the
        /// owner to this thread.
        /// </summary>
        void _RegisterNcLinesOnThread(int currentTid)
        {
            _NcLinesDepthByThread[currentTid] = _NcLinesDepthByThread.TryGetValue(currentTid, out int myDepth) ? myDepth + 1 : 1;
            if (Host?.PacePlayer?.IsOnPlayerThread ?? false) {
                _OwnerThreadId = currentTid; // pin the owner when the first proc run is the player thread
            }
        }

        /// <summary>
        /// Uses the current thread, so it must run on the thread that registered; RunNcLines
        /// captures that thread's id instead.
        /// </summary>
        void _EndNcLines() {
            _EndNcLinesOnThread(Environment.CurrentManagedThreadId);
        }

        /// <summary>
        /// Removes the entry at the last level, and clears the owner only when the owner thread has
        /// fully exited.
        /// </summary>
        void _EndNcLinesOnThread(int currentTid) {
            lock (_RuningThreadIdSetLock) {
                if (!_NcLinesDepthByThread.TryGetValue(currentTid, out int myDepth)) {
                    return; // not registered on this thread (defensive)
                }
                if (myDepth <= 1) {
                    _NcLinesDepthByThread.Remove(currentTid);
                    if (_OwnerThreadId == currentTid) {
                        _OwnerThreadId = -1; // owner fully exited
                    }
                } else {
                    _NcLinesDepthByThread[currentTid] = myDepth - 1;
                }
            }
        }

        /// <summary>
        /// Skips all checks without a workpiece. It throws when the geometry anchor has no
        /// transform to program zero, or when a table anchor exists but the assembly cannot relate
        /// it to the geometry anchor. The message names each unset mount; for example, a fixture
        /// without a table mount plus a workpiece without a fixture mount gives two items and
        /// "are". Without a fixture, only the workpiece mount is checked. A transform that is not
        /// static only warns.
        /// </summary>
        static void _CheckWorkpieceAnchors(MachiningEquipment equipment, ShellProgress progress)
        {
            Workpiece workpiece = equipment?.Workpiece;
            if (workpiece == null) {
                return;
            }
            if (!workpiece.TryGetGeomToProgramZeroMat4d(out mat4d_t mat)) {
                throw new InvalidOperationException($"The workpiece geometry anchor '{workpiece.GeomAnchor?.Name}' has no transform to the program zero anchor '{workpiece.ProgramZeroAnchor?.Name}'.");
            }
            Anchor tableAnchor = equipment.MachiningChain?.GetTableMount()?.GetAnchor();
            if (tableAnchor != null && !equipment.Asmb.TryGetMat4d(tableAnchor, workpiece.GeomAnchor, out mat)) {
                Fixture fixture = equipment.Fixture;
                var missingMounts = new List<string>();
                if (fixture != null && fixture.TableMount == null) {
                    missingMounts.Add("the fixture's table mount");
                }
                if (fixture != null && fixture.WorkpieceMount == null) {
                    missingMounts.Add("the fixture's workpiece mount");
                }
                if (workpiece.FixtureMount == null) {
                    missingMounts.Add("the workpiece's fixture mount");
                }
                string message;
                if (missingMounts.Count <= 0) {
                    message = "The workpiece geometry anchor is not connected to the machine table.";
                } else {
                    message = $"The workpiece geometry anchor is not connected to the machine table: {string.Join(StringTable.CachedText96(), missingMounts)} {(missingMounts.Count == 1 ? "is" : "are")} not set.";
                }
                throw new InvalidOperationException(message);
            }
            if (!workpiece.IsGeomToProgramZeroStatic() && progress != null) {
                MessageUtil.ConfigurationWarningFmt(progress, "Workpiece Anchor", $"The transform from the workpiece geometry anchor '{workpiece.GeomAnchor.Name}' to the program zero anchor '{workpiece.ProgramZeroAnchor.Name}' is not static.", null);
            }
        }

        /// <summary>
        /// Lazy: nothing runs until the first MoveNext, and the finally that unregisters the thread
        /// runs only when the caller enumerates to the end or disposes the enumerator. The caller
        /// should invoke each yielded action: PacePlayer.Pause at pause points, an empty action
        /// after each act result as a pacing point, and FlushTeardown last.
        /// </summary>
        public IEnumerable<Action> RunNcLines(INcRunner ncRunner, string relNcFilePath, IEnumerable<string> lines, CancellationToken cancellationToken)
        {
            ISentenceCarrier sentenceCarrier = null;
            bool isNestedNcLines = false;

            // Yielded as the final action, and captures sentenceCarrier and isNestedNcLines by
            // reference. It waits for all runner work before flushing freezes and monitors. The
            // overload fold is flushed only for outer plays, an open tool section is dropped on
            // cancellation or step refusal, end-of-play warnings need a clean run, and NcFileRan
            // needs no cancellation.
            void FlushTeardown()
            {
                Host.MachiningActRunner.WaitAll();
                bool isCanceled = cancellationToken.IsCancellationRequested;
                // The loop defers a freeze only when the source changes, so the last sentence's
                // piece is deferred here before the flush.
                NcRunnerSessionState.DeferFreeze(sentenceCarrier as SyntaxPiece);
                NcRunnerSessionState.FlushDeferredFreezes();
                Host.RefreshDrawing();
                // With no config, the threshold is 0. A report is emitted and observed only when
                // Flush returns true.
                if (Host.MachiningActRunner.RapidCutMonitor.Flush(Host.MachiningActRunner.Config?.RapidCutVolumeThreshold_mm3 ?? 0d, out RapidCutMonitor.Report report)) {
                    RapidCutMonitor.Emit(in report, Host.StepDiagnosticProgress);
                    Host.MachiningActRunner.ObserveRapidCut(in report);
                }
                if (!isNestedNcLines) {
                    Host.MachiningActRunner.FlushOverloadFold();
                }
                if (isCanceled || Host.MachiningActRunner.StepRefused) {
                    Host.MachiningActRunner.ToolSectionTouchMonitor.DropOpenSection();
                } else {
                    Host.MachiningActRunner.ToolSectionTouchMonitor.Flush(Host.StepDiagnosticProgress);
                }
                if (!isCanceled && !Host.MachiningActRunner.StepRefused) {
                    _WarnIfNoTouchedStep();
                    _WarnIfPhysicsNone();
                    _WarnIfStressNeverEvaluated();
                }
                if (!isCanceled) {
                    RunNcFileRan();
                }
            }

            // Returning before the try means no registration was made, so the finally does not
            // run.
            if (ncRunner == null) {
                MessageUtil.SystemErrorFmt(ShellProgress, "NC Runner", $"No runner is available to play {relNcFilePath}.", null);
                yield break;
            }
            // Skipped when this thread already plays. For example, PlayNc registers depth 1, this
            // play re-registers to depth 2, its finally drops it to 1, and PlayNc's own end brings
            // it to 0.
            if (!IsRunningNcLinesOnThisThread && !_IsPacedCallAdmitted(null)) {
                yield break;
            }
            // Validation exceptions from here to the anchor check propagate out of MoveNext before
            // any registration exists.
            Host.EnsureExecutionEquipment();
            if (Host.MachiningEquipment?.MachiningChain is IXyzabcMachineTool xyzabcMachineTool) {
                XyzabcUtil.RequireEndAnchors(xyzabcMachineTool);
            }
            var equipment = Host.MachiningEquipment;
            if (equipment != null) {
                MachiningChainUtil.RequireRoleBranchesNotErrorTerm(equipment.MachiningChain);
            }
            _CheckWorkpieceAnchors(Host.MachiningEquipment, ShellProgress);
            if (!_TryBeginNcLines(out var refusal)) {
                _PacedPlayRefusalAlert(refusal, null);
                yield break;
            }
            // The id is captured because an iterator can be resumed on another thread; the finally
            // must unregister the thread that registered.
            int playThreadId = Environment.CurrentManagedThreadId;
            long startTimestamp = Stopwatch.GetTimestamp();
            // Nested plays skip the initial wait and fold flush, act dequeue, the start-of-play
            // tool warning, resume building and _EndOuterPlay.
            isNestedNcLines = IsNestedNcLines;
            bool hasLineBegin = false;
            bool isInLineBlock = false;
            bool isCompleted = false;
            bool isStoppedByStepRefusal = false;
            try {
                // The tool or cutting parameters may have changed between plays, so packs are
                // rebuilt on demand.
                InvalidateToolPhysicsPacks();
                if (!isNestedNcLines) {
                    Host.MachiningActRunner?.WaitAll();
                    Host.MachiningActRunner?.FlushOverloadFold();
                }
                bool isSoftNcRunner = ncRunner is SoftNcRunner;
                MachiningActRunner.ActSnapshot actSnapshot = default;
                // Only an outer play on a SoftNcRunner dequeues the pending act snapshot, which
                // the resume request needs later.
                if (!isNestedNcLines & isSoftNcRunner) {
                    actSnapshot = DequeueNextAct();
                }
                _RecordEquipmentFingerprints();
                if (!isNestedNcLines) {
                    Host.MachiningActRunner?.WarnOfEquippedToolAtPlayStart(this, Host.StepDiagnosticProgress);
                }
                if (ncRunner is SoftNcRunner softNcRunner) {
                    // The provider lambdas read Host.BaseDirectory each time they are called, not
                    // once here.
                    var projectFolderDependency = softNcRunner.PipelineNcDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault();
                    if (projectFolderDependency != null) {
                        projectFolderDependency.BaseDirectoryProvider = () => Host.BaseDirectory;
                    }
                    softNcRunner.ConfigureByMachiningChain(equipment?.MachiningChain);
                    if (equipment?.MachiningChain is IXyzabcMachineTool kinematicsTool && softNcRunner.PipelineNcDependencyList?.OfType<NcKinematicsDependency>().FirstOrDefault() is { } kinematicsDependency) {
                        // One solver is built per play over the current kinematic machine and
                        // handed out by the provider.
                        var solver = new XyzabcSolver(kinematicsTool);
                        kinematicsDependency.KinematicsProvider = () => solver;
                    }
                }
                // A missing config counts as true, so the ideal offsets follow the tool house by
                // default.
                if (Host.MachiningActRunner.Config?.IsIdealOffsetDependentOnToolHouse ?? true) {
                    Host.UpdateIdealMillingToolOffsetTableByToolHouse();
                }
                Host.BeginNcRunner();
                Host.MachiningActRunner.ToolSectionTouchMonitor.DropOpenSection();
                // A null NcDiagnosticProgress yields a null disposable, and using on null does
                // nothing.
                using (Host.NcDiagnosticProgress?.BeginRepeatFold()) {
                    Host.MachiningActRunner.ApplyCurrentLeaseState(ShellProgress);
                    // A SoftNcRunner gets a resume request; any other runner marks the resume
                    // consumed, which clears the pending-reset flag and fallback piece.
                    if (!isNestedNcLines && Host != null) {
                        if (isSoftNcRunner) {
                            NcRunnerSessionState.Resume = _BuildResumeRequest(ncRunner, actSnapshot);
                        } else {
                            NoteResumeConsumed();
                        }
                    }
                    // Holds a line-begin piece until the first non-script act from the same
                    // sentence arrives; that act stamps the piece's step index and play ordinal. A
                    // block that produces no such act keeps neither.
                    SyntaxPiece pendingBlockPiece = null;
                    using (var entryEnumerator = ncRunner.RunNcLines(relNcFilePath, lines, this, Host.StepDiagnosticProgress, Host.NcDiagnosticProgress, cancellationToken).GetEnumerator()) {
                        while (entryEnumerator.MoveNext()) {
                            var entry = entryEnumerator.Current;
                            // A refused step ends the loop unless the player holds its own lock;
                            // the finally then arms a reset.
                            if (Host.MachiningActRunner.StepRefused && !IsPlayerLockedOnPlayerThread()) {
                                isStoppedByStepRefusal = true;
                                break;
                            }
                            if (entry.Act is ActLineBegin && entry.SentenceSource is SyntaxPiece beginPiece) {
                                pendingBlockPiece = beginPiece;
                            } else if (pendingBlockPiece != null && entry.Act != null && entry.Act is not ActLineCsScript && ReferenceEquals(entry.SentenceSource, pendingBlockPiece)) {
                                pendingBlockPiece.PlayStepIndex = Host.MachiningActRunner.ShellThreadStepIndex;
                                pendingBlockPiece.PlayOrdinal = NcRunnerSessionState.AllocateBlockPlayOrdinal();
                                pendingBlockPiece = null;
                            }
                            RunSourcedActEntry(entry);
                            // Tracks whether the play stopped between ActLineBegin and ActLineEnd;
                            // the finally saves this for resuming.
                            if (entry.Act is ActLineBegin) {
                                hasLineBegin = isInLineBlock = true;
                            } else if (entry.Act is ActLineEnd) {
                                isInLineBlock = false;
                            }
                            // On a new sentence source, a stepping pause comes first. The new
                            // piece is then announced, and the previous carrier's freeze is
                            // deferred. The first entry has no previous carrier, so it never
                            // pauses.
                            if (!ReferenceEquals(entry.SentenceSource, sentenceCarrier)) {
                                if (sentenceCarrier != null && IsSteppingSentence) {
                                    IsSteppingSentence = false;
                                    yield return Host.PacePlayer.Pause;
                                }
                                RunSyntaxPieceRan(entry.SentenceSource as SyntaxPiece);
                                NcRunnerSessionState.DeferFreeze(sentenceCarrier as SyntaxPiece);
                            }
                            sentenceCarrier = entry.SentenceSource;
                            // Entries without an act only advance the sentence carrier.
                            if (entry.Act == null) {
                                continue;
                            }
                            // Read before expansion, so both maps record the settings in force at
                            // the first step this act builds.
                            int stepIndex = Host.MachiningActRunner.ShellThreadStepIndex;
                            UpdateNcOptOptionMapIfNeeded(stepIndex);
                            UpdateCwePhasePairingMapIfNeeded(stepIndex);
                            // Each expanded act can yield several results, and each result yields
                            // at least one empty action as a pacing point. With pause-on-failure
                            // enabled, a collision result or a failed stroke-limit check on the
                            // result's step yields a pause first.
                            foreach (var act in Host.MachiningActRunner.ExpandToActMcStep(entry.Act, Host.StepDiagnosticProgress)) {
                                foreach (var result in Host.MachiningActRunner.ProcAct(act, this, Host, entry.SentenceSource, cancellationToken, Host.StepDiagnosticProgress)) {
                                    if (Host.IsCollisionDetectionEnabled && Host.EnablePauseOnFailure && result is MechCollisionResult) {
                                        yield return Host.PacePlayer.Pause;
                                    }
                                    int? resultStepIndex = ResolveStepIndex(result);
                                    if (resultStepIndex.HasValue && !Host.CheckStrokeLimitOnStep(resultStepIndex.Value) && Host.EnablePauseOnFailure) {
                                        yield return Host.PacePlayer.Pause;
                                    }
                                    yield return () => { };
                                }
                            }
                        }
                    }
                    // isCompleted is set only when the caller resumes after invoking
                    // FlushTeardown; stopping right after receiving it still counts as incomplete
                    // and arms a reset.
                    yield return FlushTeardown;
                    isCompleted = true;
                }
            } finally {
                // The nested try ensures the thread is unregistered even if usage counting or
                // _EndOuterPlay throws.
                try {
                    UsageMeter.Count("RunNcLines", Stopwatch.GetElapsedTime(startTimestamp));
                    // Resume data is kept only for outer plays that reached a line begin. A reset
                    // is armed when the play was cancelled, did not run to completion, or was
                    // stopped by a step refusal.
                    if ((!isNestedNcLines && Host != null) & hasLineBegin) {
                        _ResumeSyntaxPiece = sentenceCarrier as SyntaxPiece;
                        _ResumeIsInLineBlock = isInLineBlock;
                        if ((!isCompleted || cancellationToken.IsCancellationRequested) | isStoppedByStepRefusal) {
                            ArmResetAfterStop();
                        }
                    }
                    if (!isNestedNcLines) {
                        _EndOuterPlay();
                    }
                } finally {
                    _EndNcLinesOnThread(playThreadId);
                }
            }
        }

        /// <summary>
        /// Set by ArmResetAfterStop and cleared by NoteResumeConsumed; it is passed into the next
        /// resume request.
        /// </summary>
        bool _IsResetPendingAfterStop;
        /// <summary>
        /// Last sentence carrier of an outer play, and whether it stopped inside a line block; used
        /// when no snapshot source exists.
        /// </summary>
        SyntaxPiece _ResumeSyntaxPiece;
        bool _ResumeIsInLineBlock;
        /// <summary>
        /// Source piece captured by DequeueNextAct while a reset is pending; preferred over
        /// _ResumeSyntaxPiece when the snapshot has none.
        /// </summary>
        SyntaxPiece _ResumeFallbackPiece;
        /// <summary>
        /// Serializes DequeueNextAct, so two plays cannot reconcile the same snapshot at once.
        /// </summary>
        readonly object _ResumeLock = new object();

        public bool IsResetPendingAfterStop { get { return _IsResetPendingAfterStop; } }
        public void NoteResumeConsumed()
        {
            _IsResetPendingAfterStop = false;
            _ResumeFallbackPiece = null;
        }
        /// <summary>
        /// Called from RunNcLines' finally, from the player's cancellation token and from a false
        /// finish event. It also marks the reset pending on the act runner.
        /// </summary>
        public void ArmResetAfterStop()
        {
            _IsResetPendingAfterStop = true;
            Host?.MachiningActRunner?.MarkResetPending();
        }

        /// <summary>
        /// Returns null when the state was initialized by a different runner. A snapshot source
        /// piece, or the fallback piece, replaces the last carrier and forces the in-block flag on.
        /// MC values skip NaN and stop at the shorter array; codes {X, Y, Z} with values {1, NaN,
        /// 3} give {X: 1, Z: 3}.
        /// </summary>
        NcRunnerSessionState.ResumeRequest _BuildResumeRequest(INcRunner ncRunner, MachiningActRunner.ActSnapshot snapshot)
        {
            var state = NcRunnerSessionState;
            if (state.InitializedByNcRunner != null && !ReferenceEquals(state.InitializedByNcRunner, ncRunner)) {
                return null;
            }
            var runner = Host?.MachiningActRunner;
            var latestAct = snapshot.GetLatest();
            SyntaxPiece resumePiece = _ResumeSyntaxPiece;
            bool isInLineBlock = _ResumeIsInLineBlock;
            SyntaxPiece sourcePiece = snapshot.GetSource() as SyntaxPiece ?? _ResumeFallbackPiece;
            if (sourcePiece != null) {
                resumePiece = sourcePiece;
                isInLineBlock = true;
            }
            Dictionary<string, double> mcValueByCode = null;
            if (latestAct?.GetMcValues() != null && latestAct.GetMcCodes() != null) {
                mcValueByCode = new Dictionary<string, double>(StringComparer.Ordinal);
                for (int i = 0; i < latestAct.GetMcCodes().Length && i < latestAct.GetMcValues().Length; i++) {
                    if (!double.IsNaN(latestAct.GetMcValues()[i])) {
                        mcValueByCode[latestAct.GetMcCodes()[i]] = latestAct.GetMcValues()[i];
                    }
                }
            }
            var stateActRunner = runner?.StateActRunner;
            // The equipment's current program CL is preferred; the latest act's program point is
            // used only when it has none.
            dvec3d_t? programCl = Host?.MachiningEquipment?.GetProgramCl();
            dvec3d_t? resumeCl = programCl.HasValue ? programCl : latestAct?.GetProgramPoint();
            // When the snapshot has a pending entry, its GetCount() value fills the argument after
            // the resume point; otherwise the state runner's ToolId is used, or 0.
            return new NcRunnerSessionState.ResumeRequest(
                _IsResetPendingAfterStop,
                resumePiece,
                isInLineBlock,
                mcValueByCode,
                resumeCl,
                snapshot.GetHasPending() ? snapshot.GetCount() : stateActRunner?.ToolId ?? 0,
                stateActRunner?.SpindleSpeed_rpm ?? 0d,
                stateActRunner?.SpindleDirection ?? SpindleDirection.Stop,
                stateActRunner?.CoolantMode ?? CoolantMode.Off);
        }

        /// <summary>
        /// Without a pending reset, the snapshot is returned untouched. With one, this records the
        /// fallback piece, reselects a replaced tool, and reconciles the latest act with the
        /// machine. It resets volume removal when the act is stale, or when there is no act but
        /// steps are pending. It then marks the cache, resets the act log, and stores the
        /// reconciled act back.
        /// </summary>
        internal MachiningActRunner.ActSnapshot DequeueNextAct()
        {
            var runner = Host?.MachiningActRunner;
            if (runner == null) {
                return default;
            }
            lock (_ResumeLock) {
                var snapshot = runner.GetActSnapshot();
                if (!_IsResetPendingAfterStop) {
                    return snapshot;
                }
                if (snapshot.GetSource() is SyntaxPiece sourcePiece) {
                    _ResumeFallbackPiece = sourcePiece;
                }
                var latestAct = snapshot.GetLatest();
                if (snapshot.GetHasPending() && snapshot.GetCount() > 0 && runner.IsToolReplaced(snapshot.GetCount())) {
                    runner.SelectTool(snapshot.GetCount(), Host.StepDiagnosticProgress);
                }
                if (latestAct != null) {
                    latestAct = _ReconcileActWithEquipment(runner, latestAct);
                }
                if (latestAct != null ? runner.IsActStale(latestAct) : runner.HasPendingSteps()) {
                    runner.MachiningVolumeRemovalProc.ResetForNewPlay();
                    runner.ApplyResolutionToVolume();
                }
                runner.SetCacheStale(latestAct != null);
                runner.ResetActLog(latestAct);
                snapshot.SetLatest(latestAct);
                return snapshot;
            }
        }

        /// <summary>
        /// On an XYZABC chain with MC values, an act from another chain or with different codes is
        /// cloned onto the current position and owner, with a warning. Otherwise the machine is
        /// moved to the act's point, with non-finite coordinates taken from the current position.
        /// On a CL milling device, the device moves to the program point. It moves only when the
        /// point differs, and other chains return the act unchanged.
        /// </summary>
        MachiningActRunner.ActRecord _ReconcileActWithEquipment(MachiningActRunner runner, MachiningActRunner.ActRecord act)
        {
            IMachiningChain chain = Host.MachiningEquipment?.GetMachiningChain();
            var xyzabcMachineTool = chain as IXyzabcMachineTool;
            if (xyzabcMachineTool != null && act.GetMcValues() != null) {
                if (!ReferenceEquals(act.GetOwner(), runner.GetAuthoredChain()) || act.GetMcCodes() == null || chain.McCodes == null
                    || !act.GetMcCodes().AsSpan().SequenceEqual(chain.McCodes)) {
                    MessageUtil.ConfigurationWarningFmt(ShellProgress, "Resume Position", $"The machine of the last played act differs from the current one; the resume position is taken from the current machine.", null);
                    var reconciled = act.Clone();
                    reconciled.SetMcCodes(chain.McCodes);
                    reconciled.SetMcValues(MachiningActRunner.ComputeMcValues(chain, XyzabcUtil.GetMcXyzabc(xyzabcMachineTool)));
                    reconciled.SetProgramPoint(Host.MachiningEquipment?.GetProgramCl());
                    reconciled.SetOwner(runner.GetAuthoredChain());
                    return reconciled;
                }
                dvec3d_t mcXyzabc = XyzabcUtil.GetMcXyzabc(xyzabcMachineTool);
                dvec3d_t target = _FillNonFinite(MachiningActRunner.BuildPointFromMc(act.GetMcCodes(), act.GetMcValues()), mcXyzabc);
                if (!_IsSamePoint(mcXyzabc, target)) {
                    runner.SetXyzabcMc(xyzabcMachineTool, target);
                }
            } else if (chain is ClMillingDevice clMillingDevice) {
                dvec3d_t? programPoint = act.GetProgramPoint();
                if (programPoint.HasValue) {
                    dvec3d_t point = programPoint.GetValueOrDefault();
                    dvec3d_t? currentCl = Host.MachiningEquipment?.GetProgramCl();
                    if (!(currentCl.HasValue && _IsSamePoint(currentCl.GetValueOrDefault(), point))) {
                        runner.SetClDevicePoint(clMillingDevice, point, Host.StepDiagnosticProgress);
                    }
                }
            }
            return act;
        }

        /// <summary>
        /// Keeps finite components and fills the rest from the fallback: source (10, NaN, 5,
        /// Infinity, 0, 0) with fallback (1, 2, 3, 4, 5, 6) gives (10, 2, 5, 4, 0, 0).
        /// </summary>
        static dvec3d_t _FillNonFinite(dvec3d_t source, dvec3d_t fallback)
        {
            double[] values = new double[6];
            for (int i = 0; i < 6; i++) {
                values[i] = double.IsFinite(source[i]) ? source[i] : fallback[i];
            }
            return new dvec3d_t(values[0], values[1], values[2], values[3], values[4], values[5]);
        }

        /// <summary>
        /// Compares six components with an absolute tolerance of 1e-9: 1.0 and 1.0000000005 match.
        /// NaN on both sides matches, and NaN on one side does not.
        /// </summary>
        static bool _IsSamePoint(dvec3d_t a, dvec3d_t b)
        {
            for (int i = 0; i < 6; i++) {
                double va = a[i];
                double vb = b[i];
                if (double.IsNaN(va) && double.IsNaN(vb)) {
                    continue;
                }
                if (double.IsNaN(va) || double.IsNaN(vb) || Math.Abs(va - vb) > 1e-09) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops line-end handlers and the current command. A Preserve or BeginPreserve still open
        /// at the end of an outer play re-enables optimization without adding a map entry.
        /// </summary>
        void _EndOuterPlay()
        {
            OnCurrentLineEnd = null;
            CurrentSourceCommand = null;
            if (!IsPreservingNcOptOption) {
                return;
            }
            IsPreservingNcOptOption = false;
            IsInPreserveBlock = false;
            if (NcOptOption != null) {
                NcOptOption.EnableOpt = true;
            }
        }

        /// <summary>
        /// Each end-of-play warning is raised at most once per session.
        /// </summary>
        bool _IsNoTouchedStepWarned;
        bool _IsPhysicsNoneWarned;
        bool _IsStressNeverEvaluatedWarned;

        /// <summary>
        /// An empty strip returns before the flag is set, so a later play can still warn. The flag
        /// is set before the progress check, so a null progress also uses up the warning.
        /// </summary>
        void _WarnIfNoTouchedStep()
        {
            if (_IsNoTouchedStepWarned) {
                return;
            }
            ClStrip clStrip = Host.ClStrip;
            if (clStrip == null || clStrip.StripPosesCount == 0) {
                return;
            }
            if (clStrip.StripPosesThreadSafeSelect(pos => pos.MachiningStep).Any(step => step?.IsTouched ?? false)) {
                return;
            }
            _IsNoTouchedStepWarned = true;
            var progress = ShellProgress;
            if (progress == null) {
                return;
            }
            MessageUtil.ConfigurationWarning(progress, "No Cut", "No step of the played program touched the workpiece.", null);
        }

        /// <summary>
        /// Needs physics enabled and a non-empty strip. It warns only when no touched step got a
        /// result and the monitor counted a touched step with a flute envelope, reporting that
        /// count.
        /// </summary>
        void _WarnIfPhysicsNone()
        {
            if (_IsPhysicsNoneWarned) {
                return;
            }
            if (!(Host.MachiningActRunner?.Config?.EnablePhysics ?? false)) {
                return;
            }
            ClStrip clStrip = Host.ClStrip;
            if (clStrip == null || clStrip.StripPosesCount == 0) {
                return;
            }
            PhysicsNoneMonitor monitor = Host.MachiningActRunner.PhysicsNoneMonitor;
            if (monitor.AnyTouchedStepWithResult) {
                return;
            }
            int touchedStepCount = monitor.TouchedStepsWithFluteEnvelope;
            if (touchedStepCount == 0) {
                return;
            }
            _IsPhysicsNoneWarned = true;
            var progress = ShellProgress;
            if (progress == null) {
                return;
            }
            MessageUtil.ConfigurationWarningFmt(progress, "Physics", $"{touchedStepCount} touched steps got no physics result.", null);
        }

        /// <summary>
        /// Lists the tool ids the monitor reports as never having had their stress ratio evaluated;
        /// it needs physics enabled and a non-empty strip.
        /// </summary>
        void _WarnIfStressNeverEvaluated()
        {
            if (_IsStressNeverEvaluatedWarned) {
                return;
            }
            if (!(Host.MachiningActRunner?.Config?.EnablePhysics ?? false)) {
                return;
            }
            ClStrip clStrip = Host.ClStrip;
            if (clStrip == null || clStrip.StripPosesCount == 0) {
                return;
            }
            List<int> toolIds = Host.MachiningActRunner.PhysicsNoneMonitor.ToolsWhoseStressRatioWasNeverEvaluated;
            if (toolIds.Count == 0) {
                return;
            }
            _IsStressNeverEvaluatedWarned = true;
            var progress = ShellProgress;
            if (progress == null) {
                return;
            }
            MessageUtil.ConfigurationWarningFmt(progress, "Tool Stress", $"The stress ratio was never evaluated for the tools {string.Join(StringTable.CachedText96(), toolIds)}.", null);
        }

        /// <summary>
        /// The Play* methods run the play on the calling thread and return false only when it is
        /// refused; the Run* methods return the lazy enumeration for a player to drive.
        /// </summary>
        public bool PlayBrandNcFile(string baseDirectory, string relFilePath, IProgress<IMessage> messageProgress = null)
        {
            return _PlayFile(Host.ActiveNcRunner, baseDirectory, relFilePath, messageProgress);
        }
        public bool PlayCsvFile(string baseDirectory, string relFilePath, IProgress<IMessage> messageProgress = null)
        {
            return _PlayFile(Host.CsvRunner, baseDirectory, relFilePath, messageProgress);
        }
        public bool PlayClFile(string baseDirectory, string relFilePath, IProgress<IMessage> messageProgress = null)
        {
            return _PlayFile(Host.ClRunner, baseDirectory, relFilePath, messageProgress);
        }
        /// <summary>
        /// Registers before enumerating, so RunNcLines sees this thread as already playing and
        /// skips its own pace check. Each non-null action is invoked and followed by a Pace. It
        /// returns true even when the file is missing or the play stops early.
        /// </summary>
        bool _PlayFile(INcRunner ncRunner, string baseDirectory, string relFilePath, IProgress<IMessage> messageProgress)
        {
            if (!_IsPacedCallAdmitted(messageProgress)) {
                return false;
            }
            Host.EnsureExecutionEquipment();
            if (!_TryBeginNcLines(out var refusal)) {
                _PacedPlayRefusalAlert(refusal, messageProgress);
                return false;
            }
            try {
                foreach (var action in _RunFile(ncRunner, baseDirectory, relFilePath)) {
                    if (action != null) {
                        action();
                        PacePlayee?.Pace();
                    }
                }
            } finally {
                _EndNcLines();
            }
            return true;
        }
        public IEnumerable<Action> RunBrandNcFile(string baseDirectory, string relFilePath)
        {
            return _RunFile(Host.ActiveNcRunner, baseDirectory, relFilePath);
        }
        public IEnumerable<Action> RunCsvFile(string baseDirectory, string relFilePath)
        {
            return _RunFile(Host.CsvRunner, baseDirectory, relFilePath);
        }
        public IEnumerable<Action> RunClFile(string baseDirectory, string relFilePath)
        {
            return _RunFile(Host.ClRunner, baseDirectory, relFilePath);
        }
        public bool PlayNcFile(string baseDirectory, string relFilePath, NcKind kind = NcKind.Auto, IProgress<IMessage> messageProgress = null)
        {
            return _PlayFile(_ResolveRunner(kind, relFilePath), baseDirectory, relFilePath, messageProgress);
        }
        public IEnumerable<Action> RunNcFile(string baseDirectory, string relFilePath, NcKind kind = NcKind.Auto)
        {
            return _RunFile(_ResolveRunner(kind, relFilePath), baseDirectory, relFilePath);
        }
        /// <summary>
        /// Auto detects the kind from the path; any kind other than Cl or Csv uses the active NC
        /// runner.
        /// </summary>
        INcRunner _ResolveRunner(NcKind kind, string relFilePath)
        {
            if (kind == NcKind.Auto) {
                kind = NcKindUtil.DetectByPath(relFilePath);
            }
            switch (kind) {
                case NcKind.Cl:
                    return Host.ClRunner;
                case NcKind.Csv:
                    return Host.CsvRunner;
                default:
                    return Host.ActiveNcRunner;
            }
        }
        /// <summary>
        /// Lazy, so the ArgumentNullException for a missing base directory is raised on the first
        /// MoveNext, not at the call. Both values equal to StringTable.CachedText17() yield
        /// nothing. A path refused by the policy or a missing file also yields nothing, the missing
        /// file with an error.
        /// </summary>
        IEnumerable<Action> _RunFile(INcRunner ncRunner, string baseDirectory, string relFilePath)
        {
            var cancellationToken = Host.PacePlayer.CancellationToken;
            string resolvedBaseDirectory = baseDirectory ?? Host.BaseDirectory;
            ArgumentNullException.ThrowIfNull(resolvedBaseDirectory, nameof(baseDirectory));
            if (resolvedBaseDirectory == StringTable.CachedText17() && relFilePath == StringTable.CachedText17()) {
                yield break;
            }
            if (!PathPolicy.Current.TryResolve(resolvedBaseDirectory, relFilePath, PathAccess.Read, ShellProgress, out string filePath)) {
                yield break;
            }
            if (!File.Exists(filePath)) {
                MessageUtil.SystemErrorFmt(ShellProgress, "NC File", $"The file {relFilePath} does not exist.", null);
                yield break;
            }
            string[] lines = File.ReadAllLines(filePath, FileUtil.DetectRoundTripEncoding(filePath));
            foreach (var action in RunNcLines(ncRunner, relFilePath, lines, cancellationToken)) {
                yield return action;
            }
        }

        /// <summary>
        /// Cleared and refilled by each ConvertClToNcFiles call.
        /// </summary>
        public List<NcConversion> NcConversions { get { return _NcConversions; } }
        readonly List<NcConversion> _NcConversions = new List<NcConversion>();

        /// <summary>
        /// Converts the last syntax-piece layer, grouping pieces by source file and writing one
        /// output per group through the template. Each conversion is recorded even when writing is
        /// refused or fails, while the returned list holds only written paths. Existing files are
        /// truncated. An IOException is reported and that file skipped; other exceptions propagate.
        /// Usage is counted only if some file was written.
        /// </summary>
        public IReadOnlyList<string> ConvertClToNcFiles(string baseDirectory, string relNcFileTemplate = "Output/[NcName].nc", IProgress<IMessage> messageProgress = null, IEnumerable<INcDependency> targetNcDependencyList = null)
        {
            long startTimestamp = Stopwatch.GetTimestamp();
            var writtenFiles = new List<string>();
            NcConversions.Clear();
            List<LazyLinkedList<SyntaxPiece>> syntaxPieceLayers = NcRunnerSessionState?.SyntaxPieceLayers;
            if (syntaxPieceLayers == null || syntaxPieceLayers.Count == 0) {
                if (messageProgress != null) {
                    MessageUtil.SystemError(messageProgress, "NC Conversion", "There is no played program to convert.", null);
                }
                return writtenFiles;
            }
            if (baseDirectory == null) {
                baseDirectory = Host?.BaseDirectory;
            }
            // The diagnostics are cleared per conversion, so they hold only this run's findings.
            var diagnosticProgress = Host?.NcManipulationDiagnosticProgress ?? new NcDiagnosticProgress(messageProgress);
            diagnosticProgress.Clear();
            using (diagnosticProgress.BeginRepeatFold()) {
                var converter = NcSynthesisConverter.Create(targetNcDependencyList);
                if (messageProgress != null) {
                    MessageUtil.SystemProgressFmt(messageProgress, "NC Conversion", $"Converting to {converter.TargetBrand} as {relNcFileTemplate}.", null);
                }
                string runnerBrand = NcSynthesisConverter.RunnerBrandOf(targetNcDependencyList);
                // Warns, without stopping, when the runner brand of the target dependencies does
                // not read the text this converter writes.
                if (!converter.WritesTextReadBy(runnerBrand) && messageProgress != null) {
                    MessageUtil.ConfigurationWarningFmt(messageProgress, "NC Conversion", $"The {runnerBrand} runner does not read the text written for {converter.TargetBrand}.", null);
                }
                var groups = syntaxPieceLayers[syntaxPieceLayers.Count - 1]
                    .Where(piece => !string.IsNullOrEmpty(piece.Sentence?.FilePath))
                    .GroupBy(piece => piece.Sentence.FilePath)
                    .ToList();
                // Built once over every piece to be converted, then asked for a factory per output
                // path.
                var dstPieceFactoryProvider = NcWritebackSessionUtil.CreateDstPieceFactoryProvider(NcRunnerSessionState.EffectiveNcDependencyList, groups.SelectMany(group => group));
                foreach (var group in groups) {
                    string relNcFilePath = PathUtil.GetPathByTemplate(relNcFileTemplate, group.Key, StringTable.CachedString899(), StringTable.CachedString900());
                    var dstPieceFactory = dstPieceFactoryProvider(relNcFilePath);
                    var conversion = converter.Convert(group, dstPieceFactory, diagnosticProgress);
                    conversion.SrcFilePath ??= group.Key;
                    NcConversions.Add(conversion);
                    if (PathPolicy.Current.TryResolve(baseDirectory, relNcFilePath, PathAccess.Write, messageProgress, out string filePath)) {
                        try {
                            FileUtil.CreateWithDirectoryIfNotExisted(filePath);
                            using (var fileStream = File.OpenWrite(filePath)) {
                                fileStream.SetLength(0L);
                                using (var writer = new StreamWriter(fileStream)) {
                                    foreach (string line in NcPieceTextUtil.ToLines(conversion.DstPieces)) {
                                        writer.WriteLine(line);
                                    }
                                }
                            }
                        } catch (IOException ex) {
                            if (messageProgress != null) {
                                MessageUtil.SystemErrorFmt(messageProgress, "NC Conversion", $"Writing {relNcFilePath} failed: {ex.Message}", null);
                            }
                            continue;
                        }
                        writtenFiles.Add(relNcFilePath);
                    }
                }
                if (messageProgress != null) {
                    MessageUtil.SystemProgressFmt(messageProgress, "NC Conversion", $"{writtenFiles.Count} files converted to {converter.TargetBrand}: {string.Join(StringTable.CachedText96(), writtenFiles)}", null);
                }
                if (writtenFiles.Count > 0) {
                    UsageMeter.Count("ConvertClToNcFiles", Stopwatch.GetElapsedTime(startTimestamp));
                }
                return writtenFiles;
            }
        }

        public List<NcConversion> NcOptimizations { get { return _NcOptimizations; } }
        readonly List<NcConversion> _NcOptimizations = new List<NcConversion>();

        /// <summary>
        /// The license check runs first. It refuses while a pipeline reset is recorded or when
        /// nothing was played. The delegate null checks run only after those returns, so a null
        /// delegate with no played program returns an empty list instead of throwing. Packs are
        /// invalidated only when no play is running. The result lists each conversion's non-empty
        /// destination path.
        /// </summary>
        public List<string> OptimizeNcFiles(string baseDirectory, string relNcFileTemplate, ICuttingPara millingPara, IProgress<IMessage> messageProgress, CancellationToken cancellationToken, ReadBulkDelegate<StepLuggage> readStepLuggages, ReadBulkDelegate<StepBrief> readStepBriefs, ReadBulkDelegate<StepProbeLuggage> readStepProbeLuggages = null)
        {
            SoftNcOptProc.ThrowIfNotLicensed(messageProgress);
            long startTimestamp = Stopwatch.GetTimestamp();
            var writtenFiles = new List<string>();
            int? resetStepIndex = Host?.MachiningActRunner?.NcPipelineResetStepIndex;
            if (resetStepIndex.HasValue) {
                if (messageProgress != null) {
                    MessageUtil.SystemErrorFmt(messageProgress, "NC Optimization", $"The NC pipeline was reset at step {resetStepIndex.GetValueOrDefault()}; play the program again before optimizing.", null);
                }
                return writtenFiles;
            }
            List<LazyLinkedList<SyntaxPiece>> syntaxPieceLayers = NcRunnerSessionState?.SyntaxPieceLayers;
            if (syntaxPieceLayers == null || syntaxPieceLayers.Count == 0) {
                if (messageProgress != null) {
                    MessageUtil.SystemError(messageProgress, "NC Optimization", "There is no played program to optimize.", null);
                }
                return writtenFiles;
            }
            if (baseDirectory == null) {
                baseDirectory = Host?.BaseDirectory;
            }
            var diagnosticProgress = Host?.NcManipulationDiagnosticProgress ?? new NcDiagnosticProgress(messageProgress);
            diagnosticProgress.Clear();
            using (diagnosticProgress.BeginRepeatFold()) {
                var syntaxPieces = syntaxPieceLayers[syntaxPieceLayers.Count - 1]
                    .Where(piece => !string.IsNullOrEmpty(piece.Sentence?.FilePath))
                    .ToList();
                var machiningSteps = Host.ClStrip.StripPosesThreadSafeSelect(pos => pos.MachiningStep);
                if (!IsRunningNcLines) {
                    InvalidateToolPhysicsPacks();
                }
                var softNcOptProc = new SoftNcOptProc();
                var conversions = softNcOptProc.OptimizeToFiles(millingPara, this, syntaxPieces, machiningSteps, Host.MachiningToolHouse, baseDirectory, relNcFileTemplate, messageProgress, diagnosticProgress, cancellationToken,
                    readStepLuggages ?? throw new ArgumentNullException(nameof(readStepLuggages)),
                    readStepBriefs ?? throw new ArgumentNullException(nameof(readStepBriefs)),
                    readStepProbeLuggages);
                writtenFiles.AddRange(conversions.Select(conversion => conversion.DstFilePath).Where(path => !string.IsNullOrEmpty(path)));
                if (writtenFiles.Count > 0) {
                    UsageMeter.Count("OptimizeNcFiles", Stopwatch.GetElapsedTime(startTimestamp));
                }
                return writtenFiles;
            }
        }

        /// <summary>
        /// Same flow as _PlayFile, with the NC text in place of a file.
        /// </summary>
        public bool PlayNc(string ncText, string fileNameAlternative = "--", IProgress<IMessage> messageProgress = null)
        {
            if (!_IsPacedCallAdmitted(messageProgress)) {
                return false;
            }
            Host.EnsureExecutionEquipment();
            if (!_TryBeginNcLines(out var refusal)) {
                _PacedPlayRefusalAlert(refusal, messageProgress);
                return false;
            }
            try {
                foreach (var action in RunNc(ncText, fileNameAlternative)) {
                    if (action != null) {
                        action();
                        PacePlayee?.Pace();
                    }
                }
            } finally {
                _EndNcLines();
            }
            return true;
        }
        /// <summary>
        /// The text is split and registered at call time, not when enumerated. CRLF is listed
        /// first, so it counts as one break; "G0\r\nG1\n" gives "G0", "G1" and a trailing empty
        /// line. The lines are registered under fileNameAlternative with the line-source
        /// dependency.
        /// </summary>
        public IEnumerable<Action> RunNc(string ncText, string fileNameAlternative = "--")
        {
            string[] lines = ncText.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            if (Host.ActiveNcRunner is SoftNcRunner softNcRunner) {
                softNcRunner.PipelineNcDependencyList?.OfType<NcLineSourceDependency>().FirstOrDefault()?.Register(fileNameAlternative, lines);
            }
            return RunNcLines(Host.ActiveNcRunner, fileNameAlternative, lines, Host.PacePlayer.CancellationToken);
        }

        /// <summary>
        /// Script maps keyed by file line; SessionWriters are disposed and cleared by Dispose.
        /// </summary>
        public Dictionary<FileLineIndex, string> PreBlockScripts { get { return _PreBlockScripts; } }
        readonly Dictionary<FileLineIndex, string> _PreBlockScripts = new Dictionary<FileLineIndex, string>();
        public Dictionary<FileLineIndex, string> PostBlockScripts { get { return _PostBlockScripts; } }
        readonly Dictionary<FileLineIndex, string> _PostBlockScripts = new Dictionary<FileLineIndex, string>();
        public Dictionary<string, StreamWriter> SessionWriters { get { return _SessionWriters; } }
        readonly Dictionary<string, StreamWriter> _SessionWriters = new Dictionary<string, StreamWriter>();

        /// <summary>
        /// IsInPreserveBlock marks an open BeginPreserve; IsPreservingNcOptOption marks that
        /// optimization is turned off and tells _EndOuterPlay to restore it.
        /// </summary>
        bool IsInPreserveBlock { get { return _IsInPreserveBlock; } set { _IsInPreserveBlock = value; } }
        bool _IsInPreserveBlock;
        bool IsPreservingNcOptOption { get { return _IsPreservingNcOptOption; } set { _IsPreservingNcOptOption = value; } }
        bool _IsPreservingNcOptOption;

        /// <summary>
        /// Needs a non-null NcOptOption. Optimization stays off until the current line ends; the
        /// handler fires once because RaiseCurrentLineEnd clears the event.
        /// </summary>
        public void Preserve()
        {
            NcOptOption.EnableOpt = false;
            IsPreservingNcOptOption = true;
            OnCurrentLineEnd += _OnPreservedLineEnd;
        }
        /// <summary>
        /// Inside a preserve block it does nothing, and since the event is cleared, only
        /// EndPreserve or _EndOuterPlay turns optimization back on. Otherwise it re-enables
        /// optimization and records the option at the step RaiseCurrentLineEnd set.
        /// </summary>
        void _OnPreservedLineEnd(CancellationToken cancellationToken)
        {
            if (!IsInPreserveBlock) {
                NcOptOption.EnableOpt = true;
                IsPreservingNcOptOption = false;
                UpdateNcOptOptionMapIfNeeded(GetCurrentStepIndex());
            }
        }
        /// <summary>
        /// Needs a non-null NcOptOption; optimization stays off across lines until EndPreserve or
        /// the end of the outer play.
        /// </summary>
        public void BeginPreserve()
        {
            IsInPreserveBlock = true;
            NcOptOption.EnableOpt = false;
            IsPreservingNcOptOption = true;
        }
        public void EndPreserve()
        {
            IsInPreserveBlock = false;
            NcOptOption.EnableOpt = true;
            IsPreservingNcOptOption = false;
        }
        public void ClearNcOptOptionMap()
        {
            lock (StepIndexToNcOptOptionSortedList) {
                StepIndexToNcOptOptionSortedList.Clear();
            }
        }
        /// <summary>
        /// Notes the reset on the act runner only when the pipeline was initialized, which makes
        /// OptimizeNcFiles refuse until the next play. The state is reset either way.
        /// </summary>
        public void ResetNcPipeline()
        {
            if (NcRunnerSessionState.IsInitialized) {
                Host?.MachiningActRunner?.NoteNcPipelineReset();
            }
            NcRunnerSessionState.Reset();
        }

        /// <summary>
        /// Disposes the session writers, unsubscribes the finish handler when the host still has a
        /// pace player, drops the token registration, and resets then disposes the pipeline state.
        /// </summary>
        public void Dispose()
        {
            foreach (var sw in SessionWriters.Values) {
                sw?.Dispose();
            }
            SessionWriters.Clear();
            if (this._PlayerFinDisarmsReset != null) {
                var pp = Host?.PacePlayer;
                if (pp != null) {
                    pp.IsFinishedChangedEvent -= this._PlayerFinDisarmsReset;
                    this._PlayerFinDisarmsReset = null;
                }
            }
            this._PacedPlayedTokenRegistration.Dispose();
            ResetNcPipeline();
            NcRunnerSessionState.Dispose();
        }

        /// <summary>A player finish while not paused arms <see cref="ArmResetAfterStop"/>.</summary>
        void _OnPlayerIsFinishedChanged(bool i) { if (!i) { ArmResetAfterStop(); } }
    }
}
