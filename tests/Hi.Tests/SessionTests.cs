/*
 * Exercises the machining session inside a PlayNc host: file and NC entry points, the licence
 * refusal, and steps built from acts. Play expands each act into machine steps and hands every
 * step to ProcLicensedAct, then waits for the runner before returning the results. Setup supplies
 * the tool, spindle and feed acts that come before the motions. Tests then read the step strip,
 * the step diagnostics and the session's flags.
 */
using App.Localization;
using DrameLio;
using DrameLio.Acts;
using Hi.Collision;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcOpt;
using PlayNc;
using Xunit;

namespace Hi.Tests;

/// <summary>
/// The session through PlayNc's host. The licence stand-in refuses every step, so the step tests
/// start behind the check, at <see cref="MachiningActRunner.ProcLicensedAct"/>. NC words the code hides are spelt as their placeholders.
/// </summary>
public partial class SessionTests
{
    static PlayNcHost NewHost(bool collisionDetection = false) => new(Path.GetTempPath(), collisionDetection: collisionDetection);

    static List<object> Play(PlayNcHost host, params IAct[] acts)
    {
        var runner = host.MachiningActRunner;
        var results = new List<object>();
        foreach (var act in acts)
            foreach (var step in runner.ExpandToActMcStep(act, host.StepDiagnosticProgress))
                results.AddRange(runner.ProcLicensedAct(step, host.MachiningSession, host, null, CancellationToken.None, host.StepDiagnosticProgress));
        // Results are returned only after WaitAll, and the tests read the strip and step
        // diagnostics right after Play returns.
        runner.WaitAll();
        return results;
    }

    /// <summary>
    /// Tool 1, the given spindle speed in rad/s (0 by default), clockwise direction, and feed 10,
    /// which steps report as Feedrate_mmds 10.
    /// </summary>
    static IAct[] Setup(double spindle_radds = 0) =>
    [
        new ActToolingTeleport(1),
        new ActSpindleSpeed { SpindleSpeed_radds = spindle_radds },
        new ActSpindleDirection(SpindleDirection.Clockwise),
        new ActFeedrate(10),
    ];

    [Fact]
    public void MissingFileGivesTheSessionDiagnostic()
    {
        using var host = NewHost();
        host.MachiningSession.PlayNcFile(host.BaseDirectory, "no-such-program.nc");
        Assert.Contains(host.MachiningSession.ShellProgress.Messages.GetIndexBasedEnumerable(), m => m.GetSeverity() == Severity.Error);
        Assert.Equal(0, host.ClStrip.StripPosesCount);
    }

    [Fact]
    public void PlayedMotionIsRefusedByTheLicence()
    {
        using var host = NewHost();
        Assert.True(host.MachiningSession.PlayNc($"{StringTable.CachedText314()}01 {StringTable.CachedText152()}10. {StringTable.CachedText153()}0. {StringTable.CachedText154()}0. {StringTable.CachedText321()}600.\n"));
        Assert.DoesNotContain(host.NcDiagnosticProgress.Diagnostics, d => d.GetSeverity() == Severity.Error);
        // PlayNc still returns true with no NC error; the refusal shows only as the runner's
        // LeaseExpired state, its message in the step diagnostics and an empty strip.
        Assert.Equal(StepRefusal.LeaseExpired, host.MachiningActRunner.StepRefusal);
        Assert.Contains(host.StepDiagnosticProgress.Messages.GetIndexBasedEnumerable(), d => d.GetId() == StringTable.License_LeaseExpiredKey());
        Assert.Equal(0, host.ClStrip.StripPosesCount);
    }

    [Fact]
    public void ActsBecomeStepsWithTheirAxisValuesDurationFeedSpindleAndTool()
    {
        using var host = NewHost();
        var target = new dvec3d_t(10, 20, 30, 0, 0.5, 0);
        Play(host, [.. Setup(100), new ActMcXyzabcStep(new dvec3d_t(0, 0, 50, 0, 0, 0), TimeSpan.FromSeconds(1)), new ActMcXyzabcStep(target, TimeSpan.FromSeconds(0.5))]);
        var steps = host.ClStrip.StripPosesThreadSafeSelect(p => p.MachiningStep);
        Assert.Equal(2, steps.Count);
        var motion = steps[1].MachineMotionStep;
        var codes = host.MachiningEquipment.GetMachiningChain().McCodes;
        // The Y value is found at the position of its code in the machining chain's McCodes, which
        // is also its index into McValues.
        Assert.Equal(target.Point.Y, motion.McValues[Array.IndexOf(codes, StringTable.CachedText153())], 9);
        Assert.Equal(TimeSpan.FromSeconds(0.5), motion.StepDuration);
        // EndTimecode adds up the step durations: 1 s + 0.5 s = 1.5 s.
        Assert.Equal(TimeSpan.FromSeconds(1.5), motion.EndTimecode);
        Assert.Equal((10d, 100d, SpindleDirection.Clockwise, 1), (motion.Feedrate_mmds, motion.SpindleSpeed_radds, motion.SpindleDirection, motion.ToolId));
    }

    [Fact]
    public void CollisionIsReportedOnTheStepThatHits()
    {
        using var host = NewHost(collisionDetection: true);
        // The first step moves up to Z100 without contact and the second down to Z-20 hits, so
        // only step 1 carries collided pairs and the collision message.
        var results = Play(host, [.. Setup(), new ActMcXyzabcStep(new dvec3d_t(0, 0, 100, 0, 0, 0), TimeSpan.FromSeconds(1)), new ActMcXyzabcStep(new dvec3d_t(0, 0, -20, 0, 0, 0), TimeSpan.FromSeconds(1))]);
        var steps = host.ClStrip.StripPosesThreadSafeSelect(p => p.MachiningStep);
        Assert.Null(steps[0].CollidedKeyPairs);
        Assert.NotEmpty(steps[1].CollidedKeyPairs);
        Assert.Single(results.OfType<MechCollisionResult>());
        Assert.Contains(host.StepDiagnosticProgress.Messages.GetIndexBasedEnumerable(), d => d.StepIndex == 1 && d.GetId() == StringTable.Machining_Collision());
    }

    [Fact]
    public void StrokeLimitViolationIsReported()
    {
        using var host = NewHost();
        var limits = ((SoftNcRunner)host.ActiveNcRunner).GetEffectiveNcDependencyList().OfType<IStrokeLimitConfig>().First();
        // Caps the first machine axis at +100; the first step to 50 stays inside and the second to
        // 150 goes past it.
        limits.SetPositiveLimit(StrokeLimitUtil.McAxisNames[0], 100);
        Play(host, [.. Setup(), new ActMcXyzabcStep(new dvec3d_t(50, 0, 50, 0, 0, 0), TimeSpan.FromSeconds(1)), new ActMcXyzabcStep(new dvec3d_t(150, 0, 50, 0, 0, 0), TimeSpan.FromSeconds(1))]);
        Assert.False(host.CheckStrokeLimitOnStep(1));
        Assert.Contains(host.StepDiagnosticProgress.Messages.GetIndexBasedEnumerable(), d => d.StepIndex == 1 && d.GetSeverity() == Severity.Error && d.GetCategory() == Category.Validation);
    }

    [Fact]
    public void ScriptBlockRunsAgainstTheSessionShell()
    {
        using var host = NewHost();
        host.MachiningSession.NcOptOption = new NcOptOption();
        Play(host, new ActLineCsScript("MachiningSession.BeginPreserve();"), new ActMcXyzabcStep(new dvec3d_t(0, 0, 50, 0, 0, 0), TimeSpan.FromSeconds(1)));
        // The script's BeginPreserve call switches optimisation off on the session's option, and
        // the motion after it still makes one step.
        Assert.False(host.MachiningSession.NcOptOption.EnableOpt);
        Assert.Equal(1, host.ClStrip.StripPosesCount);
    }

    [Fact]
    public void SessionEntryPointsWork()
    {
        using var host = NewHost();
        var session = host.MachiningSession;
        Assert.True(session.TryEnterAct(out var refusal));
        Assert.Equal(MachiningSession.ActRegistrationRefusal.None, refusal);
        session.ExitAct();
        session.NcOptOption = new NcOptOption();
        // Preserve turns optimisation off only until a line end: playing ActLineEnd turns it back
        // on, whereas BeginPreserve keeps it off until EndPreserve.
        session.Preserve();
        Assert.False(session.NcOptOption.EnableOpt);
        Play(host, new ActLineEnd());
        Assert.True(session.NcOptOption.EnableOpt);
        session.BeginPreserve();
        Assert.False(session.NcOptOption.EnableOpt);
        session.EndPreserve();
        Assert.True(session.NcOptOption.EnableOpt);
        // RunNcLines yields actions, some possibly null, that are invoked in turn; once
        // enumeration ends the session is no longer running lines.
        foreach (var action in session.RunNcLines(host.ActiveNcRunner, "entry.nc", ["G90"], CancellationToken.None))
            action?.Invoke();
        Assert.False(session.IsRunningNcLines);
        session.ResetNcPipeline();
        Assert.False(session.NcRunnerSessionState.IsInitialized);
    }

    [Fact]
    public void StartAnswersABadBrandOrSetupWithItsMessage()
    {
        // Calls the PlayNc program's entry point directly on an empty program file, capturing
        // console output and restoring it in the finally block.
        var main = typeof(PlayNcHost).Assembly.EntryPoint!;
        var program = Path.Combine(Path.GetTempPath(), "start-args.nc");
        File.WriteAllText(program, "");
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(1, main.Invoke(null, [new[] { "--brand", "NoSuchBrand", program }]));
            Assert.Equal(1, main.Invoke(null, [new[] { "--setup", "no-such-setup.xml", program }]));
        }
        finally { Console.SetOut(console); }
        // Each failing call returns 1 and writes one non-empty line, two in all.
        Assert.Equal(2, output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }
}
