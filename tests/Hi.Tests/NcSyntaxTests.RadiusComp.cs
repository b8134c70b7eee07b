/*
 * Checks cutter radius compensation. A ToolOffsetTable with an entry for tool 1 is put at the
 * front of the runner's dependency pipeline. The offset path is then read back from the linear and
 * spiral contour acts. Two tests use the FanucNcRunner with G41/G40, and one uses the Heidenhain
 * preset with its radius words.
 */
using App.Localization;
using DrameLio.Acts;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void FanucG41TakesTheDRadiusFromTheToolOffsetTableAndOffsetsThePathUntilG40()
    {
        var runner = SoftNcRunner.FanucNcRunner;
        var table = new ToolOffsetTable();
        // The path points below sit 5 mm off the programmed ones, which is the radius this entry
        // yields.
        table.SetToolOffset(1, 0, 0, 4, 1);
        runner.PipelineNcDependencyList.Insert(0, table);
        var (acts, diagnostics) = Run(runner, [$"{G("17")} {G("40")} {G("90")}", $"{G("00")} {X("0.")} {Y("0.")} {Z("0.")}",
            $"{G("41")} {G("01")} {X("10.")} {StringTable.CachedText327()}1 {F("100.")}", Y("10."), X("0."), $"{G("40")} {X("-10.")}"]);
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() >= Severity.Warning);
        // The square (0,0)-(10,0)-(10,10)-(0,10) is followed 5 mm inside. The start block ends at
        // (5,0), where the next block's offset begins, the corners meet at (5,5) and (0,5), and
        // the G40 block lands on the uncompensated (-10,10).
        Assert.Equal([new(5, 0, 0), new(5, 5, 0), new(0, 5, 0), new vec3d_t(-10, 10, 0)], acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur).TakeLast(4));
    }

    [Fact]
    public void FanucG41ArcIsOffsetTowardsItsCentreByTheDRadiusAndMeetsTheNextLineAtTheCorner()
    {
        var runner = SoftNcRunner.FanucNcRunner;
        var table = new ToolOffsetTable();
        table.SetToolOffset(1, 0, 0, 4, 1);
        runner.PipelineNcDependencyList.Insert(0, table);
        var (acts, diagnostics) = Run(runner, [$"{G("17")} {G("40")} {G("90")}", $"{G("00")} {X("0.")} {Y("0.")} {Z("0.")}",
            $"{G("41")} {G("01")} {X("10.")} {StringTable.CachedText327()}1 {F("100.")}", $"{G("03")} {X("0.")} {Y("10.")} {I("-10.")} {J("0.")}", $"{G("01")} {Y("20.")}", $"{G("40")} {X("-10.")}"]);
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() >= Severity.Warning);
        var arc = acts.OfType<ActMcXyzSpiralContour>().Single();
        // The G03 arc from (10,0) around (0,0) has radius 10. Its left side is the centre's side,
        // so it shrinks to radius 5 and runs from (5,0) to (0,5).
        Assert.Equal((new vec3d_t(5, 0, 0), new vec3d_t(0, 5, 0), new vec3d_t(0, 0, 0)), (arc.ProgramPosBegin, arc.ProgramPosEnd, arc.ProgramPosCenterOnBeginPlane));
        // The following Y20 line is offset to x=-5, so a short linear contour joins the arc's end
        // (0,5) to (-5,5).
        Assert.Contains(acts.OfType<ActMcXyzLinearContour>(), m => m.McSeq.pre == new vec3d_t(0, 5, 0) && m.McSeq.cur == new vec3d_t(-5, 5, 0));
    }

    [Fact]
    public void HeidenhainRlTakesTheRadiusOfTheCalledToolAndOffsetsThePathUntilR0()
    {
        var runner = ControllerPresetWriter.CreateBrandPreset("Heidenhain");
        var table = new ToolOffsetTable();
        table.SetToolOffset(1, 0, 0, 4, 1);
        runner.PipelineNcDependencyList.Insert(0, table);
        var acts = Run(runner, ["BEGIN PGM PART MM", $"TOOL CALL 1 Z {S("3000")}", $"L {X("+0")} {Y("+0")} {Z("+0")} FMAX",
            $"L {X("+10")} {StringTable.CachedString3256()} {F("100")}", $"L {Y("+10")}", $"L {X("+0")} {StringTable.CachedString2887()}", "END PGM PART MM"]).Acts;
        // Under the correction word the X+10 line ends at (5,0) and the Y+10 line at (5,5). The
        // block carrying the cancelling word goes to the uncompensated (0,10).
        Assert.Equal([new(5, 0, 0), new(5, 5, 0), new vec3d_t(0, 10, 0)], acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur).TakeLast(3));
    }
}
