using App.Localization;
using DrameLio.Acts;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys.SystemWired;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void MazakProgramTakesItsVariablesIntoFeedAndMovesAndLoopsBackToItsSequenceNumber()
    {
        string[] program = ["#100=25.", "#102=200.", .. IsoProgram[..5], "#101=0",
            $"{StringTable.CachedText341()}10 #101=#101+1", $"{G("01")} {X("[#100*#101]")} {F("#102")}", $"{G("17")} {G("03")} {X("[#100*#101+20.]")} {Y("0.")} {I("10.")} {J("0.")}",
            "IF [#101 LT 2] GOTO10", $"{G("04")} {StringTable.CachedText316()}1500", IsoProgram[5]];
        var runner = SoftNcRunner.MazakNcRunner;
        runner.PipelineNcDependencyList.OfType<NcLineSourceDependency>().Single().Register("brand.nc", program);
        var (acts, diagnostics) = Run(runner, program);
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() >= Hi.Common.Messages.Severity.Warning);
        Assert.Equal(1, acts.OfType<ActToolingStep>().Single().ToolId);
        Assert.Equal(3000, acts.OfType<ActSpindleSpeed>().Single().SpindleSpeed_rpm, 6);
        Assert.True(acts.OfType<ActCooling>().Single().IsOn);
        Assert.Equal([300, 200], acts.OfType<ActFeedrate>().Where(f => f is not ActRapid).Select(f => f.CommandedClFeedrate_mmdmin));
        Assert.Equal([new vec3d_t(0, 0, 50), new vec3d_t(0, 0, -1), new vec3d_t(25, 0, -1), new vec3d_t(50, 0, -1)],
            acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur));
        Assert.Equal(TimeSpan.FromSeconds(1.5), acts.OfType<ActDelay>().Single().ActDuration);
        Assert.Equal([(new vec3d_t(25, 0, -1), new vec3d_t(45, 0, -1)), (new vec3d_t(50, 0, -1), new vec3d_t(70, 0, -1))],
            acts.OfType<ActMcXyzSpiralContour>().Select(a => (a.ProgramPosBegin, a.ProgramPosEnd)));
    }
}
