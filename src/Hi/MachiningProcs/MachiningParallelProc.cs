/*
 * Builds each machining step synchronously. The swept tool volume comes off the stock, the force
 * and thermal state follow from it, and the finished results are wrapped in already-completed
 * tasks inside a StepTaskBundle. Each bundle carries the thermal and spindle seeds that the next
 * BuildStep reads through its previous argument, so steps must be built in order with the prior
 * bundle passed in. Results leave through the runner: the consignment goes to its step writer,
 * then the channels, monitors and step-built event are fed in turn. The counters, stage label and
 * pause-abort flag are read and written with Volatile or Interlocked operations.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Motion;
using App.Selection;
using Hi.Cbtr;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Milling;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.MillingForces;
using Hi.NcParsers;
using Hi.Physics;
using DrameLio;
using NormeTo;

namespace Hi.MachiningProcs;

#pragma warning disable 1591

/// <summary>
/// The per-step pipeline behind <see cref="MachiningActRunner"/>'s RunStep: the motion step from the
/// equipment's current pose, its position on the ClStrip, the step record and its consignment to the
/// runner's step storage. Steps are built on the calling thread, so each bundle's tasks are complete
/// when <see cref="BuildStep"/> returns. The removal stage takes the step's body off the workpiece's stock,
/// the force stage computes the milling force of the engagement and the thermal stage advances the physics state.
/// </summary>
public partial class MachiningParallelProc : IDisposable
{
    private readonly MachiningActRunner runner;
    /// <summary>
    /// Name of the stage in progress: null before any build, nameof(BuildStep) during a build and
    /// empty after a successful one.
    /// </summary>
    private string? stage;
    /// <summary>
    /// Steps built since the last Arm; BuildStep increments it and GetCount reads it.
    /// </summary>
    private int builtCount;
    /// <summary>
    /// Set by Arm and zeroed by DrainAndStop.
    /// </summary>
    private int armedCount;
    /// <summary>
    /// Becomes 1 when BuildStep refuses to run; TakePauseAbortRequest reads and clears it.
    /// </summary>
    private int pauseAbortRequest;
    /// <summary>
    /// Starts at -1 so that a step with index 0 is still counted as feedback.
    /// </summary>
    private int lastFeedbackStepIndex = -1;
    /// <summary>
    /// Once set by Dispose, every later BuildStep returns null and IsDead reports true.
    /// </summary>
    private bool disposed;

    public MachiningParallelProc(MachiningActRunner runner)
    {
        this.runner = runner;
    }

    internal void SetStage(string value) => Volatile.Write(ref stage, value);

    internal string? GetStage() => Volatile.Read(ref stage);

    /// <summary>
    /// These return constants because steps are built on the caller's thread, with no worker or
    /// pump thread involved.
    /// </summary>
    internal bool IsOnWorkerThread() => false;

    internal bool IsOnPumpThread() => false;

    internal bool IsQuiet() => true;

    internal bool IsDead() => disposed;

    /// <summary>
    /// False for a bundle with no result task, such as the pre-first bundle, and false for bundles
    /// from BuildStep, whose tasks are already complete.
    /// </summary>
    internal bool IsInFlight(StepTaskBundle bundle) => bundle.GetStepResultTask() is { IsCompleted: false };

    internal void Arm(int count, int stride, int offset)
    {
        // Zero or negative counts become 0 and strides below 1 become 1; for example, count 3,
        // stride 0 and offset 2 give 3 * 1 + 2 = 5.
        Volatile.Write(ref armedCount, Math.Max(count, 0) * Math.Max(stride, 1) + offset);
        // Restarts the built-step count for the new arming.
        Volatile.Write(ref builtCount, 0);
    }

    internal int GetCount() => Volatile.Read(ref builtCount);

    internal void Flush() => WaitAll(CancellationToken.None);

    internal void WaitAll(CancellationToken cancellationToken)
    {
        // The token is checked only once, before the wait; the writer's Wait call itself receives
        // no token.
        cancellationToken.ThrowIfCancellationRequested();
        runner.GetStepWriter().Wait();
    }

    internal void DrainAndStop()
    {
        // Zeroes the armed count first, then waits for the step writer to finish what is queued.
        Volatile.Write(ref armedCount, 0);
        WaitAll(CancellationToken.None);
    }

    /// <summary>
    /// The exchange reads and clears the flag in one step, so each request is reported to only one
    /// caller.
    /// </summary>
    internal bool TakePauseAbortRequest() => Interlocked.Exchange(ref pauseAbortRequest, 0) != 0;

    /// <summary>The deflected tool transform; none without a computed deflection.</summary>
    internal mat4d_t? TryGetToolTransform(int toolId, StepTaskBundle? bundle, IMachiningService service) => null;

    internal bool WaitForSubstraction(StepTaskBundle bundle, CancellationToken cancellationToken)
    {
        var task = bundle.GetSubstractionTask();
        // Returns false when there is no removal task to wait on or it has already finished;
        // bundles from BuildStep always hold finished tasks.
        if (task == null || task.IsCompleted)
            return false;
        // Cancelling the token makes Wait throw OperationCanceledException, and a faulted or
        // canceled task makes Wait throw as well.
        task.Wait(cancellationToken);
        return task.IsCompletedSuccessfully;
    }

    internal void ConsumeFeedbackSteps(StepTaskBundle bundle, CancellationToken cancellationToken)
    {
        // Counts each step index once, and only in rising order: with the last index at 4, a
        // bundle for step 4 is skipped and a bundle for step 5 is counted.
        if (bundle.GetStepResultTask()?.IsCompletedSuccessfully != true || bundle.StepIndex <= lastFeedbackStepIndex)
            return;
        lastFeedbackStepIndex = bundle.StepIndex;
        runner.CountFeedbackStep();
    }

    /// <summary>The spindle slowdown under the step's load; none without computed forces.</summary>
    internal SpindleSlowdownEstimate EstimateSpindleSlowdown(int toolId, double feedrate_mmds, double spindleSpeed_radds, SpindleDirection spindleDirection,
        TimeSpan beginTimecode, StepTaskBundle? bundle, CancellationToken cancellationToken, IMachiningService service)
        => new SpindleSlowdownEstimate(1d);

    internal readonly record struct SpindleSlowdownEstimate(double Ratio)
    {
        public double GetRatio() => Ratio;
    }

    /// <summary>
    /// True only for a milling cutter; a null tool or a null cutter gives false.
    /// </summary>
    public static bool UsesClUpd(IMachiningTool? machiningTool) => machiningTool?.Cutter is MillingCutter;

    /// <summary>
    /// Narrows UsesClUpd further: the milling cutter must also have a shaper profile.
    /// </summary>
    public static bool HasStepFluteEnvelope(IMachiningTool? machiningTool) => machiningTool?.Cutter is MillingCutter { ShaperProfile: not null };

    /// <summary>The form StepPhysicsRecomputer calls: whether the tool's steps get physics.</summary>
    internal static bool A(IMachiningTool? machiningTool) => HasStepFluteEnvelope(machiningTool);

    /// <summary>
    /// Builds the step that ends at the equipment's current pose: <paramref name="duration"/> long from
    /// <paramref name="beginTimecode"/>. Returns null when the play is canceled.
    /// </summary>
    internal StepTaskBundle? BuildStep(int toolId, double feedrate_mmds, double spindleSpeed_radds, SpindleDirection spindleDirection, CoolantMode coolantMode,
        TimeSpan duration, TimeSpan beginTimecode, double resolution_mm, ISentenceCarrier? carrier, Action<MachiningStep>? stepObserver,
        StepTaskBundle? previous, MachiningStep.CollidedKeyPair[]? collidedKeyPairs, CancellationToken cancellationToken,
        IMachiningService service, StepDiagnosticProgress? stepDiagnosticProgress, StepScopedProgress? scopedProgress)
    {
        // Stops before any stock is removed and raises the pause-abort flag, so the caller can
        // tell a refused build from a finished one.
        if (disposed || cancellationToken.IsCancellationRequested)
        {
            Interlocked.Exchange(ref pauseAbortRequest, 1);
            return null;
        }
        // Published with a volatile write so GetStage can report it from another thread; it is
        // cleared near the end.
        SetStage(nameof(BuildStep));
        var removal = runner.MachiningVolumeRemovalProc;
        // The snapshot supplies the poses, axis values, tool, workpiece and reachability flags
        // that everything below depends on.
        var snapshot = removal.RemoveVolume(runner.EnableSweeping, resolution_mm, null);
        // These unreachable conditions are only reported; the step is still built.
        if (snapshot.ToolTipUnreachable)
            runner.ReportMissingChain(carrier, stepDiagnosticProgress);
        if (snapshot.ProgramZeroUnreachable)
            runner.ReportWorkpieceAnchors(carrier, stepDiagnosticProgress);

        var motion = new MachineMotionStep
        {
            ToolId = toolId,
            BeginTimecode = beginTimecode,
            EndTimecode = beginTimecode + duration,
            SpindleSpeed_radds = spindleSpeed_radds,
            SpindleDirection = spindleDirection,
            CoolantMode = coolantMode,
            IsRapid = runner.StateActRunner.IsRapid,
            Feedrate_mmds = feedrate_mmds,
            ActualTipFeedrate_mmds = MachineMotionStep.MeasureTipFeedrate_mmds(snapshot.Seq, duration, feedrate_mmds),
            McValues = snapshot.McValues,
            SeqOnWorkpieceGeomCoordinate = snapshot.Seq,
            CdnTransformWorkpieceGeomToToolRunning = snapshot.CdnTransformWorkpieceGeomToToolRunning ?? mat4d_t.Idt,
            ProgramZeroLegs = snapshot.ProgramZeroLegs,
        };

        // The ClStrip position supplies the step index, which the step, the luggage, the channels
        // and the bundle all share.
        var pos = MachiningVolumeRemovalProc.StepAssignDummyAttach(snapshot.WorkpieceService, runner.ClStrip, snapshot.ProgramCl);
        var step = new MachiningStep(pos.Index, service, motion, carrier, collidedKeyPairs);
        // The observer sees the step before its removal brief, forces and consignment are
        // attached.
        stepObserver?.Invoke(step);

        // Without a workpiece service there is no boolean cache, so removal, engagement and every
        // force computation below are skipped.
        var geomBoolCache = snapshot.WorkpieceService == null ? null
            : MachiningVolumeRemovalProc.StepGetGeomBoolCache(snapshot.MachiningTool?.Cutter, resolution_mm, snapshot.Seq, snapshot.EnableSweeping, null);
        Substraction? removed = null;
        LayerMillingEngagement? engagement = null;
        if (geomBoolCache != null)
        {
            // Substract outputs the engagement alongside the removal; a non-null engagement
            // therefore means removed was assigned in this same branch.
            removed = snapshot.WorkpieceService!.Substract(geomBoolCache, motion, snapshot.MachiningTool?.Cutter as MillingCutter, snapshot.FluteZToDzList, runner.Config!.RotationDivisionNum, out engagement);
            step.SubstractionBrief = BriefOf(removed, motion);
            // Warns when material was touched while the spindle is not rotating; the step is still
            // completed.
            if (step.IsTouched && !SeqPhysicsState.IsSpindleRotating(motion))
                runner.WarnSpindleValidation(StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, step.StepIndex, carrier));
        }

        var config = runner.Config!;
        var tool = snapshot.MachiningTool;
        var para = snapshot.Workpiece?.CuttingPara;
        var physicsPack = tool == null || para == null ? null : service.MachiningSession?.GetToolPhysicsPack(toolId);
        MillingForceBrief? forceBrief = null;
        MillingForceLuggage? forceLuggage = null;
        // Forces need all five conditions: physics enabled, an engagement, an actual touch,
        // cutting parameters and a rotating spindle. Otherwise forceBrief and forceLuggage stay
        // null for the thermal stage.
        if (config.EnablePhysics && engagement != null && removed!.IsTouched && para != null && SeqPhysicsState.IsSpindleRotating(motion))
        {
            // The fine-division argument is 360 when narrow-arc fine division is enabled and 0
            // otherwise.
            int divisionNum = MillingForceUtil.A(para, tool!, motion, engagement, double.PositiveInfinity, config.RotationDivisionNum, config.EnableNarrowArcFineDivision ? 360 : 0, physicsPack);
            MillingForceUtil.GetMillingFoce(para, tool!, motion, engagement, out forceBrief, out forceLuggage, double.PositiveInfinity, true, divisionNum, physicsPack);
            if (forceLuggage != null)
            {
                // Tags the luggage with its step so that the stored force data can be matched back
                // to the step.
                forceLuggage.StepIndex = step.StepIndex;
                forceBrief!.ComputeForces(tool!, motion, forceLuggage, physicsPack!, 1);
            }
            // Hands the brief's format code to the step's A.
            step.A(MillingForceBrief.GetFormatCode(forceBrief!));
        }

        double ambient_K = snapshot.AmbientTemperature_K;
        // The first build, or a previous bundle without a seed, starts from ambient temperature
        // and the configured initial spindle temperature.
        var previousState = previous?.GetThermalSeed() ?? new SeqPhysicsState(ambient_K, config.InitSpindleTemperature_K);
        // The previous motion is passed on only when the previous state tracked flute
        // temperatures.
        var previousMotion = previousState.CutterFluteTemperatureList == null ? null : previous?.GetEndMotion();
        // ResetOnToolChange compares the previous and current motion, so a tool change does not
        // carry flute heat across.
        var startState = previousState.ResetOnToolChange(previousMotion, motion, ambient_K);
        // Works on a copy, so startState stays the unmodified start for the cutting-temperature
        // step below.
        var state = new SeqPhysicsState(startState);
        var capability = runner.CurrentEquipment?.SpindleCapability;
        // The spindle cache exists only when the equipment has a spindle capability; it is chained
        // from the previous bundle's cache.
        var spindleCache = capability == null ? null : runner.ComputeSpindleCache(capability, motion, previous?.SpindleSpeedCache,
            StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, step.StepIndex, carrier));
        state.BuildSpindleTemperatureAndRatio(motion, forceBrief, ambient_K, capability, spindleCache, previous?.GetSpindleSeed() ?? config.InitSpindleTemperature_K);
        state.AccumulateMeterEnergy(motion, forceBrief, step.IsTouched, capability);
        // Continuity holds only for consecutive indices: a previous step 7 and a current step 8
        // give true, and a null previous gives false.
        state.ComputeSpindleLoadOutcome(previous?.GetEndMotion(), previous?.StepIndex == step.StepIndex - 1, motion, forceBrief, step.IsTouched, capability, spindleCache,
            SpindleRunUpSolver.ForceProfile.FromMoments(forceLuggage, forceBrief?.RotationDivisionNum ?? 0), out _);
        // Cutting temperature and wear also need a tool with a flute envelope, through A(tool),
        // and a workpiece.
        if (config.EnablePhysics && A(tool) && snapshot.Workpiece != null)
            state.BuildCuttingTemperatureAndWear(startState, previousMotion, motion, ambient_K, capability, tool, snapshot.Workpiece, step.StepIndex, removed, engagement, forceBrief,
                runner.CurrentEquipment?.CoolantHeatCondition, coolantMode, config.EnableWearEffect, config.EnableEngagementAngleSweepingArc, physicsPack);
        // Packs the removal, engagement and force data under the step index into bytes carried by
        // the consignment.
        var luggage = StepLuggageBytes.Of(new StepLuggage(step.StepIndex, removed, engagement, forceLuggage, null));
        var consignment = new StepConsignment(luggage, forceBrief, state);
        step.AttachConsignment(consignment);
        // Links the ClStrip position back to its step.
        pos.MachiningStep = step;

        var substraction = new SubstractionResult(removed, pos);
        substraction.SetSegment(motion.ToStepSegment(snapshot.MachiningTool));
        // Wraps the computed values with Task.FromResult, so every task is already complete; the
        // boolean-cache task is null when no cache was built.
        var bundle = new StepTaskBundle(step.StepIndex, motion, spindleCache, geomBoolCache == null ? null : Task.FromResult(geomBoolCache),
            Task.FromResult(substraction),
            Task.FromResult(new StepPhysicsResult(forceBrief, step.SubstractionBrief, luggage)),
            Task.FromResult(new StepBuildResult(step, state)));
        // These seeds are what the next BuildStep reads when this bundle is passed as previous.
        bundle.SetThermalSeed(state);
        bundle.SetSpindleSeed(state.SpindleTemperature_K);

        // Queued for the step writer; WaitAll and DrainAndStop block on this same writer.
        runner.GetStepWriter().Enqueue(consignment);
        runner.PublishStepValues(step.StepIndex, consignment);
        runner.StepPhysicsChannels.Write(step.StepIndex, step.SubstractionBrief, forceBrief, state, tool);
        runner.ObserveOverloadStep(step);
        runner.ObserveToolStress(step);
        ObserveMonitors(step, tool, forceBrief, stepDiagnosticProgress);
        // For the pre-first bundle there is no result task, so the previous step passed here is
        // null.
        runner.RaiseStepBuilt(previous?.GetStepResultTask()?.Result?.GetStep()!, step);
        scopedProgress?.FlushTo(stepDiagnosticProgress);
        // Incremented only on a completed build; a refused build leaves the count unchanged.
        Interlocked.Increment(ref builtCount);
        SetStage(string.Empty);
        return bundle;
    }

    /// <summary>Touch, cutting depth (contact height along the tool), cutting width (contact extent across the move) and removal rate of a removal.</summary>
    private static SubstractionBrief BriefOf(Substraction removed, MachineMotionStep motion)
    {
        // An untouched removal reports no touch with every measure set to zero.
        if (!removed.IsTouched)
            return new SubstractionBrief(false, 0, 0, 0, 0);
        MillingRemovalUtil.TransformContours(removed.ContactContours, motion.CdnTransformWorkpieceGeomToToolRunning, out var contours, out var bounds);
        var direction = motion.MovingDirectionOnWorkpieceGeomCoordinate.GetMulWithoutTrans(motion.CdnTransformWorkpieceGeomToToolRunning);
        // The feed direction turned 90° in the tool's XY plane: a move along (1,0,0) gives
        // (0,1,0), so width is measured along Y.
        var across = new vec3d_t(-direction.y, direction.x, 0);
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        foreach (var contour in contours)
            foreach (var p in contour)
            {
                // A move with no sideways part, such as a pure plunge, falls back to radial
                // distance from the axis: point (3,4) gives 5.
                double t = across.Length == 0 ? Math.Sqrt(p.x * p.x + p.y * p.y) : (p.x * across.x + p.y * across.y) / across.Length;
                min = Math.Min(min, t);
                max = Math.Max(max, t);
            }
        // The contours face the feed across the tool and have no floor face: a step moving down the tool takes its rate from the volume it removes.
        double mrr_mm3ds = direction.z < 0 && motion.StepDuration > TimeSpan.Zero ? removed.RemovedVolume_mm3 / motion.StepDuration.TotalSeconds
            : double.IsNaN(motion.ActualTipFeedrate_mmds) ? double.NaN : MillingRemovalUtil.GetMrr_mm3ds(contours, direction, motion.ActualTipFeedrate_mmds);
        // With no contour points, min and max stay at their infinities and the width comes out as
        // 0.
        return new SubstractionBrief(true, 0, SubstractionBrief.GetBoxHeight(bounds), max >= min ? max - min : 0, mrr_mm3ds);
    }

    private void ObserveMonitors(MachiningStep step, IMachiningTool? tool, MillingForceBrief? forceBrief, StepDiagnosticProgress? progress)
    {
        var config = runner.Config!;
        // The report is emitted and forwarded only when Observe returns true.
        if (runner.RapidCutMonitor.Observe(RapidCutMonitor.SampleOf(step), config.RapidCutVolumeThreshold_mm3, config.EnableCollisionDetection, out var report))
        {
            RapidCutMonitor.Emit(in report, progress);
            runner.ObserveRapidCut(in report);
        }
        runner.ToolSectionTouchMonitor.Observe(ToolSectionTouchMonitor.SampleOf(step), progress);
        // The physics-none monitor runs only when there is a tool and physics is enabled.
        if (tool != null && config.EnablePhysics)
            runner.PhysicsNoneMonitor.Observe(PhysicsNoneMonitor.SampleOf(step, tool, forceBrief));
    }

    public void Dispose()
    {
        // Only sets the flag: nothing is waited for or released, and later builds are refused.
        disposed = true;
    }

    /// <summary>The tasks of one step: geometry boolean, removal, physics and the built step, with the thermal and spindle seeds the next step starts from.</summary>
    public sealed class StepTaskBundle
    {
        private readonly Task<GeomBoolCache>? geomBoolTask;
        private readonly Task<SubstractionResult>? substractionTask;
        private readonly Task<StepPhysicsResult>? physicsTask;
        private readonly Task<StepBuildResult>? stepResultTask;
        /// <summary>
        /// Mutable, unlike the tasks: BuildStep sets both seeds after constructing the bundle.
        /// </summary>
        private SeqPhysicsState? thermalSeed;
        private double spindleSeed_K;

        /// <summary>The bundle before the first step: the thermal state at ambient temperature and the initial spindle temperature.</summary>
        public StepTaskBundle(double ambientTemperature_K, double spindleTemperature_K)
        {
            // Index -1 makes a first step of index 0 count as continuous, because -1 equals 0 - 1.
            StepIndex = -1;
            thermalSeed = new SeqPhysicsState(ambientTemperature_K, spindleTemperature_K);
            spindleSeed_K = spindleTemperature_K;
        }

        public StepTaskBundle(int stepIndex, MachineMotionStep? machineMotionStep, SpindleSpeedCache? spindleSpeedCache, Task<GeomBoolCache>? geomBoolTask,
            Task<SubstractionResult>? substractionTask, Task<StepPhysicsResult>? physicsTask, Task<StepBuildResult>? stepResultTask)
        {
            StepIndex = stepIndex;
            MachineMotionStep = machineMotionStep;
            SpindleSpeedCache = spindleSpeedCache;
            this.geomBoolTask = geomBoolTask;
            this.substractionTask = substractionTask;
            this.physicsTask = physicsTask;
            this.stepResultTask = stepResultTask;
        }

        public int StepIndex { get; }
        public MachineMotionStep? MachineMotionStep { get; }
        public SpindleSpeedCache? SpindleSpeedCache { get; }

        /// <summary>
        /// The same result task as GetStepResultTask, exposed without its type argument.
        /// </summary>
        public Task? GetStepTask() => stepResultTask;
        public Task<StepBuildResult>? GetStepResultTask() => stepResultTask;
        public Task<StepPhysicsResult>? GetPhysicsTask() => physicsTask;
        public Task<SubstractionResult>? GetSubstractionTask() => substractionTask;
        public Task<GeomBoolCache>? GetGeomBoolTask() => geomBoolTask;
        public MachineMotionStep? GetEndMotion() => MachineMotionStep;

        public SeqPhysicsState? GetThermalSeed() => thermalSeed;
        public void SetThermalSeed(SeqPhysicsState? value) => thermalSeed = value;
        public double GetSpindleSeed() => spindleSeed_K;
        public void SetSpindleSeed(double value_K) => spindleSeed_K = value_K;
    }

    public sealed class StepPhysicsResult(MillingForceBrief? forceBrief, SubstractionBrief substractionBrief, StepLuggageBytes? luggage)
    {
        /// <summary>
        /// Null until SetChipState is called.
        /// </summary>
        private ChipTruncationTable? chipState;
        public MillingForceBrief? GetForceBrief() => forceBrief;
        public SubstractionBrief GetSubstractionBrief() => substractionBrief;
        public StepLuggageBytes? GetLuggage() => luggage;
        public ChipTruncationTable? GetChipState() => chipState;
        public void SetChipState(ChipTruncationTable? value) => chipState = value;
    }

    public sealed class StepBuildResult(MachiningStep? step, SeqPhysicsState seqPhysicsState)
    {
        public MachiningStep? GetStep() => step;
        public SeqPhysicsState GetSeqPhysicsState() => seqPhysicsState;
    }

    public sealed class SubstractionResult(Substraction? substraction, ClStripPos? clStripPos)
    {
        /// <summary>
        /// Left at its default until SetSegment; BuildStep sets it from the motion right after
        /// construction.
        /// </summary>
        private MachiningNative.StepSegment segment;
        public Substraction? GetSubstraction() => substraction;
        public ClStripPos? GetClStripPos() => clStripPos;
        internal MachiningNative.StepSegment GetSegment() => segment;
        internal void SetSegment(MachiningNative.StepSegment value) => segment = value;
    }
}

#pragma warning restore 1591
