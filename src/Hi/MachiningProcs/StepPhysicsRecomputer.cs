/*
 * Rewrites the stored force briefs, luggage and sequential physics state of a recorded machining
 * program after its tool, workpiece or environment inputs changed, without replaying the motion.
 * EvaluateChanges compares the recorded fingerprints with the current ones and puts each step into
 * one of three groups: recompute, rescale or leave alone. It can instead return a refusal that
 * asks for a replay. The Prepare chain then checks the licence, the stored luggage and briefs, and
 * sets up physics packs, spindle caches and the resume state. Each TryRunNextChunk call loads one
 * chunk of steps in parallel, then walks the same steps in order, carrying SeqPhysicsState from
 * step to step and writing amendments, consignments and monitor samples. The run ends when the
 * steps run out, the chain converges with its stored state, or a cancel arrives. Complete or
 * FinishAbandoned then refolds the monitors and records the fingerprints, and a chunk that throws
 * is rolled back before the exception leaves.
 */
using App.Localization;
using App.Motion;
using App.Selection;
using Hi.CutterLocations.ClStrips;
using NormeTo;
using NormeTo.MachiningEquipmentUtils;
using Hi.MachiningSteps;
using Hi.Milling;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using Hi.MillingForces;
using Hi.MillingForces.Fittings;
using Hi.NcMech.Workpieces;
using Hi.Physics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Hi.MachiningProcs
{
    /// <summary>
    /// Recomputes the stored step physics of the recorded machining program whose tool, workpiece or environment inputs changed, one chunk of steps at a time.
    /// </summary>
    /// <remarks>
    /// <see cref="TryRunNextChunk"/> runs one chunk, <see cref="Run"/> runs all of them, <see cref="Cancel"/> stops the run at the next chunk boundary,
    /// and <see cref="Abandon"/> finishes a run the host left before its end.
    /// </remarks>
    public sealed class StepPhysicsRecomputer
    {
        /// <summary>
        /// The session supplies the host service, the fingerprint table, the tool physics packs and
        /// the recorded-from and stale-chain step indices read during preparation and completion.
        /// </summary>
        private readonly MachiningSession session;

        /// <summary>
        /// Supplies the readers and the writer checked in the constructor, plus the chunk size,
        /// target tool, cancellation token, pace callback, drawing refresh stride and slot refill
        /// hook read later.
        /// </summary>
        private readonly StepPhysicsRecomputeOptions options;

        /// <summary>
        /// May be null; every report below is guarded, so a null progress only silences messages.
        /// </summary>
        private readonly IProgress<Common.Messages.IMessage> progress;

        /// <summary>
        /// Stays null until the run ends through a preparation result, an early cancel or Complete;
        /// a run ended by an exception leaves it null.
        /// </summary>
        private StepPhysicsRecomputeResult result;

        private int chunksDone;

        private int chunkCount;

        /// <summary>
        /// Set once Prepare returned null, so later calls go straight to the chunks.
        /// </summary>
        private bool prepared;

        /// <summary>
        /// Once true, TryRunNextChunk returns false and Abandon does nothing; FinishAbandoned sets
        /// it before doing its own work.
        /// </summary>
        private bool finished;

        private IMachiningService service;

        private MachiningActRunner actRunner;

        private MachiningActRunnerConfig config;

        /// <summary>
        /// Taken from the start environment and not updated afterwards; LoadStep fails any
        /// recompute step while it is set.
        /// </summary>
        private bool chipStockTruncation;

        /// <summary>
        /// Snapshot of the strip's steps taken after the runner has waited. Index i is the step
        /// index used by every per-step array, reader and writer, and entries may be null.
        /// </summary>
        private List<MachiningStep> steps;

        private int stepCount;

        /// <summary>
        /// Tool per tool id, looked up in the tool house once; a value is null when the house has
        /// no tool for that id.
        /// </summary>
        private Dictionary<int, IMachiningTool> tools;

        /// <summary>
        /// Verdict of EvaluateChanges. Flags marks recompute steps, Marks rescale steps, Limit is
        /// the first step run, Offset the last selected step, and EntriesById holds the per-tool
        /// change status.
        /// </summary>
        private Selection2 selection;

        private IReadOnlyList<int> toolIds;

        private string toolIdsText;

        /// <summary>
        /// The workpiece's cutting parameters at preparation; every physics pack used must have
        /// been built for this same instance.
        /// </summary>
        private ICuttingPara cuttingPara;

        private Workpiece workpiece;

        private WorkpieceMaterial workpieceMaterial;

        private CoolantHeatCondition coolantHeatCondition;

        private SpindleCapability spindleCapability;

        private double ambientTemperature_K;

        /// <summary>
        /// Packs for the tools used from Limit onward, fetched after the session's packs were
        /// invalidated and checked by reference against tool and cutting parameters.
        /// </summary>
        private Dictionary<int, MillingToolPhysicsPack> physicsPacks;

        /// <summary>
        /// True when at least one run tool with a tool object lacks a thermal session or a thermal
        /// input; carried into the result.
        /// </summary>
        private bool thermalSkipped;

        /// <summary>
        /// One spindle speed cache per step index, each built from the previous one; entries before
        /// Limit stay null.
        /// </summary>
        private SpindleSpeedCache[] spindleCaches;

        /// <summary>
        /// Highest index whose step has a motion step, or -1; its results are attached to the
        /// runner at completion.
        /// </summary>
        private int lastMotionStepIndex;

        /// <summary>
        /// Steps per chunk, which is the options' value when positive, else 1024; also the segment
        /// size of the preparation reads.
        /// </summary>
        private int chunkSize;

        private int parallelism;

        /// <summary>
        /// Current fingerprints of the selected tools that exist; they are written to the table
        /// only when steps were rewritten.
        /// </summary>
        private Dictionary<int, ToolPhysicsFingerprint> toolFingerprints;

        private WorkpiecePhysicsFingerprint workpieceFingerprint;

        /// <summary>
        /// Environment fingerprint at the start of PrepareSelection; the chip-stock and feedback
        /// switches are checked against it.
        /// </summary>
        private EnvironmentPhysicsFingerprint startEnvironment;

        private MachiningEquipment equipment;

        /// <summary>
        /// Environment fingerprint last seen; UpdateEnvironment compares each step's fresh
        /// fingerprint with it.
        /// </summary>
        private EnvironmentPhysicsFingerprint currentEnvironment;

        /// <summary>
        /// State carried from one motion step to the next. It starts as the resume state, then
        /// becomes each written or failed step's resulting state.
        /// </summary>
        private SeqPhysicsState physicsState;

        /// <summary>
        /// The motion step before the current one, paired with previousStepIndex; together they
        /// decide tool-change resets and whether two steps are adjacent.
        /// </summary>
        private MachineMotionStep previousMotionStep;

        /// <summary>
        /// Incremented with Interlocked in the parallel load; the other counters change only in the
        /// sequential pass.
        /// </summary>
        private int forceComputeCount;

        private int replacedBriefCount;

        private int writtenStepCount;

        private int skippedStepCount;

        private int missingLuggageCount;

        /// <summary>
        /// The count, the first failing step and its message feed the failure warning at
        /// completion.
        /// </summary>
        private int failedStepCount;

        private string firstFailureMessage;

        /// <summary>
        /// The last motion step's brief, luggage bytes and state, set only when that step was
        /// written; Complete passes them to AttachStepResults.
        /// </summary>
        private MillingForceBrief lastBrief;

        private StepLuggageBytes lastLuggageBytes;

        private SeqPhysicsState lastState;

        /// <summary>
        /// Set by Cancel, by a token seen between chunks or by an OperationCanceledException; it is
        /// only acted on at chunk boundaries.
        /// </summary>
        private bool cancelRequested;

        /// <summary>
        /// Set when a step past every selected step recomputes to the state already stored, which
        /// ends the run after the current chunk.
        /// </summary>
        private bool chainConverged;

        /// <summary>
        /// True for a step whose tool cannot be matched to the tool house. From Limit onward such a
        /// step makes the run ask for a replay.
        /// </summary>
        private bool[] toolMismatch;

        public const string EnvironmentMovedWarning = "The environment (the ambient temperature, the coolant condition, the spindle capability, the wear switch, the swept-arc switch, the initial spindle temperature, or the chip-stock truncation or the spindle slowdown's feedback — their switches, the licence's plan or its weekly Feedback Mode steps) changed while the recompute ran: the steps before the change carry the earlier environment, the steps from it on the later one, and both are on record. Run the recompute again to bring every step to the environment of the moment; after a change of the chip-stock truncation or of the spindle slowdown's feedback, or of the spindle capability with that feedback on, it asks for a replay of the program instead.";

        /// <summary>
        /// Progress is reported every this many chunks, giving about 20 reports per run; it stays 1
        /// until preparation sets it.
        /// </summary>
        private int progressStride = 1;

        /// <summary>
        /// Distinct environment fingerprints in order of first sight. The first is recorded with
        /// the workpiece, the rest beside the earlier entries.
        /// </summary>
        private readonly List<EnvironmentPhysicsFingerprint> environments = new List<EnvironmentPhysicsFingerprint>();

        /// <summary>
        /// Texts WarnOnce already reported, compared ordinally; a lock guards it because the
        /// parallel step load warns too.
        /// </summary>
        private readonly HashSet<string> warnedTexts = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Step from which the table marks the stored chain as stale; convergence is not accepted
        /// before it.
        /// </summary>
        private int staleChainFromStepIndex = -1;

        private int previousStepIndex = -1;

        /// <summary>
        /// -1 until preparation sets it to the selection's Limit; RunChunk moves it to each chunk's
        /// end.
        /// </summary>
        private int nextStepIndex = -1;

        /// <summary>
        /// replacedBegin and replacedEnd form the half-open range of steps written so far.
        /// replacedBegin is -1 until the first write, and both are restored when a chunk rolls
        /// back.
        /// </summary>
        private int replacedBegin = -1;

        private int replacedEnd = -1;

        private int firstFailureStepIndex = -1;

        /// <summary>The recompute's outcome — null while it is running.</summary>
        public StepPhysicsRecomputeResult Result
        {
            get
            {
                return result;
            }
            private set
            {
                result = value;
            }
        }

        /// <summary>Chunks run so far.</summary>
        public int ChunksDone
        {
            get
            {
                return chunksDone;
            }
            private set
            {
                chunksDone = value;
            }
        }

        /// <summary>The chunks the run covers — 0 until the run has read its input.</summary>
        public int ChunkCount
        {
            get
            {
                return chunkCount;
            }
            private set
            {
                chunkCount = value;
            }
        }

        /// <summary>The step the next chunk starts at.</summary>
        public int NextStepIndex
        {
            get
            {
                return nextStepIndex;
            }
        }

        /// <summary>The first step rewritten so far, 0 when none is.</summary>
        public int ReplacedBeginStepIndex
        {
            get
            {
                // A negative begin means nothing was written yet, so both bounds read as 0 and
                // form an empty range.
                if (replacedBegin >= 0)
                {
                    return replacedBegin;
                }

                return 0;
            }
        }

        /// <summary>The step after the last one rewritten so far, 0 when none is.</summary>
        public int ReplacedEndStepIndex
        {
            get
            {
                if (replacedBegin >= 0)
                {
                    return replacedEnd;
                }

                return 0;
            }
        }

        /// <summary>
        /// Constructs a run over <paramref name="session" />'s detail from <paramref name="options" />;
        /// reads nothing but the arguments and their null checks.
        /// </summary>
        internal StepPhysicsRecomputer(MachiningSession session, StepPhysicsRecomputeOptions options)
        {
            // Each missing delegate throws ArgumentException naming the options parameter, so a
            // bad options object fails here instead of mid-run.
            this.session = session ?? throw new ArgumentNullException(StringTable.SY());
            this.options = options ?? throw new ArgumentNullException(StringTable.Sy());
            // The cast to object keeps the test a plain reference check, whatever equality
            // operators the delegate's type declares.
            if ((object)options.LuggageReader == null)
            {
                throw new ArgumentException(StringTable.SZ(), StringTable.Sy());
            }
            if (options.StoredLuggageKindsReader == null)
            {
                throw new ArgumentException(StringTable.Sz(), StringTable.Sy());
            }
            if ((object)options.BriefReader == null)
            {
                throw new ArgumentException(StringTable.sA(), StringTable.Sy());
            }
            if (options.StoredStepBriefIndicesReader == null)
            {
                throw new ArgumentException(StringTable.sa(), StringTable.Sy());
            }
            if (options.AmendmentWriter == null)
            {
                throw new ArgumentException(StringTable.sB(), StringTable.Sy());
            }

            progress = options.Progress;
        }

        /// <summary>
        /// Compares the recorded fingerprints with the current ones and decides which steps are recomputed, which are rescaled,
        /// where the run starts, or why it must be refused.
        /// </summary>
        internal static Selection2 EvaluateChanges(IReadOnlyList<StepFlagSet?> stepFlags, PhysicsInputFingerprintTable table, IReadOnlyDictionary<int, ToolPhysicsFingerprint> currentToolFingerprints, WorkpiecePhysicsFingerprint workpiece, EnvironmentPhysicsFingerprint environment, int? toolId, bool deflectionTransformation, IReadOnlyCollection<int> missingTools = null, bool chipStock = false)
        {
            // Source on the returned selection is the verdict. Bound asks for a replay with Label
            // as the reason, Unbound means nothing to do, and Pending means run with the flags,
            // marks and limit set below.
            Selection2 selection = new Selection2();
            // Steps below RecordedFromStepIndex were not covered by the last recorded
            // fingerprints; the clamp keeps the loop inside the step list.
            int recordedFrom = Math.Min(table.RecordedFromStepIndex, stepFlags.Count);
            Dictionary<int, (int Start, int End)> staleRanges = new Dictionary<int, (int Start, int End)>();
            for (int i = 0; i < recordedFrom; i++)
            {
                if (stepFlags[i] is StepFlagSet step)
                {
                    // Builds each tool's first and last unrecorded step, with step.Index as the
                    // tool key. With recordedFrom 6 and one tool at steps 0, 2 and 5, its range
                    // ends as (0, 5).
                    staleRanges[step.Index] = staleRanges.TryGetValue(step.Index, out (int Start, int End) range) ? (range.Start, i) : (i, i);
                }
            }

            bool hasStaleRanges = staleRanges.Count > 0;
            HashSet<int> missing = new HashSet<int>(missingTools ?? Array.Empty<int>());
            // A tool with stale steps is reported as stale rather than missing, so it leaves the
            // missing set.
            missing.ExceptWith(staleRanges.Keys);
            IReadOnlyList<WorkpiecePhysicsFingerprint> workpieceHistory = table.WorkpieceHistory;
            // IsEnabled, IsActive and IsReady flag a changed cutting-parameter hash, material hash
            // and environment hash against any recorded entry. An empty history or any stale range
            // raises all three, and a null workpiece or environment compares as hash 0.
            selection.IsEnabled = hasStaleRanges || workpieceHistory.Count == 0 || workpieceHistory.Any((WorkpiecePhysicsFingerprint w) => w.CuttingParaHash != (workpiece?.CuttingParaHash ?? 0ul));
            selection.IsActive = hasStaleRanges || workpieceHistory.Count == 0 || workpieceHistory.Any((WorkpiecePhysicsFingerprint w) => w.WorkpieceMaterialHash != (workpiece?.WorkpieceMaterialHash ?? 0ul));
            IReadOnlyList<EnvironmentPhysicsFingerprint> environmentHistory = table.EnvironmentHistory;
            selection.IsReady = hasStaleRanges || environmentHistory.Count == 0 || environmentHistory.Any((EnvironmentPhysicsFingerprint e) => e.Hash != (environment?.Hash ?? 0ul));
            SortedSet<int> stepTools = new SortedSet<int>();
            foreach (StepFlagSet? item in stepFlags)
            {
                if (item is StepFlagSet step)
                {
                    stepTools.Add(step.Index);
                }
            }

            // With a target tool only that tool is checked; otherwise every tool seen in the steps
            // except the missing ones, in ascending id order.
            SortedSet<int> checkedTools = toolId.HasValue ? new SortedSet<int> { toolId.Value } : new SortedSet<int>(stepTools.Where((int id) => !missing.Contains(id)));
            selection.Ids = checkedTools.ToList();
            Dictionary<int, StepStatus> statuses = new Dictionary<int, StepStatus>();
            foreach (int tool in checkedTools)
            {
                ToolPhysicsFingerprint current = null;
                if (currentToolFingerprints != null)
                {
                    currentToolFingerprints.TryGetValue(tool, out current);
                }

                bool isTarget = toolId == tool;
                IReadOnlyList<ToolPhysicsFingerprint> history = table.GetToolHistory(tool);
                // A target tool that no step uses, or that is missing, gets IsTracked alone with a
                // NaN Scale; HasInput stays false, so it forces no replay by itself.
                if (isTarget && (!stepTools.Contains(tool) || missing.Contains(tool)))
                {
                    StepStatus status = new StepStatus
                    {
                        IsTracked = true,
                        Scale = double.NaN,
                        Offset = current?.FrictionCoefficient ?? double.NaN,
                    };
                    statuses[tool] = status;
                    continue;
                }

                // No current fingerprint, no history or stale steps raise every flag, HasInput
                // among them, which puts the tool into the unrecorded or stale reasons below.
                if (current == null || history.Count == 0 || staleRanges.ContainsKey(tool))
                {
                    StepStatus status = new StepStatus
                    {
                        HasInput = true,
                        HasOutput = true,
                        IsTracked = true,
                        IsPending = true,
                        IsCut = true,
                        IsCompleted = true,
                        IsFixed = true,
                        IsRotated = true,
                        Scale = double.NaN,
                        Offset = current?.FrictionCoefficient ?? double.NaN,
                    };
                    statuses[tool] = status;
                    continue;
                }

                // Friction is compared by bit pattern against every recorded fingerprint, so 0.0
                // against -0.0 counts as a change while two identical NaNs do not.
                bool frictionChanged = history.Any((ToolPhysicsFingerprint p) => BitConverter.DoubleToInt64Bits(p.FrictionCoefficient) != BitConverter.DoubleToInt64Bits(current.FrictionCoefficient));
                bool fluteShapeChanged = history.Any((ToolPhysicsFingerprint p) => p.FluteShapeHash != current.FluteShapeHash);
                // HasOutput marks a shaper-profile change, IsPending a flute-shape change, IsCut
                // flute angles, IsCompleted extension inputs, IsFixed friction. IsRotated makes
                // the steps recompute when friction moved to or from 0, where the rescale's ratio
                // to the recorded friction cannot apply. Scale keeps the latest recorded friction,
                // Offset the current one.
                StepStatus changed = new StepStatus
                {
                    HasOutput = history.Any((ToolPhysicsFingerprint p) => p.ShaperProfileHash != current.ShaperProfileHash),
                    IsTracked = isTarget | fluteShapeChanged,
                    IsPending = fluteShapeChanged,
                    IsCut = history.Any((ToolPhysicsFingerprint p) => p.FluteAnglesHash != current.FluteAnglesHash),
                    IsCompleted = history.Any((ToolPhysicsFingerprint p) => p.ExtensionInputsHash != current.ExtensionInputsHash),
                    IsFixed = frictionChanged,
                    IsRotated = frictionChanged && (current.FrictionCoefficient == 0.0 || history.Any((ToolPhysicsFingerprint p) => p.FrictionCoefficient == 0.0)),
                    Scale = history[history.Count - 1].FrictionCoefficient,
                    Offset = current.FrictionCoefficient,
                };
                statuses[tool] = changed;
            }

            selection.EntriesById = statuses;
            // A profile change on a recorded tool, any unrecorded tool and any stale tool each add
            // a reason; any one of them turns the whole run into a replay request.
            List<int> profileChangedTools = (from kvp in statuses
                where kvp.Value.HasOutput && !kvp.Value.HasInput
                select kvp.Key).ToList();
            List<int> staleTools = (from key in statuses.Keys
                where staleRanges.ContainsKey(key)
                orderby key
                select key).ToList();
            List<int> unrecordedTools = (from kvp in statuses
                where kvp.Value.HasInput && !staleRanges.ContainsKey(kvp.Key)
                select kvp.Key).ToList();
            if (profileChangedTools.Count > 0 || unrecordedTools.Count > 0 || staleTools.Count > 0)
            {
                selection.Source = EquipmentLinkMode.Bound;
                List<string> reasons = new List<string>();
                if (profileChangedTools.Count > 0)
                {
                    reasons.Add(StringTable.sb() + string.Join(StringTable.CachedText96(), profileChangedTools) + StringTable.sC());
                }

                if (unrecordedTools.Count > 0)
                {
                    reasons.Add(StringTable.sc() + string.Join(StringTable.CachedText96(), unrecordedTools) + StringTable.sD());
                }

                if (staleTools.Count > 0)
                {
                    // The stale reason cites each tool's range and recordedFrom, worded by whether
                    // one or several tools are stale.
                    reasons.Add(FormatToolRanges(staleTools, staleRanges) + StringTable.sd() + recordedFrom.ToString() + StringTable.sE() + ((staleTools.Count == 1) ? StringTable.sF() : StringTable.se()) + StringTable.sf());
                }

                selection.Label = string.Join(StringTable.CachedText1(), reasons);
                return selection;
            }

            // A chip-stock truncation switch that differs from any recorded environment asks for a
            // replay, worded by the current switch.
            bool truncation = environment?.ChipStockTruncation ?? false;
            if (environmentHistory.Count > 0 && environmentHistory.Any((EnvironmentPhysicsFingerprint e) => e.ChipStockTruncation != truncation))
            {
                selection.Source = EquipmentLinkMode.Bound;
                selection.Label = StringTable.sG() + (truncation ? StringTable.sH() : StringTable.sg()) + StringTable.sh() + (truncation ? StringTable.si() : StringTable.sI()) + StringTable.sJ() + (truncation ? StringTable.CachedText17() : StringTable.sj()) + StringTable.sK() + (truncation ? StringTable.sk() : StringTable.CachedText17()) + StringTable.sL();
                return selection;
            }

            // The spindle slowdown feedback switch is handled the same way.
            bool feedback = environment?.SpindleSlowdownFeedback ?? false;
            if (environmentHistory.Count > 0 && environmentHistory.Any((EnvironmentPhysicsFingerprint e) => e.SpindleSlowdownFeedback != feedback))
            {
                selection.Source = EquipmentLinkMode.Bound;
                selection.Label = StringTable.sl() + (feedback ? StringTable.sH() : StringTable.sg()) + StringTable.sh() + (feedback ? StringTable.si() : StringTable.sI()) + StringTable.sJ() + (feedback ? StringTable.CachedText17() : StringTable.sj()) + StringTable.sM() + (feedback ? StringTable.sN() : StringTable.sm());
                return selection;
            }

            // inputsChanged covers a cutting-parameter change or any raised flag;
            // capabilityChanged is raised by stale steps, an empty environment history or a
            // capability hash differing from any recorded one.
            bool inputsChanged = selection.IsEnabled || statuses.Values.Any((StepStatus status) => status.AnyFlagRaised);
            ulong capabilityHash = environment?.SpindleCapabilityHash ?? 0ul;
            bool capabilityChanged = hasStaleRanges || environmentHistory.Count == 0 || environmentHistory.Any((EnvironmentPhysicsFingerprint e) => e.SpindleCapabilityHash != capabilityHash);
            // With feedback on, any input or capability change asks for a replay; the reason names
            // recordedFrom when steps are stale.
            if (feedback && (inputsChanged || capabilityChanged))
            {
                selection.Source = EquipmentLinkMode.Bound;
                selection.Label = StringTable.sn() + (hasStaleRanges ? StringTable.sP() + recordedFrom.ToString() + StringTable.sp() : (inputsChanged ? StringTable.so() : StringTable.sO())) + StringTable.sQ();
                return selection;
            }

            // Deflection transformation or chip-stock truncation also turns any input change into
            // a replay, with wording for one or both.
            if ((deflectionTransformation || chipStock) && inputsChanged)
            {
                selection.Source = EquipmentLinkMode.Bound;
                string text = deflectionTransformation && chipStock ? StringTable.sr() : (deflectionTransformation ? StringTable.sR() : StringTable.sq());
                string text2 = deflectionTransformation && chipStock ? StringTable.sT() : (deflectionTransformation ? StringTable.ss() : StringTable.sS());
                selection.Label = text + StringTable.st() + (hasStaleRanges ? StringTable.sP() + recordedFrom.ToString() + StringTable.sp() : StringTable.so()) + StringTable.sU() + text2;
                return selection;
            }

            // These four flags are enough: IsPending comes with IsTracked, IsRotated with IsFixed,
            // and a lone HasOutput already returned above. With no hash change and none of them
            // raised, nothing needs doing.
            bool toolInputsChanged = statuses.Values.Any((StepStatus status) => status.IsTracked || status.IsCut || status.IsCompleted || status.IsFixed);
            if (!selection.IsEnabled && !selection.IsActive && !selection.IsReady && !toolInputsChanged)
            {
                selection.Source = EquipmentLinkMode.Unbound;
                return selection;
            }

            int count = stepFlags.Count;
            bool[] recompute = new bool[count];
            bool[] rescale = new bool[count];
            int first = -1;
            int last = -1;
            // A step qualifies only when IsOpen, IsMarked and IsEnabled hold and its tool has a
            // status. It recomputes when the cutting parameters changed, its tool has IsTracked,
            // IsCut or IsRotated, or it is not IsFinal. Otherwise it rescales when the material
            // changed or the tool has IsCompleted or IsFixed. Any other step is left out and does
            // not move first or last.
            for (int i = 0; i < count; i++)
            {
                if (stepFlags[i] is StepFlagSet step && step.IsOpen && step.IsMarked && step.IsEnabled && statuses.TryGetValue(step.Index, out StepStatus status))
                {
                    if (selection.IsEnabled || status.IsTracked || status.IsCut || status.IsRotated || !step.IsFinal)
                    {
                        recompute[i] = true;
                        // Index counts recompute steps and Count rescale steps; only Index is
                        // checked against the licence.
                        selection.Index++;
                    }
                    else
                    {
                        if (!selection.IsActive && !status.IsCompleted && !status.IsFixed)
                        {
                            continue;
                        }

                        rescale[i] = true;
                        selection.Count++;
                    }

                    if (first < 0)
                    {
                        first = i;
                    }

                    last = i;
                }
            }

            // With chip-stock truncation or feedback on, any recompute step asks for a replay that
            // states how many steps would be recomputed.
            if (chipStock && selection.Index > 0)
            {
                selection.Source = EquipmentLinkMode.Bound;
                selection.Label = StringTable.su() + selection.Index.ToString() + ((selection.Index == 1) ? StringTable.sv() : StringTable.sV()) + StringTable.sW();
                return selection;
            }

            if (feedback && selection.Index > 0)
            {
                selection.Source = EquipmentLinkMode.Bound;
                selection.Label = StringTable.sn() + selection.Index.ToString() + ((selection.Index == 1) ? StringTable.sv() : StringTable.sV()) + StringTable.sw();
                return selection;
            }

            selection.Flags = recompute;
            selection.Marks = rescale;
            // Offset keeps the last selected step; RunChunk accepts convergence only beyond it.
            selection.Offset = last;
            // An environment or material change reaches every step's chain, so the run then starts
            // at step 0 and HasChanges blocks convergence.
            selection.HasChanges = selection.IsReady || selection.IsActive;
            if (selection.IsReady || selection.IsActive)
            {
                selection.Limit = 0;
            }
            else if (first >= 0)
            {
                // The run starts at the earliest step before the first selected one whose tool
                // carries a change flag, even when that step was not selected. With the first
                // selected step 40 and step 12 using an IsFixed tool but lacking IsOpen, Limit
                // becomes 12.
                int earliest = -1;
                for (int i = 0; i < first && earliest < 0; i++)
                {
                    if (stepFlags[i] is StepFlagSet step && statuses.TryGetValue(step.Index, out StepStatus status) && (selection.IsEnabled || status.IsTracked || status.IsCut || status.IsCompleted || status.IsFixed))
                    {
                        earliest = i;
                    }
                }

                selection.Limit = (earliest >= 0) ? earliest : first;
            }
            else
            {
                // No step selected and no hash changed: there is nothing to run.
                selection.Source = EquipmentLinkMode.Unbound;
                return selection;
            }

            selection.Source = EquipmentLinkMode.Pending;
            return selection;
        }

        /// <summary>
        /// Joins one text per tool in the given order, the last one with a different joiner, then
        /// appends the singular ending only for one tool whose range is a single step. Every tool
        /// passed needs an entry in ranges.
        /// </summary>
        private static string FormatToolRanges(IReadOnlyList<int> tools, IReadOnlyDictionary<int, (int Start, int End)> ranges)
        {
            List<string> parts = tools.Select(FormatRange).ToList();
            string text = (parts.Count == 1) ? parts[0] : string.Join(StringTable.CachedText96(), parts.Take(parts.Count - 1)) + StringTable.st() + parts[parts.Count - 1];
            bool singleStep = parts.Count == 1 && ranges[tools[0]].Start == ranges[tools[0]].End;
            return text + (singleStep ? StringTable.sx() : StringTable.sX());

            // Writes either a start-to-end form or a single-step form, each followed by the tool
            // id.
            string FormatRange(int tool)
            {
                (int Start, int End) range = ranges[tool];
                if (range.Start != range.End)
                {
                    return StringTable.TA() + range.Start.ToString() + StringTable.CachedText115() + range.End.ToString() + StringTable.aaM() + tool.ToString();
                }

                return StringTable.Ta() + range.Start.ToString() + StringTable.aaM() + tool.ToString();
            }
        }

        /// <summary>
        /// A result built here carries no step range, no counts and no thermal skip; a null tool
        /// list becomes empty.
        /// </summary>
        private static StepPhysicsRecomputeResult Outcome(StepPhysicsRecomputeOutcome outcome, IReadOnlyList<int> tools = null)
        {
            return new StepPhysicsRecomputeResult(outcome, 0, 0, 0, 0, 0, false, tools ?? Array.Empty<int>());
        }

        /// <summary>
        /// Reports the reason as a validation error when progress is present, then returns Refused.
        /// </summary>
        private StepPhysicsRecomputeResult Refuse(string reason, IReadOnlyList<int> tools = null)
        {
            if (progress != null)
            {
                Common.Messages.MessageUtil.ValidationErrorFmt(progress, StringTable.sY(), FormattableStringFactory.Create(StringTable.sy(), reason), null);
            }

            return Outcome(StepPhysicsRecomputeOutcome.Refused, tools);
        }

        /// <summary>
        /// Same as Refuse, but the outcome is NeedsReplay.
        /// </summary>
        private StepPhysicsRecomputeResult AskReplay(string reason, IReadOnlyList<int> tools)
        {
            if (progress != null)
            {
                Common.Messages.MessageUtil.ValidationErrorFmt(progress, StringTable.sZ(), FormattableStringFactory.Create(StringTable.sz(), reason), null);
            }

            return Outcome(StepPhysicsRecomputeOutcome.NeedsReplay, tools);
        }

        /// <summary>
        /// Shows only the first and last index, or the one index of a single-entry list. Callers
        /// pass non-empty lists in ascending order.
        /// </summary>
        private static string FormatStepRange(List<int> stepIndices)
        {
            if (stepIndices.Count != 1)
            {
                return StringTable.TA() + stepIndices[0].ToString() + StringTable.CachedText115() + stepIndices[stepIndices.Count - 1].ToString();
            }

            return StringTable.Ta() + stepIndices[0].ToString();
        }

        /// <summary>Runs every chunk in turn and returns the outcome.</summary>
        public StepPhysicsRecomputeResult Run()
        {
            // Pace runs only while another chunk remains. Its OperationCanceledException becomes a
            // cancel, so the next call ends the run with a Canceled result that keeps the chunks
            // already done.
            while (TryRunNextChunk())
            {
                try
                {
                    options.Pace?.Invoke();
                }
                catch (OperationCanceledException)
                {
                    cancelRequested = true;
                }
                catch
                {
                    // Any other exception from Pace finishes the run as abandoned before it
                    // propagates.
                    FinishAbandoned();
                    throw;
                }
            }

            return Result;
        }

        /// <summary>Runs the next chunk; returns false once the run has ended and <see cref="Result"/> holds its outcome.</summary>
        public bool TryRunNextChunk()
        {
            if (finished)
            {
                return false;
            }

            try
            {
                // A cancel before preparation ends the run without reading the session, with a
                // warning and a Canceled result holding no counts.
                if (!prepared && (cancelRequested || options.CancellationToken.IsCancellationRequested))
                {
                    finished = true;
                    if (progress != null)
                    {
                        Common.Messages.MessageUtil.SystemWarning(progress, StringTable.TB(), StringTable.Tb(), null);
                    }

                    Result = Outcome(StepPhysicsRecomputeOutcome.Canceled);
                    return false;
                }

                if (!prepared)
                {
                    // Preparation runs once; a non-null result is a refusal, a replay request or
                    // the no-change outcome, and it ends the run.
                    StepPhysicsRecomputeResult refusal = Prepare();
                    if (refusal != (StepPhysicsRecomputeResult)null)
                    {
                        finished = true;
                        Result = refusal;
                        return false;
                    }

                    prepared = true;
                }

                if (options.CancellationToken.IsCancellationRequested)
                {
                    cancelRequested = true;
                }

                // A chunk runs only while steps remain and neither convergence nor a cancel
                // stopped the run. A cancel thrown inside it arrives after RunChunk rolled that
                // chunk back, yet the chunk still counts in ChunksDone.
                if (nextStepIndex < stepCount && !chainConverged && !cancelRequested)
                {
                    try
                    {
                        RunChunk(nextStepIndex);
                    }
                    catch (OperationCanceledException)
                    {
                        cancelRequested = true;
                    }

                    ChunksDone++;
                    if (options.CancellationToken.IsCancellationRequested)
                    {
                        cancelRequested = true;
                    }
                }

                // Complete runs in the same call that ends the last chunk, so Result is set
                // whenever this returns false after preparation.
                if (nextStepIndex >= stepCount || chainConverged || cancelRequested)
                {
                    finished = true;
                    Result = Complete();
                    return false;
                }

                // Redraws every DrawingRefreshChunkStride chunks once at least one step was
                // written; a stride of 0 or less turns this off.
                if (options.DrawingRefreshChunkStride > 0 && replacedEnd > replacedBegin && ChunksDone % options.DrawingRefreshChunkStride == 0)
                {
                    service.RefreshDrawing();
                }

                // Example: 45 chunks give a stride of 3, so progress goes out after chunks 3, 6, 9
                // and so on.
                if (ChunksDone % progressStride == 0 && progress != null)
                {
                    Common.Messages.MessageUtil.SystemProgressFmt(progress, StringTable.TC(), FormattableStringFactory.Create(StringTable.Tc(), ChunksDone, ChunkCount, nextStepIndex, forceComputeCount), null);
                }

                return true;
            }
            catch
            {
                // Any exception, including the InvalidOperationException preparation throws for a
                // mismatched physics pack, finishes the run as abandoned and leaves Result null.
                FinishAbandoned();
                throw;
            }
        }

        /// <summary>
        /// Asks the run to stop at the next chunk boundary and keep the partial result.
        /// </summary>
        public void Cancel()
        {
            // Only sets the flag; the running chunk completes, and TryRunNextChunk turns the flag
            // into the Canceled result.
            cancelRequested = true;
        }

        /// <summary>
        /// Finishes a run the host left before its end: refolds the monitors, records the fingerprints of the steps already rewritten and refreshes the drawing; does nothing once the run has finished.
        /// </summary>
        public void Abandon()
        {
            if (finished)
            {
                return;
            }

            FinishAbandoned();
        }

        /// <summary>
        /// The first non-null result wins, in this order: selection refusal or replay, licence
        /// refusal, licensed preparation. Null means the run is ready.
        /// </summary>
        private StepPhysicsRecomputeResult Prepare() => PrepareSelection() ?? RefuseBeyondRemainedSteps() ?? PrepareLicensed();

        /// <summary>Runs the job with the preparation after the licence check of <see cref="Prepare"/>: the code behind the check.</summary>
        internal StepPhysicsRecomputeResult RunLicensed()
        {
            // Skips the licence check. Setting prepared lets Run go straight to the chunks, while
            // a preparation result ends the run at once.
            Result = PrepareSelection() ?? PrepareLicensed();
            prepared = !(finished = Result != null);
            return finished ? Result : Run();
        }

        private StepPhysicsRecomputeResult PrepareSelection()
        {
            // A missing runner or config refuses just like physics being switched off.
            service = session.Host;
            actRunner = service.MachiningActRunner;
            config = actRunner?.Config;
            if (config?.EnablePhysics != true)
            {
                return Refuse(StringTable.TD());
            }

            // The runner is waited on before the steps are read; the snapshot then takes the step
            // of every strip position.
            actRunner.WaitAll();
            steps = service.ClStrip?.StripPosesThreadSafeSelect((ClStripPos pos) => pos.MachiningStep) ?? new List<MachiningStep>();
            stepCount = steps.Count;
            // Refuses an empty strip and a strip whose entries are all null.
            if (stepCount == 0 || steps.All((MachiningStep step) => step == null))
            {
                return Refuse(StringTable.Td());
            }

            equipment = service.MachiningEquipment;
            workpiece = equipment?.Workpiece;
            if (workpiece == null)
            {
                return Refuse(StringTable.TE());
            }

            MachiningToolHouse toolHouse = service.MachiningToolHouse;
            HashSet<int> toolsWithBrief = new HashSet<int>();
            HashSet<int> toolsBeforeRecorded = new HashSet<int>();
            // Steps below this index predate the recorded fingerprints; tools used there never
            // count as missing.
            int recordedFrom = Math.Min(session.PhysicsInputFingerprints.RecordedFromStepIndex, stepCount);
            tools = new Dictionary<int, IMachiningTool>();
            toolMismatch = new bool[stepCount];
            for (int i = 0; i < stepCount; i++)
            {
                MachineMotionStep motionStep = steps[i]?.MachineMotionStep;
                // Null steps stay unmarked, while a step without a motion step is marked as
                // mismatched.
                if (steps[i] == null)
                {
                    continue;
                }

                if (motionStep == null)
                {
                    toolMismatch[i] = true;
                    continue;
                }

                int toolId = motionStep.ToolId;
                if (steps[i].HasMillingForceBrief)
                {
                    toolsWithBrief.Add(toolId);
                }

                if (i < recordedFrom)
                {
                    toolsBeforeRecorded.Add(toolId);
                }

                // Each tool id is looked up once; later steps reuse the cached tool, null
                // included.
                if (!tools.TryGetValue(toolId, out IMachiningTool tool))
                {
                    tool = null;
                    toolHouse?.TryGetValue(toolId, out tool);
                    tools[toolId] = tool;
                }

                // Marks the step when the house lacks the tool or when the step resolves its tool
                // to another object than the one cached for its id.
                if (tool == null || toolHouse == null || (object)motionStep.GetMachiningTool(toolHouse) != (object)tool)
                {
                    toolMismatch[i] = true;
                }
            }

            // A target tool that no step uses is still looked up, so EvaluateChanges gets its
            // fingerprint.
            if (options.ToolId.HasValue)
            {
                int targetToolId = options.ToolId.GetValueOrDefault();
                if (!tools.ContainsKey(targetToolId))
                {
                    IMachiningTool targetTool = null;
                    toolHouse?.TryGetValue(targetToolId, out targetTool);
                    tools[targetToolId] = targetTool;
                }
            }

            HashSet<int> missingTools = new HashSet<int>();
            foreach (KeyValuePair<int, IMachiningTool> entry in tools)
            {
                // A tool is missing only when the house lacks it, no step with a brief uses it,
                // the table has no history for it and no step before recordedFrom uses it.
                if (entry.Value == null && !toolsWithBrief.Contains(entry.Key) && session.PhysicsInputFingerprints.GetToolHistory(entry.Key).Count == 0 && !toolsBeforeRecorded.Contains(entry.Key))
                {
                    missingTools.Add(entry.Key);
                }
            }

            if (missingTools.Count > 0)
            {
                // Steps of missing tools are unmarked again so they cannot force a replay through
                // the mismatch check; EvaluateChanges leaves such tools out instead.
                for (int i = 0; i < stepCount; i++)
                {
                    if (toolMismatch[i])
                    {
                        MachineMotionStep motionStep = steps[i]?.MachineMotionStep;
                        if (motionStep != null && missingTools.Contains(motionStep.ToolId))
                        {
                            toolMismatch[i] = false;
                        }
                    }
                }
            }

            Dictionary<int, ToolPhysicsFingerprint> currentToolFingerprints = new Dictionary<int, ToolPhysicsFingerprint>();
            foreach (KeyValuePair<int, IMachiningTool> entry in tools)
            {
                // Fingerprints are taken for every cached id, with a null tool passed as it
                // stands.
                currentToolFingerprints[entry.Key] = PhysicsInputFingerprints.OfTool(entry.Value);
            }

            workpieceFingerprint = PhysicsInputFingerprints.OfWorkpiece(workpiece);
            startEnvironment = PhysicsInputFingerprints.OfEnvironment(equipment, config);
            List<StepFlagSet?> stepFlags = new List<StepFlagSet?>(stepCount);
            for (int i = 0; i < stepCount; i++)
            {
                MachiningStep step = steps[i];
                MachineMotionStep motionStep = step?.MachineMotionStep;
                // One flag set per step with a motion step, built from its tool id, touch flag,
                // brief flag, spindle rotation and MachiningParallelProc.A for its tool; other
                // steps stay null and EvaluateChanges skips them.
                stepFlags.Add((motionStep != null) ? new StepFlagSet(motionStep.ToolId, step.IsTouched, step.HasMillingForceBrief, SeqPhysicsState.IsSpindleRotating(motionStep), MachiningParallelProc.A(tools.TryGetValue(motionStep.ToolId, out IMachiningTool tool) ? tool : null)) : ((StepFlagSet?)null));
            }

            chipStockTruncation = startEnvironment.ChipStockTruncation;
            selection = EvaluateChanges(stepFlags, session.PhysicsInputFingerprints, currentToolFingerprints, workpieceFingerprint, startEnvironment, options.ToolId, config.DeflectionTransformationInEffect, missingTools, chipStockTruncation);
            toolIds = selection.Ids;
            // Tool list text for later messages; with no tools the table's text is used.
            toolIdsText = (toolIds.Count > 0) ? string.Join(StringTable.CachedText96(), toolIds) : StringTable.PD();
            foreach (KeyValuePair<int, StepStatus> entry in selection.EntriesById)
            {
                // Every tool with HasInput gets its own warning before the verdict is acted on.
                if (entry.Value.HasInput && progress != null)
                {
                    Common.Messages.MessageUtil.ValidationWarningFmt(progress, StringTable.Te(), FormattableStringFactory.Create(StringTable.TF(), entry.Key), null);
                }
            }

            // Bound asks for a replay with the evaluation's label; Unbound reports no change,
            // naming the tools when one tool was targeted.
            if (selection.Source == EquipmentLinkMode.Bound)
            {
                return AskReplay(selection.Label, toolIds);
            }

            if (selection.Source == EquipmentLinkMode.Unbound)
            {
                if (options.ToolId.HasValue)
                {
                    if (progress != null)
                    {
                        Common.Messages.MessageUtil.SystemMessageFmt(progress, StringTable.Tf(), FormattableStringFactory.Create(StringTable.TG(), toolIdsText), null);
                    }
                }
                else if (progress != null)
                {
                    Common.Messages.MessageUtil.SystemMessage(progress, StringTable.Tg(), StringTable.TH(), null);
                }

                return Outcome(StepPhysicsRecomputeOutcome.NoChange, toolIds);
            }

            // Pending keeps the selection and lets preparation continue.
            return null;
        }

        /// <summary>The licence check: refuses a run of more steps than the milling-force licence has left.</summary>
        private StepPhysicsRecomputeResult RefuseBeyondRemainedSteps()
        {
            // Only recompute steps count against the licence. A negative remainder skips the
            // check, and with 100 steps left and 150 to recompute the run is refused.
            int recomputeCount = selection.Index;
            int remainedSteps = MillingForceLicense.RemainedStep;
            if (remainedSteps >= 0 && recomputeCount > remainedSteps)
            {
                if (progress != null)
                {
                    Common.Messages.MessageUtil.ValidationErrorFmt(progress, StringTable.Th(), FormattableStringFactory.Create(StringTable.TI(), recomputeCount, remainedSteps), null);
                }

                return Outcome(StepPhysicsRecomputeOutcome.Refused, toolIds);
            }

            return null;
        }

        private StepPhysicsRecomputeResult PrepareLicensed()
        {
            int recomputeCount = selection.Index;
            MachiningToolHouse toolHouse = service.MachiningToolHouse;
            cuttingPara = workpiece.CuttingPara;
            // A recompute needs cutting parameters; a rescale-only run goes on without them.
            if (cuttingPara == null && recomputeCount > 0)
            {
                return Refuse(StringTable.Ti() + recomputeCount.ToString() + StringTable.sV(), toolIds);
            }

            chunkSize = (options.ChunkSize > 0) ? options.ChunkSize : 1024;
            List<int> missingLuggage = new List<int>();
            List<int> missingEngagement = new List<int>();
            List<int> missingForceLuggage = new List<int>();
            List<int> mismatchedSteps = new List<int>();
            Dictionary<int, StepLuggageKinds> luggageKinds = null;
            int luggageKindsEnd = 0;
            for (int i = 0; i < stepCount; i++)
            {
                bool recompute = selection.Flags[i];
                bool rescale = !recompute && selection.Marks[i];
                if (recompute || rescale)
                {
                    // Luggage kinds are read per chunk-aligned segment. With chunkSize 1024 and
                    // step 1500 the segment runs from 1024 to 2048, clamped to stepCount, and
                    // serves every selected step up to 2047.
                    if (luggageKinds == null || i >= luggageKindsEnd)
                    {
                        int segmentStart = i / chunkSize * chunkSize;
                        luggageKindsEnd = Math.Min(stepCount, segmentStart + chunkSize);
                        luggageKinds = options.StoredLuggageKindsReader(segmentStart, luggageKindsEnd) ?? new Dictionary<int, StepLuggageKinds>();
                    }

                    // A selected step needs stored luggage. A recompute step also needs its layer
                    // engagement, and a rescale step its milling-force luggage.
                    if (!luggageKinds.TryGetValue(i, out StepLuggageKinds kinds))
                    {
                        missingLuggage.Add(i);
                    }
                    else if (recompute && !kinds.HasFlag(StepLuggageKinds.LayerMillingEngagement))
                    {
                        missingEngagement.Add(i);
                    }
                    else if (rescale && !kinds.HasFlag(StepLuggageKinds.MillingForceLuggage))
                    {
                        missingForceLuggage.Add(i);
                    }
                }

                // Tool mismatches count only from Limit on, since earlier steps are not run.
                if (i >= selection.Limit && toolMismatch[i])
                {
                    mismatchedSteps.Add(i);
                }
            }

            // All four kinds of gap are gathered into one replay request.
            if (missingLuggage.Count > 0 || missingEngagement.Count > 0 || missingForceLuggage.Count > 0 || mismatchedSteps.Count > 0)
            {
                List<string> reasons = new List<string>();
                if (missingLuggage.Count > 0)
                {
                    reasons.Add(missingLuggage.Count.ToString() + StringTable.TJ() + FormatStepRange(missingLuggage) + StringTable.Tj());
                }

                if (missingEngagement.Count > 0)
                {
                    reasons.Add(missingEngagement.Count.ToString() + StringTable.TK() + FormatStepRange(missingEngagement) + StringTable.Tk());
                }

                if (missingForceLuggage.Count > 0)
                {
                    reasons.Add(missingForceLuggage.Count.ToString() + StringTable.TL() + FormatStepRange(missingForceLuggage) + StringTable.CachedText136());
                }

                if (mismatchedSteps.Count > 0)
                {
                    reasons.Add(mismatchedSteps.Count.ToString() + StringTable.Tl() + FormatStepRange(mismatchedSteps) + StringTable.CachedText136());
                }

                return AskReplay(string.Join(StringTable.CachedText1(), reasons), toolIds);
            }

            List<int> missingBriefs = new List<int>();
            HashSet<int> briefIndices = null;
            int briefIndicesEnd = 0;
            // From Limit on, each motion step needs a stored brief or a consignment holding its
            // step, since LoadStep reads its brief from one of the two.
            for (int i = selection.Limit; i < stepCount; i++)
            {
                MachiningStep step = steps[i];
                if (step?.MachineMotionStep == null)
                {
                    continue;
                }

                if (briefIndices == null || i >= briefIndicesEnd)
                {
                    int segmentStart = i / chunkSize * chunkSize;
                    briefIndicesEnd = Math.Min(stepCount, segmentStart + chunkSize);
                    briefIndices = options.StoredStepBriefIndicesReader(segmentStart, briefIndicesEnd) ?? new HashSet<int>();
                }

                if (!briefIndices.Contains(i))
                {
                    StepConsignment consignment = step.b();
                    if (consignment == null || !consignment.HasStep)
                    {
                        missingBriefs.Add(i);
                    }
                }
            }

            int resumeBaseIndex = -1;
            // The resume base is the last motion step before Limit, and its stored state seeds the
            // chain. With Limit 0 there is none and the chain starts fresh.
            for (int i = selection.Limit - 1; i >= 0; i--)
            {
                if (steps[i]?.MachineMotionStep != null)
                {
                    resumeBaseIndex = i;
                    break;
                }
            }

            SeqPhysicsState resumeState = null;
            if (resumeBaseIndex >= 0)
            {
                // The state comes from the consignment when it holds the step, else from the brief
                // reader. Without a state the base is put first among the missing briefs, keeping
                // the list ascending for FormatStepRange.
                StepConsignment consignment = steps[resumeBaseIndex].b();
                if (consignment == null || !consignment.HasStep)
                {
                    List<StepBrief> briefs = options.BriefReader(resumeBaseIndex, resumeBaseIndex + 1);
                    resumeState = briefs?.FirstOrDefault((StepBrief brief) => brief.StepIndex == resumeBaseIndex)?.SeqPhysicsState;
                }
                else
                {
                    resumeState = consignment.SeqPhysicsState;
                }

                if (resumeState == null)
                {
                    missingBriefs.Insert(0, resumeBaseIndex);
                }
            }

            if (missingBriefs.Count > 0)
            {
                return AskReplay(((missingBriefs.Count == 1) ? StringTable.Tm() : missingBriefs.Count.ToString() + StringTable.TM()) + StringTable.TN() + FormatStepRange(missingBriefs) + StringTable.Tn(), toolIds);
            }

            // One fewer than the processor count, clamped to 1 through 3: 8 processors give 3, 2
            // give 1, 1 gives 1.
            parallelism = Math.Max(1, Math.Min(3, System.Environment.ProcessorCount - 1));
            // Ceiling of the steps from Limit over the chunk size: 5000 steps, Limit 1000 and
            // chunk size 1024 give (4000 + 1023) / 1024 = 4 chunks.
            ChunkCount = (stepCount - selection.Limit + chunkSize - 1) / chunkSize;
            // Aims at about 20 progress reports: 4 chunks give a stride of 1, 45 chunks give 3.
            progressStride = Math.Max(1, (ChunkCount + 19) / 20);
            if (progress != null)
            {
                Common.Messages.MessageUtil.SystemProgressFmt(progress, StringTable.TO(), FormattableStringFactory.Create(StringTable.To(), toolIdsText, selection.Index, selection.Count, selection.Limit, ChunkCount, chunkSize), null);
            }

            if (toolHouse != null)
            {
                // The values are copied to a list first; each tool's cache is cleared and the
                // session's packs invalidated before any pack is fetched below.
                foreach (IMachiningTool tool in toolHouse.Values.ToList())
                {
                    ((Common.IClearCache)tool)?.ClearCache();
                }
            }

            session.InvalidateToolPhysicsPacks();
            // Only selected tools that exist get fingerprints, and these are what the table
            // records once steps were written.
            toolFingerprints = new Dictionary<int, ToolPhysicsFingerprint>();
            foreach (int id in toolIds)
            {
                if (tools.TryGetValue(id, out IMachiningTool tool) && tool != null)
                {
                    toolFingerprints[id] = PhysicsInputFingerprints.OfTool(tool);
                }
            }

            workpieceMaterial = workpiece.WorkpieceMaterial;
            // The environment is fingerprinted again because it may have moved since
            // PrepareSelection.
            currentEnvironment = PhysicsInputFingerprints.OfEnvironment(equipment, config);
            bool truncationMoved = currentEnvironment.ChipStockTruncation != chipStockTruncation;
            bool feedbackMoved = currentEnvironment.SpindleSlowdownFeedback != startEnvironment.SpindleSlowdownFeedback || (startEnvironment.SpindleSlowdownFeedback && currentEnvironment.SpindleCapabilityHash != startEnvironment.SpindleCapabilityHash);
            // One entry is kept when both switches held and the environment was unchanged or
            // already counted as changed. Otherwise the start and current environments are both
            // kept and a warning goes out.
            if (!truncationMoved && !feedbackMoved && (selection.IsReady || object.Equals(currentEnvironment, startEnvironment)))
            {
                environments.Add(currentEnvironment);
            }
            else
            {
                environments.Add(startEnvironment);
                environments.Add(currentEnvironment);
                WarnOnce(StringTable.TP());
            }

            coolantHeatCondition = equipment.CoolantHeatCondition;
            spindleCapability = equipment.SpindleCapability;
            ambientTemperature_K = equipment.AmbientTemperature_K;
            SortedSet<int> runTools = new SortedSet<int>();
            // Tools of the motion steps from Limit on, in id order.
            for (int i = selection.Limit; i < stepCount; i++)
            {
                MachineMotionStep motionStep = steps[i]?.MachineMotionStep;
                if (motionStep != null)
                {
                    runTools.Add(motionStep.ToolId);
                }
            }

            physicsPacks = new Dictionary<int, MillingToolPhysicsPack>();
            thermalSkipped = false;
            HashSet<(string, (string, double, double, double, bool))> reportedCoatingIssues = new HashSet<(string, (string, double, double, double, bool))>();
            foreach (int toolId in runTools)
            {
                // A tool id without a tool gets no pack and no thermal checks.
                if (!tools.TryGetValue(toolId, out IMachiningTool tool) || tool == null)
                {
                    continue;
                }

                MillingToolPhysicsPack physicsPack = session.GetToolPhysicsPack(toolId);
                // The session's pack must belong to this tool and these cutting parameters by
                // reference. Otherwise preparation throws, which ends the run as abandoned.
                if (physicsPack == (MillingToolPhysicsPack)null || (object)physicsPack.Tool != (object)tool || (object)physicsPack.Para != (object)cuttingPara)
                {
                    throw new InvalidOperationException(StringTable.Tp() + toolId.ToString() + StringTable.TQ());
                }

                physicsPacks[toolId] = physicsPack;
                bool thermalReady = false;
                ICutter cutterBase = tool.Cutter;
                MillingCutter cutter = (object)cutterBase as MillingCutter;
                if (cutter != null && MachiningParallelProc.A(tool))
                {
                    // Thermal modelling needs a thermal session from the pack, a workpiece
                    // material with thermal constants, a coolant condition and no thermal material
                    // left unset on the cutter.
                    thermalReady = physicsPack.A(() => MillingNative.ThermalSession.CreateThermalSession(cutter, tool, cuttingPara, physicsPack)) != null && workpieceMaterial != null && coolantHeatCondition != null && !cutter.AnyThermalMaterialNotGiven && workpieceMaterial.HasThermalConstants;
                    MachiningActRunner.ReportCoatingThermalIssues(cutter, $"{StringTable.oe()}{toolId}{StringTable.CachedText110()}", workpiece, progress, progress, reportedCoatingIssues);
                    Common.Messages.IMessage finding = null;
                    bool hasShankShape = false;
                    bool shankFlag = false;
                    double shankValue1 = double.NaN;
                    double shankValue2 = double.NaN;
                    double shankValue3 = double.NaN;
                    // Geometry and shank checks only feed reports: failures other than
                    // out-of-memory are swallowed and the values stay unset.
                    try
                    {
                        finding = MachiningActRunner.ReportCutterGeometryFinding(cutter, $"{StringTable.oe()}{toolId}{StringTable.CachedText110()}");
                        hasShankShape = cutter.TryGetShankMassShape(out shankFlag, out shankValue1, out shankValue2, out shankValue3);
                    }
                    catch (Exception ex) when (!(ex is OutOfMemoryException))
                    {
                    }

                    bool reportFinding = finding != null;
                    // When thermal modelling is off, findings with either of two specific ids are
                    // not reported.
                    if (reportFinding && !thermalReady)
                    {
                        string findingId = finding.GetId();
                        reportFinding = !(findingId == StringTable.oN() || findingId == StringTable.Tq());
                    }

                    if (reportFinding)
                    {
                        progress?.Report(finding);
                    }

                    if (hasShankShape)
                    {
                        MillingCutter.ReportShankMassShapeWarning(progress, shankFlag, shankValue1, shankValue2, shankValue3, $"{StringTable.TR()}{toolId}{StringTable.CachedText110()}");
                    }
                }

                // A tool that is not thermal-ready sets thermalSkipped for the result and gets its
                // own warning.
                if (!thermalReady)
                {
                    thermalSkipped = true;
                    if (progress != null)
                    {
                        Common.Messages.MessageUtil.ValidationWarningFmt(progress, StringTable.Tr(), FormattableStringFactory.Create(StringTable.TS(), toolId), null);
                    }
                }
            }

            spindleCaches = new SpindleSpeedCache[stepCount];
            // Builds the cache chain from step 0 so the cache at Limit already reflects earlier
            // steps, but stores entries only from Limit.
            BuildSpindleCaches(0, selection.Limit);
            // Without a resume state the chain starts from the ambient temperature and the
            // configured initial spindle temperature.
            physicsState = resumeState ?? new SeqPhysicsState(ambientTemperature_K, config.InitSpindleTemperature_K);
            previousMotionStep = (resumeBaseIndex < 0) ? null : steps[resumeBaseIndex].MachineMotionStep;
            previousStepIndex = (resumeBaseIndex < 0) ? (-1) : resumeBaseIndex;
            lastMotionStepIndex = -1;
            for (int i = stepCount - 1; i >= 0; i--)
            {
                if (steps[i]?.MachineMotionStep != null)
                {
                    lastMotionStepIndex = i;
                    break;
                }
            }

            staleChainFromStepIndex = session.PhysicsInputFingerprints.StaleChainFromStepIndex;
            // Chunks start at Limit; earlier steps keep their stored data.
            nextStepIndex = selection.Limit;
            return null;
        }

        private void WarnOnce(string text)
        {
            // Null texts are dropped. The lock covers only the set update, so the report itself
            // may come from a worker thread of the parallel load.
            if (text == null)
            {
                return;
            }

            bool added;
            lock (warnedTexts)
            {
                added = warnedTexts.Add(text);
            }

            if (added && progress != null)
            {
                Common.Messages.MessageUtil.ValidationWarning(progress, StringTable.Ts(), text, null);
            }
        }

        private void BuildSpindleCaches(int fromStepIndex, int storeFromStepIndex)
        {
            // Each cache is built from the previous one, starting from null at fromStepIndex. A
            // throw resets the chain to null and warns once, and steps before storeFromStepIndex
            // only feed the chain.
            SpindleSpeedCache cache = null;
            for (int i = fromStepIndex; i < stepCount; i++)
            {
                MachineMotionStep motionStep = steps[i]?.MachineMotionStep;
                if (motionStep == null)
                {
                    continue;
                }

                try
                {
                    cache = SpindleSpeedCache.Create(spindleCapability, motionStep, cache, out SpindleSpeedCacheWarning warning);
                    if (warning != SpindleSpeedCacheWarning.None)
                    {
                        WarnOnce(SpindleSpeedCache.WarningText(warning));
                    }
                }
                catch (Exception)
                {
                    cache = null;
                    WarnOnce(StringTable.CachedString949());
                }

                if (i >= storeFromStepIndex)
                {
                    spindleCaches[i] = cache;
                    // Spindle heat warnings come only from stored entries.
                    if (cache != null && !SeqPhysicsState.CanModelSpindleHeat(spindleCapability, cache))
                    {
                        WarnOnce(StringTable.Pu());
                    }
                    else if (cache != null && cache.GetNoHeatModel())
                    {
                        WarnOnce(StringTable.Pv());
                    }
                }
            }
        }

        private void UpdateEnvironment(int stepIndex)
        {
            // Called for each motion step. On a change it reloads coolant, capability and ambient
            // temperature and rebuilds the caches from this step, so earlier steps keep the
            // earlier environment.
            EnvironmentPhysicsFingerprint now = PhysicsInputFingerprints.OfEnvironment(equipment, config);
            if (object.Equals(now, currentEnvironment))
            {
                return;
            }

            currentEnvironment = now;
            if (!environments.Contains(now))
            {
                environments.Add(now);
            }

            coolantHeatCondition = equipment.CoolantHeatCondition;
            spindleCapability = equipment.SpindleCapability;
            ambientTemperature_K = equipment.AmbientTemperature_K;
            // Restarts the chain at this step with no predecessor and overwrites every later
            // entry.
            BuildSpindleCaches(stepIndex, stepIndex);
            WarnOnce(StringTable.TP());
        }

        private void NoteCurrentEnvironment()
        {
            // Adds the environment of the moment when new, so a change after the last step is
            // still recorded.
            EnvironmentPhysicsFingerprint now = PhysicsInputFingerprints.OfEnvironment(equipment, config);
            if (!environments.Contains(now))
            {
                environments.Add(now);
            }
        }

        private void ApplyForces(MillingForceBrief brief, IMachiningTool tool, MachineMotionStep motionStep, MillingForceLuggage luggage, MillingToolPhysicsPack physicsPack, double speedRatio)
        {
            // Without luggage the brief keeps the forces it already has, and a one-time warning
            // notes it.
            if (luggage == null)
            {
                WarnOnce(StringTable.TT());
                return;
            }

            brief.ComputeForces(tool, motionStep, luggage, physicsPack, speedRatio);
        }

        private void NoteFailure(int stepIndex, Exception exception)
        {
            // Counts every failure but keeps the step and message of the first one only.
            failedStepCount++;
            if (firstFailureStepIndex < 0)
            {
                firstFailureStepIndex = stepIndex;
                firstFailureMessage = exception.Message;
            }
        }

        private void RunChunk(int start)
        {
            // Covers steps start to end, end excluded. A parallel load computes or rescales each
            // step's forces, then a sequential pass carries the state through the steps, writes
            // them and sends amendments. A throw in the pass undoes the chunk before it
            // propagates.
            int end = Math.Min(stepCount, start + chunkSize);
            int length = end - start;
            // Counter snapshots let RestoreChunk return them to the chunk's start.
            int savedForceComputeCount = forceComputeCount;
            int savedReplacedBriefCount = replacedBriefCount;
            int savedWrittenStepCount = writtenStepCount;
            int savedSkippedStepCount = skippedStepCount;
            int savedMissingLuggageCount = missingLuggageCount;
            int savedFailedStepCount = failedStepCount;
            int savedFirstFailureStepIndex = firstFailureStepIndex;
            // Per-slot arrays indexed by stepIndex - start; each slot is written by one load
            // iteration only, so the parallel load needs no lock for them.
            StepLuggage[] luggages = new StepLuggage[length];
            StepBrief[] briefs = new StepBrief[length];
            bool[] luggageFromConsignment = new bool[length];
            MillingForceBrief[] forceBriefs = new MillingForceBrief[length];
            StepLuggage[] recomputedLuggages = new StepLuggage[length];
            StepConsignment[] consignments = new StepConsignment[length];
            Exception[] failures = new Exception[length];
            // Stored luggage and briefs of this chunk's range, keyed by step index.
            Dictionary<int, StepLuggage> storedLuggages = Common.ParallelBulkUtils.SegmentedReadUtil.ReadSegment(options.LuggageReader, (StepLuggage luggage) => luggage.StepIndex, start, end);
            Dictionary<int, StepBrief> storedBriefs = Common.ParallelBulkUtils.SegmentedReadUtil.ReadSegment(options.BriefReader, (StepBrief brief) => brief.StepIndex, start, end);
            // Consignments are captured on the calling thread before the parallel load reads them.
            for (int i = start; i < end; i++)
            {
                consignments[i - start] = steps[i]?.b();
            }

            Parallel.For(start, end, new ParallelOptions { MaxDegreeOfParallelism = parallelism }, LoadStep);
            List<StepPhysicsAmendment> amendments = new List<StepPhysicsAmendment>(length);
            List<RecomputedStep> rewritten = new List<RecomputedStep>(length);
            int savedReplacedBegin = replacedBegin;
            int savedReplacedEnd = replacedEnd;
            MillingForceBrief savedLastBrief = lastBrief;
            StepLuggageBytes savedLastLuggageBytes = lastLuggageBytes;
            SeqPhysicsState savedLastState = lastState;
            string savedFirstFailureMessage = firstFailureMessage;
            try
            {
                for (int stepIndex = start; stepIndex < end; stepIndex++)
                {
                    int slot = stepIndex - start;
                    MachiningStep step = steps[stepIndex];
                    // A null or non-motion step counts as skipped and passes the state on
                    // unchanged.
                    if (step?.MachineMotionStep == null)
                    {
                        skippedStepCount++;
                        continue;
                    }

                    MachineMotionStep motionStep = step.MachineMotionStep;
                    int toolId = motionStep.ToolId;
                    tools.TryGetValue(toolId, out IMachiningTool tool);
                    physicsPacks.TryGetValue(toolId, out MillingToolPhysicsPack physicsPack);
                    UpdateEnvironment(stepIndex);
                    // The state is reset when it has no flute temperatures, or when the same tool
                    // continues but the state's layers do not fit it; the latter warns once with
                    // tool and step.
                    bool resetState = physicsState.CutterFluteTemperatureList == null;
                    if (!resetState && !physicsState.LayersMatchTool(tool) && previousMotionStep?.ToolId == motionStep.ToolId)
                    {
                        resetState = true;
                        WarnOnce(StringTable.Tt() + toolId.ToString() + StringTable.TU() + stepIndex.ToString() + StringTable.Tu());
                    }

                    MachineMotionStep previous = resetState ? null : previousMotionStep;
                    // startState is the state this step starts from, given the previous motion
                    // step, or null after a reset.
                    SeqPhysicsState startState = physicsState.ResetOnToolChange(previous, motionStep, ambientTemperature_K);
                    // A step whose load failed keeps its stored data; the chain moves on with
                    // startState, so the next step starts where this one would have.
                    if (failures[slot] != null)
                    {
                        NoteFailure(stepIndex, failures[slot]);
                        physicsState = startState;
                        previousMotionStep = motionStep;
                        previousStepIndex = stepIndex;
                        continue;
                    }

                    StepLuggage luggage = luggages[slot];
                    // Missing luggage is counted, not fatal; the step still runs.
                    if (luggage == null)
                    {
                        missingLuggageCount++;
                    }

                    MillingForceBrief forceBrief = forceBriefs[slot];
                    SeqPhysicsState state;
                    try
                    {
                        state = new SeqPhysicsState(startState);
                        state.BuildSpindleTemperatureAndRatio(motionStep, forceBrief, ambientTemperature_K, spindleCapability, spindleCaches[stepIndex], startState.SpindleTemperature_K);
                        state.AccumulateMeterEnergy(motionStep, forceBrief, step.IsTouched, spindleCapability);
                        // A recomputed step ignores its stored state, so its spindle ratio starts
                        // at 1.0 and not fed back; other steps pass their stored ratio and
                        // feedback flag.
                        SeqPhysicsState storedState = selection.Flags[stepIndex] ? null : briefs[slot].SeqPhysicsState;
                        // The force profile comes from the new luggage for a recomputed step and
                        // from the stored luggage otherwise.
                        StepLuggage forceSource = selection.Flags[stepIndex] ? recomputedLuggages[slot] : luggage;
                        // previousStepIndex == stepIndex - 1 tells the spindle load outcome
                        // whether the previous motion step directly precedes this one.
                        SegmentRole role = state.ComputeSpindleLoadOutcome(previousMotionStep, previousStepIndex == stepIndex - 1, motionStep, forceBrief, step.IsTouched, spindleCapability, spindleCaches[stepIndex], SpindleRunUpSolver.ForceProfile.FromMoments(forceSource?.MillingForceLuggage, forceBrief?.RotationDivisionNum ?? 0), out Exception spindleError, storedState?.SpindleForceSpeedRatio ?? 1.0, storedState?.IsSpindleSlowdownFedBack ?? false);
                        // The Secondary and Tertiary roles only raise one-time warnings; the
                        // Tertiary one appends the spindle error's message when there is one.
                        if (role == SegmentRole.Secondary)
                        {
                            WarnOnce(StringTable.Pz());
                        }
                        else if (role == SegmentRole.Tertiary)
                        {
                            WarnOnce(StringTable.TV() + ((spindleError != null) ? spindleError.Message : null));
                        }

                        // Temperature and wear are built only when MachiningParallelProc.A holds
                        // for the tool.
                        if (MachiningParallelProc.A(tool))
                        {
                            state.BuildCuttingTemperatureAndWear(startState, previous, motionStep, ambientTemperature_K, spindleCapability, tool, workpiece, stepIndex, luggage?.Substraction, luggage?.LayerMillingEngagement, forceBrief, coolantHeatCondition, motionStep.CoolantMode, config.EnableWearEffect, config.EnableEngagementAngleSweepingArc, physicsPack, WarnOnce);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here is handled like a failed load: stored data kept, chain
                        // advanced with startState.
                        NoteFailure(stepIndex, ex);
                        physicsState = startState;
                        previousMotionStep = motionStep;
                        previousStepIndex = stepIndex;
                        continue;
                    }

                    bool replaced = selection.Flags[stepIndex] || selection.Marks[stepIndex];
                    // Convergence requires no environment or material change, a step past the last
                    // selected one and at or after the stale chain, not itself selected, and a
                    // state equal to the stored one. The loop stops before writing this step, and
                    // the run ends after this chunk.
                    if (!selection.HasChanges && stepIndex > selection.Offset && stepIndex >= staleChainFromStepIndex && !replaced && state.MatchesState(briefs[slot].SeqPhysicsState))
                    {
                        chainConverged = true;
                        break;
                    }

                    StepConsignment consignment = step.b();
                    // The record keeps the step's earlier step.A() value and consignment so
                    // RestoreChunk can hand them back.
                    RecomputedStep record = new RecomputedStep(step, step.A(), consignment, replaced, default(PhysicsNoneMonitor.Sample), default(PhysicsNoneMonitor.Sample), forceBrief, state);
                    if (replaced)
                    {
                        PhysicsNoneMonitor monitor = actRunner?.PhysicsNoneMonitor;
                        // The monitor is sampled with the stored brief before the step.A update
                        // and with the new brief after it. Replace swaps the samples, and the
                        // record keeps both so a rollback can swap them back.
                        PhysicsNoneMonitor.Sample before = (monitor != null) ? PhysicsNoneMonitor.SampleOf(step, tool, briefs[slot].MillingForceBrief) : default(PhysicsNoneMonitor.Sample);
                        step.A(MillingForceBrief.GetFormatCode(forceBrief));
                        PhysicsNoneMonitor.Sample after = (monitor != null) ? PhysicsNoneMonitor.SampleOf(step, tool, forceBrief) : default(PhysicsNoneMonitor.Sample);
                        if (monitor != null)
                        {
                            monitor.Replace(in before, in after);
                        }

                        record = record with { SampleBefore = before, SampleAfter = after };
                        // replacedBriefCount counts rescaled steps only; recomputed steps are
                        // counted by forceComputeCount.
                        if (!selection.Flags[stepIndex])
                        {
                            replacedBriefCount++;
                        }
                    }

                    // Steps whose luggage came from the consignment get no amendment, since the
                    // consignment rebuilt below carries them. A recomputed step sends its new
                    // force luggage, any other step null, both with the new brief and state.
                    if (!luggageFromConsignment[slot])
                    {
                        amendments.Add(new StepPhysicsAmendment(stepIndex, selection.Flags[stepIndex] ? recomputedLuggages[slot].MillingForceLuggage : null, forceBrief, state));
                    }

                    StepLuggageBytes luggageBytes = null;
                    // Every written step whose consignment holds the step gets a new consignment
                    // with the new brief and state and the stored written values. A recomputed
                    // step also gets its force luggage serialised next to the stored subtraction
                    // and engagement bytes.
                    if (consignment != null && consignment.HasStep)
                    {
                        StepLuggageBytes storedBytes = consignment.LuggageBytes;
                        StepLuggage storedLuggage = consignment.ReadLuggage();
                        StepLuggage newLuggage = storedLuggage;
                        luggageBytes = storedBytes;
                        if (selection.Flags[stepIndex])
                        {
                            MillingForceLuggage forceLuggage = recomputedLuggages[slot].MillingForceLuggage;
                            luggageBytes = new StepLuggageBytes(stepIndex, storedBytes.Substraction, storedBytes.LayerMillingEngagement, Common.BinIoUtil.GetBytesWithWriter(new Action<System.IO.BinaryWriter>(forceLuggage.WriteBin)));
                            newLuggage = (storedLuggage == null) ? null : new StepLuggage(stepIndex, storedLuggage.Substraction, storedLuggage.LayerMillingEngagement, forceLuggage);
                        }

                        step.A(new StepConsignment(luggageBytes, newLuggage, forceBrief, state, consignment.WrittenValues));
                    }

                    // Each written step extends the replaced range, so skipped or failed steps
                    // lying between written ones fall inside it.
                    rewritten.Add(record);
                    writtenStepCount++;
                    if (replacedBegin < 0)
                    {
                        replacedBegin = stepIndex;
                    }

                    replacedEnd = stepIndex + 1;
                    // For the last motion step this keeps what Complete attaches: the brief only
                    // when the step was replaced, and luggage bytes from the consignment or,
                    // failing that, from the recomputed luggage.
                    if (stepIndex == lastMotionStepIndex)
                    {
                        lastBrief = replaced ? forceBrief : null;
                        lastLuggageBytes = luggageBytes ?? ((recomputedLuggages[slot] == null) ? null : StepLuggageBytes.Of(recomputedLuggages[slot]));
                        lastState = state;
                    }

                    physicsState = state;
                    previousMotionStep = motionStep;
                    previousStepIndex = stepIndex;
                }

                // AmendmentWriter is called at most once per chunk, and nextStepIndex advances
                // only after it returns.
                if (amendments.Count > 0)
                {
                    options.AmendmentWriter(amendments);
                }

                nextStepIndex = end;
            }
            catch
            {
                // Puts back the steps written in this chunk and the counters and range, then
                // rethrows.
                RestoreChunk();
                throw;
            }

            // Channel writes and slot refills come after the try, so a failure here does not roll
            // the chunk back.
            foreach (RecomputedStep record in rewritten)
            {
                MachiningStep step = record.Step;
                tools.TryGetValue(step.MachineMotionStep.ToolId, out IMachiningTool tool);
                if (actRunner != null)
                {
                    SubstractionBrief substraction = step.SubstractionBrief;
                    actRunner.StepPhysicsChannels.Write(step.StepIndex, in substraction, record.Brief, record.State, tool);
                }

                if (options.InspectingSlotRefill != null)
                {
                    // The slot refill sees the step while the new brief and state are pinned by
                    // the using block.
                    using (StepBriefPin pin = MachiningStep.PinBriefs(step.StepIndex, record.Brief, record.State))
                    {
                        options.InspectingSlotRefill(step);
                    }
                }
            }

            void LoadStep(int stepIndex)
            {
                // Runs on worker threads; every exception after the null check is stored in
                // failures[slot] for the sequential pass instead of escaping.
                MachiningStep step = steps[stepIndex];
                if (step?.MachineMotionStep == null)
                {
                    return;
                }

                int slot = stepIndex - start;
                try
                {
                    storedLuggages.TryGetValue(stepIndex, out StepLuggage luggage);
                    storedBriefs.TryGetValue(stepIndex, out StepBrief brief);
                    // The brief falls back to the consignment; luggage taken from the consignment
                    // marks the slot so no amendment is sent for it.
                    if (brief == null)
                    {
                        StepConsignment consignment = consignments[slot];
                        if (consignment != null && consignment.HasStep)
                        {
                            brief = new StepBrief(stepIndex, consignment.MillingForceBrief, consignment.SeqPhysicsState);
                            if (luggage == null)
                            {
                                luggage = consignment.StepLuggage;
                                luggageFromConsignment[slot] = true;
                            }
                        }
                    }

                    // A step with no brief at all fails.
                    if (brief == null)
                    {
                        throw new InvalidOperationException(StringTable.aam());
                    }

                    luggages[slot] = luggage;
                    briefs[slot] = brief;
                    MachineMotionStep motionStep = step.MachineMotionStep;
                    int toolId = motionStep.ToolId;
                    tools.TryGetValue(toolId, out IMachiningTool tool);
                    physicsPacks.TryGetValue(toolId, out MillingToolPhysicsPack physicsPack);
                    MillingForceBrief storedBrief = brief.MillingForceBrief;
                    if (selection.Flags[stepIndex])
                    {
                        if (chipStockTruncation)
                        {
                            throw new InvalidOperationException(StringTable.aaN());
                        }

                        // The rotation division is computed anew when there is no stored brief or
                        // the tool's flute shape changed (IsPending); otherwise the stored one is
                        // reused. Narrow-arc fine division passes 360 when enabled, else 0. A null
                        // luggage makes this step fail through the catch.
                        int rotationDivisionNum = (storedBrief == null || (selection.EntriesById.TryGetValue(toolId, out StepStatus status) && status.IsPending)) ? MillingForceUtil.A(cuttingPara, tool, motionStep, luggage.LayerMillingEngagement, double.PositiveInfinity, config.RotationDivisionNum, config.EnableNarrowArcFineDivision ? 360 : 0, physicsPack) : storedBrief.RotationDivisionNum;
                        MillingForceUtil.GetMillingFoce(cuttingPara, tool, motionStep, luggage.LayerMillingEngagement, out MillingForceBrief computedBrief, out MillingForceLuggage computedLuggage, double.PositiveInfinity, true, rotationDivisionNum, physicsPack);
                        Interlocked.Increment(ref forceComputeCount);
                        if (computedBrief == null || computedLuggage == null)
                        {
                            throw new InvalidOperationException(StringTable.aan());
                        }

                        // The new luggage is stamped with the step index and gets forces at speed
                        // ratio 1.0; it keeps the stored subtraction and engagement.
                        computedLuggage.StepIndex = stepIndex;
                        ApplyForces(computedBrief, tool, motionStep, computedLuggage, physicsPack, 1.0);
                        forceBriefs[slot] = computedBrief;
                        recomputedLuggages[slot] = new StepLuggage(stepIndex, luggage.Substraction, luggage.LayerMillingEngagement, computedLuggage);
                    }
                    else if (selection.Marks[stepIndex])
                    {
                        if (storedBrief == null)
                        {
                            throw new InvalidOperationException(StringTable.aaO());
                        }

                        // The rescale works on a copy so the stored brief stays as read.
                        MillingForceBrief scaledBrief = storedBrief.CopyBrief();
                        StepStatus status = selection.EntriesById[toolId];
                        if (status.IsFixed)
                        {
                            // Friction power scales with the friction ratio: recorded 0.2, current
                            // 0.3 and 100 W give 150 W. Without a positive friction in the brief,
                            // the latest recorded value, Scale, is the divisor.
                            double recordedFriction = (storedBrief.FrictionCoefficient > 0.0) ? storedBrief.FrictionCoefficient : status.Scale;
                            scaledBrief.FrictionPower_W = storedBrief.FrictionPower_W * (status.Offset / recordedFriction);
                            scaledBrief.FrictionCoefficient = status.Offset;
                        }

                        // Forces are applied at the stored spindle force-speed ratio, or 1.0 with
                        // no stored state.
                        ApplyForces(scaledBrief, tool, motionStep, luggage?.MillingForceLuggage, physicsPack, brief.SeqPhysicsState?.SpindleForceSpeedRatio ?? 1.0);
                        forceBriefs[slot] = scaledBrief;
                    }
                    else
                    {
                        // Unselected steps reuse the stored brief object itself.
                        forceBriefs[slot] = storedBrief;
                    }
                }
                catch (Exception ex)
                {
                    failures[slot] = ex;
                }
            }

            void RestoreChunk()
            {
                // Undoes each step written in this chunk and resets the range, last-step values
                // and counters to their values at the chunk's start.
                PhysicsNoneMonitor monitor = actRunner?.PhysicsNoneMonitor;
                foreach (RecomputedStep record in rewritten)
                {
                    record.Restore(monitor);
                }

                replacedBegin = savedReplacedBegin;
                replacedEnd = savedReplacedEnd;
                lastBrief = savedLastBrief;
                lastLuggageBytes = savedLastLuggageBytes;
                lastState = savedLastState;
                forceComputeCount = savedForceComputeCount;
                replacedBriefCount = savedReplacedBriefCount;
                writtenStepCount = savedWrittenStepCount;
                skippedStepCount = savedSkippedStepCount;
                missingLuggageCount = savedMissingLuggageCount;
                failedStepCount = savedFailedStepCount;
                firstFailureStepIndex = savedFirstFailureStepIndex;
                firstFailureMessage = savedFirstFailureMessage;
            }
        }

        private void RecordFingerprints()
        {
            // Runs for a stopped run only once steps were written and tool fingerprints exist. It
            // notes the stop at replacedEnd, records each tool, pairs the workpiece with the first
            // environment and adds the later environments beside the earlier entries.
            if (replacedBegin < 0 || replacedEnd <= replacedBegin || toolFingerprints == null)
            {
                return;
            }

            PhysicsInputFingerprintTable table = session.PhysicsInputFingerprints;
            table.NoteStoppedRecompute(replacedEnd);
            foreach (KeyValuePair<int, ToolPhysicsFingerprint> entry in toolFingerprints)
            {
                table.RecordTool(entry.Key, entry.Value);
            }

            NoteCurrentEnvironment();
            table.RecordBesideEarlier(workpieceFingerprint, environments[0]);
            for (int i = 1; i < environments.Count; i++)
            {
                table.RecordBesideEarlier(null, environments[i]);
            }
        }

        private void FinishAbandoned()
        {
            // finished is set first, so Abandon and TryRunNextChunk see the run as ended even if a
            // step below fails. All failures are swallowed, so the caller's own exception is the
            // one that propagates.
            finished = true;
            try
            {
                RefoldOverload();
                RefoldToolStress();
                RecordFingerprints();
                if (replacedBegin >= 0 && replacedEnd > replacedBegin)
                {
                    service?.RefreshDrawing();
                }
            }
            catch (Exception)
            {
            }
        }

        private void RefoldOverload()
        {
            // Skips when nothing was written; otherwise refolds the overload fold over every step
            // through the channel reader, which is invalidated first.
            if (actRunner == null || replacedBegin < 0 || replacedEnd <= replacedBegin)
            {
                return;
            }

            try
            {
                StepPhysicsChannelReader reader = actRunner.StepPhysicsChannelReader;
                reader.Invalidate();
                actRunner.OverloadRunFold.Refold(stepCount, (int stepIndex) =>
                {
                    MachiningStep step = steps[stepIndex];
                    if (step == null)
                    {
                        return (OverloadRunFold.Sample?)null;
                    }

                    return OverloadRunFold.SampleOf(step, reader);
                });
            }
            catch (Exception ex)
            {
                // Errors go to the runner's exception reporter, and the reporter's own errors are
                // swallowed.
                try
                {
                    actRunner.GetExceptionReporter()?.Invoke(ex, null);
                }
                catch
                {
                }
            }
        }

        private void RefoldToolStress()
        {
            // Same guard and error handling as RefoldOverload, for the tool stress high water,
            // without invalidating the reader.
            if (actRunner == null || replacedBegin < 0 || replacedEnd <= replacedBegin)
            {
                return;
            }

            try
            {
                StepPhysicsChannelReader reader = actRunner.StepPhysicsChannelReader;
                actRunner.ToolStressHighWater.Refold(stepCount, (int stepIndex) => ToolStressHighWater.MarkOf(steps[stepIndex], reader));
            }
            catch (Exception ex)
            {
                try
                {
                    actRunner.GetExceptionReporter()?.Invoke(ex, null);
                }
                catch
                {
                }
            }
        }

        private StepPhysicsRecomputeResult Complete()
        {
            RefoldOverload();
            RefoldToolStress();
            // With nothing written the range becomes 0 to 0 for the result.
            if (replacedBegin < 0)
            {
                replacedBegin = replacedEnd = 0;
            }

            // Attaches results only when the last motion step lies in the written range; the
            // values come from RunChunk's last-step bookkeeping.
            if (lastMotionStepIndex >= replacedBegin && lastMotionStepIndex < replacedEnd)
            {
                actRunner.AttachStepResults(session, steps[lastMotionStepIndex].MachineMotionStep, lastState, lastBrief, lastLuggageBytes, spindleCaches[lastMotionStepIndex], currentEnvironment);
            }

            // After an environment change the runner's rapid and spindle validations, spindle
            // cache and once-warnings are reset.
            if (selection.IsReady || environments.Count > 1)
            {
                actRunner.ResetRapidValidation();
                actRunner.ResetSpindleValidation();
                actRunner.ResetSpindleCache();
                actRunner.ResetOnceWarnings();
            }

            service.RefreshDrawing();
            if (skippedStepCount > 0 && progress != null)
            {
                Common.Messages.MessageUtil.ValidationWarningFmt(progress, StringTable.Tv(), FormattableStringFactory.Create(StringTable.TW(), skippedStepCount), null);
            }

            if (missingLuggageCount > 0 && progress != null)
            {
                Common.Messages.MessageUtil.ValidationWarningFmt(progress, StringTable.Tw(), FormattableStringFactory.Create(StringTable.TX(), missingLuggageCount), null);
            }

            if (failedStepCount > 0 && progress != null)
            {
                Common.Messages.MessageUtil.ValidationWarningFmt(progress, StringTable.Tx(), FormattableStringFactory.Create(StringTable.TY(), failedStepCount, firstFailureStepIndex, firstFailureMessage), null);
            }

            bool singleTool = options.ToolId.HasValue;
            // A canceled run records fingerprints only for the written range and returns its
            // counts as Canceled; the full overwrite below is kept for finished runs.
            if (cancelRequested)
            {
                RecordFingerprints();
                if (progress != null)
                {
                    Common.Messages.MessageUtil.SystemWarningFmt(progress, StringTable.Ty(), FormattableStringFactory.Create(StringTable.TZ(), replacedBegin, replacedEnd, forceComputeCount), null);
                }

                return new StepPhysicsRecomputeResult(StepPhysicsRecomputeOutcome.Canceled, replacedBegin, replacedEnd, forceComputeCount, replacedBriefCount, writtenStepCount, thermalSkipped, toolIds);
            }

            NoteCurrentEnvironment();
            // A finished run overwrites the table from Limit with the selected tools' fingerprints
            // and the first environment, plus the workpiece unless one tool was targeted; a
            // single-tool run records the workpiece beside the earlier entries instead.
            session.PhysicsInputFingerprints.Overwrite(toolFingerprints, singleTool ? null : workpieceFingerprint, environments[0], selection.Limit);
            if (singleTool)
            {
                session.PhysicsInputFingerprints.RecordBesideEarlier(workpieceFingerprint, null);
            }

            for (int i = 1; i < environments.Count; i++)
            {
                session.PhysicsInputFingerprints.RecordBesideEarlier(null, environments[i]);
            }

            // The start note is added only when the selection reports IsAtStart.
            string startNote = selection.IsAtStart ? StringTable.Tz() : StringTable.CachedText17();
            if (progress != null)
            {
                Common.Messages.MessageUtil.SystemSuccessFmt(progress, StringTable.tA(), FormattableStringFactory.Create(StringTable.ta(), toolIdsText, forceComputeCount, replacedBriefCount, writtenStepCount, replacedBegin, replacedEnd, startNote), null);
            }

            return new StepPhysicsRecomputeResult(StepPhysicsRecomputeOutcome.Done, replacedBegin, replacedEnd, forceComputeCount, replacedBriefCount, writtenStepCount, thermalSkipped, toolIds);
        }

        /// <summary>
        /// Undo record for one written step, holding its earlier step.A() value, consignment and
        /// monitor samples. Restore reverses the monitor swap and the step.A value only for a
        /// replaced step, and always puts the consignment back.
        /// </summary>
        private readonly record struct RecomputedStep(MachiningStep Step, byte FormatCode, StepConsignment Consignment, bool Replaced, PhysicsNoneMonitor.Sample SampleBefore, PhysicsNoneMonitor.Sample SampleAfter, MillingForceBrief Brief, SeqPhysicsState State)
        {
            public void Restore(PhysicsNoneMonitor monitor)
            {
                if (Replaced)
                {
                    Step.A(FormatCode);
                    if (monitor != null)
                    {
                        PhysicsNoneMonitor.Sample after = SampleAfter;
                        PhysicsNoneMonitor.Sample before = SampleBefore;
                        monitor.Replace(in after, in before);
                    }
                }

                Step.A(Consignment);
            }
        }
    }
}
