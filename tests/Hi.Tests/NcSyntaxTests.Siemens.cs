/*
 * Runs Siemens programs and checks the moves they give. One program mixes R parameters, arcs by
 * centre and by CR, a dwell, a forward jump, WHILE and REPEAT loops and CYCLE81. Others check
 * modal MCALL drilling, and frame shifts and turns over a SiemensFrameTable. Positions come from
 * the linear and spiral contour acts.
 */
using DrameLio;
using DrameLio.Acts;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.EvaluationSyntaxs.Siemens;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void SiemensProgramGivesItsArcsDwellJumpLoopCycleAndEnd()
    {
        // Trace: R1=25 takes X to 25, the G02 goes to X45 around (35,0), and the CR=10 G03 comes
        // back to X25. GOTOF skips the X99 line. WHILE raises Z to 1 then 2. LBL3 runs once and
        // REPEAT runs it twice more, for X3, X4, X5. The cycle then drills at (10,10) before X20.
        string[] lines =
        [
            "R1=25.", .. IsoProgram[3..5], $"{G("01")} {X("=R1")}",
            $"{G("17")} {G("02")} {X("45.")} {Y("0.")} {I("10.")} {J("0.")}", $"{G("03")} {X("25.")} {Y("0.")} CR=10.",
            $"{G("04")} {F("2.")}",
            "GOTOF LBL2", $"{G("01")} {X("99.")}", "LBL2:",
            "R3=0", $"WHILE R3 {NcStdNameKeyWords.SiemensComparisonLess} 2", "R3=R3+1", $"{G("01")} {Z("=R3")}", "ENDWHILE",
            "LBL3:", "R3=R3+1", $"{G("01")} {X("=R3")}", "REPEAT LBL3 P=2",
            $"{G("00")} {X("10.")} {Y("10.")}", "CYCLE81(10,0,2,-5)", X("20."), M("30"),
        ];
        var runner = SoftNcRunner.SiemensNcRunner;
        // The lines are registered under "brand.nc", the file name Run passes, so GOTOF and REPEAT
        // can look their labels up in the source.
        runner.PipelineNcDependencyList.OfType<NcLineSourceDependency>().First().Register("brand.nc", lines);
        var acts = Run(runner, lines).Acts;
        Assert.Equal([new vec3d_t(0, 0, 50), new(0, 0, -1), new(25, 0, -1), new(25, 0, 1), new(25, 0, 2), new(3, 0, 2), new(4, 0, 2), new(5, 0, 2), new(10, 10, 2), new(10, 10, -5), new(10, 10, 2), new(20, 10, 2)],
            acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur));
        var arcs = acts.OfType<ActMcXyzSpiralContour>().ToList();
        Assert.Equal([(new vec3d_t(45, 0, -1), new vec3d_t(35, 0, -1)), (new vec3d_t(25, 0, -1), new vec3d_t(35, 0, -1))], arcs.Select(a => (a.ProgramPosEnd, a.ProgramPosCenterOnBeginPlane)));
        // arcs[1] is the CR arc, a half circle of length 10π mm at 300 mm/min (5 mm/s), so it
        // takes 2π s.
        Assert.Equal(Math.PI * 10 / 5, arcs[1].ActDuration.TotalSeconds, 6);
        Assert.Equal(TimeSpan.FromSeconds(2), acts.OfType<ActDelay>().Single().ActDuration);
        // Element 9 is the cycle's plunge from Z2 to Z-5: 7 mm at 5 mm/s is 1.4 s.
        Assert.Equal(TimeSpan.FromSeconds(7 / 5d), acts.OfType<ActMcXyzLinearContour>().ElementAt(9).ActDuration);
        Assert.Equal(SpindleDirection.Stop, acts.OfType<ActSpindleDirection>().Last().SpindleDirection);
    }

    [Fact]
    public void SiemensMcallDrillsAtEachFollowingPositionReturnsToRtpAndEndsAtABareMcall()
    {
        string[] lines = [$"{G("00")} {Z("20.")} {F("300.")}", "MCALL CYCLE81(2,0,2,-5)", $"{X("10.")} {Y("10.")}", X("20."), "MCALL", X("30.")];
        // MCALL keeps CYCLE81 modal: each following position first moves at Z20 or Z2, then drills
        // to -5 and returns to 2. After the bare MCALL, X30 moves without drilling.
        Assert.Equal([new vec3d_t(0, 0, 20), new(10, 10, 20), new(10, 10, 2), new(10, 10, -5), new(10, 10, 2), new(20, 10, 2), new(20, 10, -5), new(20, 10, 2), new(30, 10, 2)],
            Run(ControllerPresetWriter.CreateBrandPreset("Siemens"), lines).Acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur));
    }

    /// <summary>G54 takes frame 1 of the SiemensFrameTable (X100); TRANS sets, ATRANS adds, a bare TRANS resets; ROT RPL=90 turns, AROT adds a turn.</summary>
    [Fact]
    public void SiemensFramesShiftAndTurnTheFollowingMoves()
    {
        var runner = ControllerPresetWriter.CreateBrandPreset("Siemens");
        var frames = new SiemensFrameTable();
        frames.SetValue(1, "X", SiemensFrameTable.Translation, 100);
        runner.PipelineNcDependencyList.Insert(0, frames);
        string x0 = $"{G("00")} {X("0")} {Y("0")}", x10 = $"{G("00")} {X("10.")} {Y("0")}";
        string[] lines = [G("54"), $"TRANS {X("10.")}", x0, $"ATRANS {X("5.")}", x0, "TRANS", x0, "ROT RPL=90", x10, "AROT RPL=90", x10];
        // X: 100 + 10 = 110 after TRANS, and 110 + 5 = 115 after ATRANS. The bare TRANS goes back
        // to 100. ROT 90 sends X10 to (100,10), and AROT adds another 90 degrees, sending it to
        // (90,0).
        Assert.Equal([(110d, 0d), (115, 0), (100, 0), (100, 10), (90, 0)],
            Run(runner, lines).Acts.OfType<ActMcXyzLinearContour>().Select(m => (Math.Round(m.McSeq.cur.X, 6), Math.Round(m.McSeq.cur.Y, 6))));
    }
}
