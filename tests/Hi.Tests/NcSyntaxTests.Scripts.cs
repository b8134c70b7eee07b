/*
 * Checks two ways state carries across blocks. A C# script block, run through the session's play
 * loop, sets a flag on the session's NcOptOption. A retained common variable set in one block is
 * read by a later block's expression.
 */
using Hi.Common.Messages;
using DrameLio.Acts;
using Hi.NcOpt;
using Hi.NcParsers;
using Hi.NcParsers.ParsingSyntaxs;
using PlayNc;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void FanucScriptBlockRunsAgainstTheSessionShell()
    {
        using var host = new PlayNcHost(Path.GetTempPath(), collisionDetection: false);
        // A fresh NcOptOption gives the script's assignment an object to change; the assertion
        // reads the flag back after the run.
        host.MachiningSession.NcOptOption = new NcOptOption();
        var runner = host.MachiningActRunner;
        // the session's play loop behind the licence check (the stand-in refuses every step)
        foreach (var entry in host.ActiveNcRunner.RunNcLines("script.nc", [$"{CsScriptSyntax.DefaultPreMarker}MachiningSession.NcOptOption.EnableOpt = false;", IsoProgram[3]], host.MachiningSession, host.StepDiagnosticProgress, host.NcDiagnosticProgress, CancellationToken.None))
            foreach (var act in entry.Act == null ? [] : runner.ExpandToActMcStep(entry.Act, host.StepDiagnosticProgress))
                foreach (var _ in runner.ProcLicensedAct(act, host.MachiningSession, host, entry.SentenceSource, CancellationToken.None, host.StepDiagnosticProgress)) { }
        // WaitAll lets the act runner finish its work before the diagnostics and the option are
        // read.
        runner.WaitAll();
        Assert.DoesNotContain(host.NcDiagnosticProgress.Diagnostics, d => d.GetSeverity() >= Severity.Warning);
        Assert.False(host.MachiningSession.NcOptOption.EnableOpt);
    }

    [Fact]
    public void FanucRetainedCommonVariableSetInOneBlockIsReadInALaterOne()
    {
        // #500=4, so the feed block goes to Y[4*2.] = 8.
        var (acts, diagnostics) = Run(SoftNcRunner.FanucNcRunner, ["#500=4.", IsoProgram[3], $"{G("01")} {Y("[#500*2.]")} {F("300.")}"]);
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() >= Severity.Warning);
        Assert.Equal(8, acts.OfType<ActMcXyzLinearContour>().Last().McSeq.cur.Y, 9);
    }
}
