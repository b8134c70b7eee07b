/*
 * Sets Q1 through the LocalVar form and Q2 from it by assignment, then uses them as the feed and
 * the X of later Heidenhain blocks.
 */
using App.Localization;
using DrameLio.Acts;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void HeidenhainQParametersSetByFn0AndByAssignmentGiveLaterBlocksTheirFeedAndPosition()
    {
        var q = StringTable.CachedText332();
        var acts = Run(ControllerPresetWriter.CreateBrandPreset("Heidenhain"),
        [
            $"L {X("+0")} {Y("+0")} {Z("+50")} FMAX",
            $"{HeiParsingSyntaxsStaticHelper.LocalVar} {q}1 = +300",
            $"{q}2 = {q}1/30",
            $"L {Z("-1")} {F(q + "1")}",
            $"L {X("+" + q + "2")}",
        ]).Acts;
        // Q1 = 300 gives F300 before moves[1]; Q2 = 300 / 30 = 10 moves X to 10 with Z still -1.
        var moves = acts.OfType<ActMcXyzLinearContour>().ToList();
        Assert.Equal(300, Assert.IsType<ActFeedrate>(acts[acts.IndexOf(moves[1]) - 1]).CommandedClFeedrate_mmdmin, 9);
        Assert.Equal(new vec3d_t(10, 0, -1), moves[2].McSeq.cur);
    }
}
