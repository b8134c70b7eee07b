/*
 * Runs a program through the Mazak preset and checks every kind of act it yields. Variables drive
 * a WHILE loop of two linear moves and two counterclockwise arcs, then come a dwell, a peck
 * drilling cycle and the program end. The shared Run helper and IsoProgram supply the setup blocks
 * and the M30 end.
 */
using App.Localization;
using DrameLio;
using DrameLio.Acts;
using Hi.Geom;
using Hi.NcParsers;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void MazakProgramTakesItsVariablesIntoAWhileLoopDwellsPeckDrillsAndEnds()
    {
        // With #100=25 and the counter #101 going 1 then 2, the loop's lines end at X25 and X50 at
        // feed #102=200. Each arc ends 20 mm further on, at X45 and X70.
        string[] program = ["#100=25.", "#102=200.", .. IsoProgram[..5], "#101=0", "WHILE [#101 LT 2] DO1", "#101=#101+1", $"{G("01")} {X("[#100*#101]")} {F("#102")}",
            $"{G("17")} {G("03")} {X("[#100*#101+20.]")} {Y("0.")} {I("10.")} {J("0.")}", "END1", $"{G("04")} {StringTable.CachedText316()}1500", $"{G("00")} {Z("50.")}",
            $"{G("83")} {X("10.")} {Y("0.")} {R("5.")} {Z("-3.")} {StringTable.CachedText332()}4. {F("100.")}", G("80"), IsoProgram[5]];
        var (acts, diagnostics) = Run(SoftNcRunner.MazakNcRunner, program);
        // Only diagnostics below Warning are allowed, so a loop or macro expression that fails to
        // evaluate makes this test fail.
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() >= Hi.Common.Messages.Severity.Warning);
        Assert.Equal(1, acts.OfType<ActToolingStep>().Single().ToolId);
        Assert.Equal(3000, acts.OfType<ActSpindleSpeed>().Single().SpindleSpeed_rpm, 6);
        Assert.Equal([SpindleDirection.Clockwise, SpindleDirection.Stopped], acts.OfType<ActSpindleDirection>().Select(d => d.SpindleDirection));
        Assert.Equal([true, false], acts.OfType<ActCooling>().Select(c => c.IsOn));
        // 300 comes from IsoProgram's plunge and 200 from #102. Both 100 entries come after the
        // drilling block.
        Assert.Equal([300, 200, 100, 100], acts.OfType<ActFeedrate>().Where(f => f is not ActRapid).Select(f => f.CommandedClFeedrate_mmdmin));
        // Peck trace: a rapid to (10,0,50) and down to R at Z5, a first 4 mm peck to Z1, back to
        // Z5, down again to Z2, then through to Z-3, back to R, and last up to the starting Z50.
        Assert.Equal([new(0, 0, 50), new(0, 0, -1), new(25, 0, -1), new(50, 0, -1), new(70, 0, 50), new(10, 0, 50), new(10, 0, 5), new(10, 0, 1), new(10, 0, 5), new(10, 0, 2), new(10, 0, -3), new(10, 0, 5), new vec3d_t(10, 0, 50)],
            acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur));
        Assert.Equal([(new vec3d_t(25, 0, -1), new vec3d_t(45, 0, -1)), (new vec3d_t(50, 0, -1), new vec3d_t(70, 0, -1))],
            acts.OfType<ActMcXyzSpiralContour>().Select(a => (a.ProgramPosBegin, a.ProgramPosEnd)));
        // The dwell value 1500 comes out as 1.5 s.
        Assert.Equal(TimeSpan.FromSeconds(1.5), acts.OfType<ActDelay>().Single().ActDuration);
    }
}
