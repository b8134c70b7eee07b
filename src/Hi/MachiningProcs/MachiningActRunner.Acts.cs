/*
 * Routes each act of a machining play to its handling and yields the step results lazily, so
 * nothing runs until the caller enumerates. Moves and contours are turned into step acts or typed
 * steps and fed back through ProcAct. Step acts then pass a sticky licence check, and
 * ProcLicensedAct updates line, tool and modal state, runs scripts, or moves the equipment before
 * building a step. The current carrier and line number are kept in fields, so later calls report
 * against the last act.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App.Motion;
using DrameLio.Acts;
using DrameLio.Xyzabc;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.Licenses;
using Hi.MachiningSteps;
using Hi.NcMech.Xyzabc;
using Hi.NcParsers;
using Microsoft.CodeAnalysis.Scripting;
using NormeTo.Milling;

namespace Hi.MachiningProcs;

#pragma warning disable 1591

public partial class MachiningActRunner
{
    /// <summary>The key of the step rough colour trees among the built-in step-colour tree keys.</summary>
    public const string StepRoughColorTreesKey = nameof(StepRoughColorTreesKey);

    /// <summary>
    /// One message id shared by every script diagnostic, from a missing shell to compile and run
    /// failures.
    /// </summary>
    private const string ScriptMessageId = "C# Script";

    /// <summary>
    /// Plays one act. State acts change the modal state (tool, spindle, coolant, feed, times, data),
    /// line acts mark the NC lines, script acts run against the host's <see cref="Hi.SessionShellUtils.ISessionShell"/>,
    /// and each motion step act moves the equipment and builds a step, unless the licence refuses steps.
    /// Moves and contours are split into their steps first. Yields the step results:
    /// <see cref="Hi.Collision.MechCollisionResult"/>, <see cref="MachiningParallelProc.StepTaskBundle"/> or <see cref="SkippedStep"/>.
    /// </summary>
    public IEnumerable<object> ProcAct(IAct act, MachiningSession machiningSession, IMachiningService service, ISentenceCarrier? carrier, CancellationToken cancellationToken, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        // Inside an iterator, this check runs at the first MoveNext, not when ProcAct is called.
        cancellationToken.ThrowIfCancellationRequested();
        IEnumerable<object> items;
        switch (act)
        {
            case IActClMove clMove:
                items = ProcActs(clMove.GetClSteps(MachiningMotionResolution!), machiningSession, service, carrier, cancellationToken, stepDiagnosticProgress);
                break;
            // Case order matters: while the spindle slowdown does not apply, contours expand here
            // before the typed-source cases below are tried.
            case IActMcXyzContour or IActMcXyzabcContour when !SpindleSlowdownApplies:
                var expanded = new List<IAct>(ExpandToActMcStep(act, stepDiagnosticProgress));
                // An expansion that hands back only the act itself means the act can't be split;
                // passing it on would bring it back to this case again.
                if (expanded.Count == 1 && ReferenceEquals(expanded[0], act))
                {
                    ReportActUnsupportedByChain(act, carrier, stepDiagnosticProgress);
                    yield break;
                }
                items = ProcActs(expanded, machiningSession, service, carrier, cancellationToken, stepDiagnosticProgress);
                break;
            // With the slowdown in effect, a contour that offers a typed source generates its
            // steps from the runner state instead.
            case IActMcXyzContour xyzContour when ActBuilders.TryAsXyzContour(xyzContour, out var xyzSource):
                items = ProcTypedActs(state => xyzSource.GenerateMcXyzSteps(MachiningMotionResolution!, state), machiningSession, service, carrier, cancellationToken, stepDiagnosticProgress);
                break;
            // This case needs XyzabcMachineTool set; without it the contour falls through to the
            // unsupported report below.
            case IActMcXyzabcContour xyzabcContour when XyzabcMachineTool != null && ActBuilders.TryAsXyzabcContour(xyzabcContour, out var xyzabcSource):
                items = ProcTypedActs(state => xyzabcSource.GenerateMcXyzabcSteps(MachiningMotionResolution!, TcLength_mm(), ResultSinkReceiveMetaDate(stepDiagnosticProgress)!, state),
                    machiningSession, service, carrier, cancellationToken, stepDiagnosticProgress);
                break;
            // Contours that no earlier case could take end up here, reported and yielding nothing.
            case IActMcXyzContour or IActMcXyzabcContour:
                ReportActUnsupportedByChain(act, carrier, stepDiagnosticProgress);
                yield break;
            default:
                // Only step acts are checked against the licence; line, state and script acts go
                // straight on. Once a step is refused, the whole act yields nothing.
                if (IsStepAct(act) && RefuseUnlicensedStep(carrier, stepDiagnosticProgress))
                    yield break;
                items = ProcLicensedAct(act, machiningSession, service, carrier, cancellationToken, stepDiagnosticProgress);
                break;
        }
        foreach (var item in items)
            yield return item;
    }

    private IEnumerable<object> ProcActs(IEnumerable<IAct> acts, MachiningSession machiningSession, IMachiningService service, ISentenceCarrier? carrier, CancellationToken cancellationToken, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        // Each act is played fully before the next is enumerated, so step order follows the input
        // order.
        foreach (var act in acts)
            foreach (var item in ProcAct(act, machiningSession, service, carrier, cancellationToken, stepDiagnosticProgress))
                yield return item;
    }

    /// <summary>
    /// The same three step types that ProcLicensedAct moves the equipment for.
    /// </summary>
    private static bool IsStepAct(IAct act) => act is ActMcXyzabcStep or ActMcXyzStep or ActClStep;

    /// <summary>
    /// The licence check before each step: an expired lease, exhausted lease steps or the step cap
    /// refuse the step (and the play), with the refusal diagnostic.
    /// </summary>
    private bool RefuseUnlicensedStep(ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        // StepRefused stays set, so after one refusal every later step is refused without checking
        // again.
        if (StepRefused)
            return true;
        var progress = StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier);
        // The checks run in the order expiry, exhausted lease steps, step cap, and only the first
        // that applies reports. Lease steps refuse only at exactly zero, and the cap refuses once
        // the step index reaches it, e.g. index 100 with cap 100.
        if (LeaseSource.State == LeaseState.Expired)
            RefuseOnLeaseExpired(progress);
        else if (LicenseCaps.LeaseStepsLeft == 0L)
            RefuseOnQuotaExhausted(progress);
        else if (ShellThreadStepIndex >= LicenseCaps.StepCap)
            RefuseAtCap(progress);
        // The answer is read back from StepRefused, so a branch refuses only by setting that flag.
        return StepRefused;
    }

    /// <summary>Plays an act that needs no licence check or has passed it: the code after the check of <see cref="ProcAct"/>.</summary>
    internal IEnumerable<object> ProcLicensedAct(IAct act, MachiningSession machiningSession, IMachiningService service, ISentenceCarrier? carrier, CancellationToken cancellationToken, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        // Stored first so that SetClDevicePoint, called later without a carrier, reports against
        // this act's source.
        _currentSource = carrier;
        switch (act)
        {
            case ActLineBegin:
                var fileLine = carrier?.GetSentence()?.FirstIndexedFileLine;
                // Without a carrier, sentence or file line, the line number falls back to 0 and
                // the session's current command becomes null.
                _currentLineNo = fileLine?.LineNo ?? 0;
                machiningSession.CurrentSourceCommand = fileLine;
                yield break;
            case ActLineEnd:
                machiningSession.RaiseCurrentLineEnd(ShellThreadStepIndex, cancellationToken);
                yield break;
            case ActLineCsScript script:
                ProcScriptAct(script, service, carrier, cancellationToken, stepDiagnosticProgress);
                yield break;
            case IActTooling tooling:
                // The rapid-tool warning is raised for every tooling act; selection and its tool
                // warnings run only when the tool actually changes, and before the state runner
                // records the act.
                WarnRapidToolLine(carrier, stepDiagnosticProgress);
                if (IsToolReplaced(tooling.ToolId))
                {
                    SelectTool(tooling.ToolId, stepDiagnosticProgress);
                    WarnOfSelectedTool(machiningSession, stepDiagnosticProgress, tooling.ToolId);
                }
                StateActRunner.ProcAct(act);
                yield break;
            case ActMcXyzabcStep or ActMcXyzStep or ActClStep:
                // A chain that can't take the act has already reported it; nothing is queued or
                // built for it.
                if (!TryMoveEquipment(act, carrier, stepDiagnosticProgress, out var mcValues))
                    yield break;
                var progress = StepDiagnosticAnchorUtil.AnchoredToStep(stepDiagnosticProgress, ShellThreadStepIndex, carrier);
                WarnZeroToolLine(carrier, stepDiagnosticProgress);
                WarnResolutionCap(MachiningResolution_mm, WorkpieceService, progress);
                WarnFeedbackInactive(progress);
                NoteUsagePlay(MachiningResolution_mm, WorkpieceService);
                // The sequence number ties the queued machine values to the MarkActState call
                // after the step.
                long sequence = EnqueueAct(mcValues, CurrentEquipment?.GetProgramCl());
                bool built = false;
                // built turns true once any StepTaskBundle passes; MarkActState runs only if the
                // caller enumerates this loop to its end.
                foreach (var item in RunStep(StepDurationOf(act), StateActRunner.EndTimecode, carrier, machiningSession, cancellationToken, service, stepDiagnosticProgress))
                {
                    if (item is MachiningParallelProc.StepTaskBundle bundle)
                    {
                        built = true;
                        var codes = CurrentEquipment?.GetMachiningChain()?.McCodes;
                        // Reports when the step's machine values and the chain's codes differ in
                        // count, e.g. 5 values against 6 codes; the bundle is still yielded.
                        if (codes != null && bundle.MachineMotionStep?.McValues is { } values && values.Length != codes.Length)
                            ReportMcCodeMismatch(values, carrier, stepDiagnosticProgress);
                    }
                    yield return item;
                }
                MarkActState(sequence, built);
                yield break;
            case ActMcXyzabcTeleport or ActClTeleport:
                if (TryMoveEquipment(act, carrier, stepDiagnosticProgress, out var teleportMcValues))
                {
                    // A teleport resets the volume-removal state and is marked built without
                    // running a step; the state runner is updated only after a successful move.
                    MachiningVolumeRemovalProc.ResetNativeState();
                    MarkActState(EnqueueAct(teleportMcValues, CurrentEquipment?.GetProgramCl()), true);
                    StateActRunner.ProcAct(act);
                }
                yield break;
            case IActSkip:
                yield break;
            default:
                // The state runner reports which act it applied; feed and spindle speed changes
                // retune the motion resolution before the machining resolution may follow it.
                var applied = StateActRunner.ProcAct(act);
                if (applied is ActFeedrate or ActSpindleSpeed)
                {
                    AdjustMotionResolution();
                    if (EnableMotionDependentMachiningResolution)
                        SyncMachiningResolutionToMotionResolution();
                }
                else if (applied is ActSpindleOrientation && XyzabcMachineTool is { } machineTool)
                {
                    SyncSpindleAngle(machineTool);
                }
                yield break;
        }
    }

    /// <summary>
    /// Non-step acts have zero duration.
    /// </summary>
    private static TimeSpan StepDurationOf(IAct act) => act switch
    {
        ActMcXyzabcStep s => s.ActDuration,
        ActMcXyzStep s => s.ActDuration,
        ActClStep s => s.ActDuration,
        _ => TimeSpan.Zero,
    };

    /// <summary>Moves the equipment to the position of a step or teleport act; false when its chain can't take the act.</summary>
    private bool TryMoveEquipment(IAct act, ISentenceCarrier? carrier, StepDiagnosticProgress? stepDiagnosticProgress, out double[]? mcValues)
    {
        mcValues = null;
        var chain = CurrentEquipment?.GetMachiningChain();
        switch (act)
        {
            // A machine-coordinate act needs a five-axis chain; a null or other chain falls to the
            // default report.
            case ActMcXyzabcStep or ActMcXyzabcTeleport or ActMcXyzStep when chain is IXyzabcMachineTool machineTool:
                var current = XyzabcUtil.GetMcXyzabc(machineTool);
                // An XYZ step keeps the current tool orientation and replaces only the point.
                var target = act switch
                {
                    ActMcXyzabcStep s => s.McXyzabc,
                    ActMcXyzabcTeleport t => t.McXyzabc,
                    _ => new dvec3d_t(((ActMcXyzStep)act).McXyz, current.Normal),
                };
                // The reported displacement is the point difference only, taken before the machine
                // is set to the target.
                ReportAxisWithoutTransformer(machineTool, target.Point - current.Point, carrier, stepDiagnosticProgress);
                SetXyzabcMc(machineTool, target);
                mcValues = ComputeMcValues(chain, target);
                return true;
            // CL acts return the device's own success; mcValues stays null on this path.
            case ActClStep or ActClTeleport when chain is ClMillingDevice device:
                return TrySetProgramCl(device, act is ActClStep step ? step.Cl : ((ActClTeleport)act).Position, carrier, stepDiagnosticProgress);
            // On a five-axis chain, a CL act is reported as unsupported by XYZ rather than by the
            // chain.
            case ActClStep or ActClTeleport when chain is IXyzabcMachineTool:
                ReportActUnsupportedByXyz(act, carrier, stepDiagnosticProgress);
                return false;
            default:
                ReportActUnsupportedByChain(act, carrier, stepDiagnosticProgress);
                return false;
        }
    }

    /// <summary>Sets the CL device to <paramref name="point"/> on program coordinates.</summary>
    internal void SetClDevicePoint(ClMillingDevice device, dvec3d_t point, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        // Uses the source stored by the last ProcLicensedAct and ignores whether the point was
        // set.
        TrySetProgramCl(device, point, _currentSource, stepDiagnosticProgress);
    }

    private void WarnOfSelectedTool(MachiningSession machiningSession, StepDiagnosticProgress? stepDiagnosticProgress, int toolId)
    {
        // Each check runs regardless of the others, so one tool can collect several warnings.
        WarnIfCurrentToolFluteMaterialMissing(machiningSession, stepDiagnosticProgress, toolId);
        WarnIfCurrentToolFluteCountZero(machiningSession, stepDiagnosticProgress, toolId);
        WarnIfCurrentToolShaperProfileInconsistent(machiningSession, stepDiagnosticProgress, toolId);
        WarnIfCurrentToolStickConvexUnavailable(machiningSession, stepDiagnosticProgress, toolId);
        WarnIfCurrentToolCutterGeometryUnreasonable(machiningSession, stepDiagnosticProgress, toolId);
        WarnIfCurrentToolShankMassOutsideShapeRange(machiningSession, stepDiagnosticProgress, toolId);
        WarnIfThermalConstantsUnreasonable(machiningSession, stepDiagnosticProgress, toolId);
    }

    /// <summary>Runs a script act to its end; its compile and run errors are reported, not thrown.</summary>
    private void ProcScriptAct(ActLineCsScript script, IMachiningService service, ISentenceCarrier? carrier, CancellationToken cancellationToken, StepDiagnosticProgress? stepDiagnosticProgress)
    {
        var shell = service.GetSessionShell();
        var sink = GetDiagnosticSink(service, carrier, stepDiagnosticProgress);
        // Without a shell the script is reported and skipped, and the play goes on.
        if (shell == null)
        {
            MessageUtil.ConfigurationError(sink, ScriptMessageId, $"No session shell runs the script of {GetSourceFilePath(carrier)}.");
            return;
        }
        try
        {
            // Blocks until the script finishes; GetResult rethrows the script's own exception
            // rather than an AggregateException, which lets the catches below see it; a null task
            // is skipped.
            RunCsScriptAct(script, shell, service, carrier, cancellationToken, stepDiagnosticProgress)?.GetAwaiter().GetResult();
        }
        catch (CompilationErrorException e)
        {
            MessageUtil.ConfigurationError(sink, ScriptMessageId, $"The script of {GetSourceFilePath(carrier)} does not compile: {e.Message}", e);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Every other failure becomes a validation error; OperationCanceledException is left
            // out of the filter so cancellation propagates and stops the play.
            MessageUtil.ValidationError(sink, ScriptMessageId, $"The script of {GetSourceFilePath(carrier)} failed: {e.Message}", e);
        }
    }
}

#pragma warning restore 1591
