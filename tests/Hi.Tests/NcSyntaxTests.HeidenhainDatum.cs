/*
 * Checks two ways that later Heidenhain blocks pick up earlier ones: a datum-shift cycle of X+10
 * moves the following target, and a Q parameter set in one block supplies the X of the next.
 */
using App.Localization;
using DrameLio.Acts;
using Hi.Geom;
using Hi.NcParsers;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void HeidenhainDatumShiftCycleOffsetsTheFollowingMoves()
    {
        var moves = Run(ControllerPresetWriter.CreateBrandPreset("Heidenhain"),
        [
            $"L {X("+0")} {Y("+0")} {Z("+50")} FMAX",
            "CYCL DEF 7.0 DATUM SHIFT",
            $"CYCL DEF 7.1 {X("+10")}",
            $"L {X("+0")} {Y("+5")} FMAX",
        ]).Acts.OfType<ActMcXyzLinearContour>();
        // X0 Y5 after the X+10 shift lands at X10, with Z still 50.
        Assert.Equal([new(0, 0, 50), new vec3d_t(10, 5, 50)], moves.Select(m => m.McSeq.cur));
    }

    [Fact]
    public void HeidenhainQ250SetInOneBlockGivesTheNextBlockItsPosition()
    {
        var q = StringTable.CachedText332();
        var moves = Run(ControllerPresetWriter.CreateBrandPreset("Heidenhain"),
            [$"L {X("+0")} {Y("+0")} {Z("+50")} FMAX", $"{q}250 = 5", $"L {X("+" + q + "250")} FMAX"]).Acts.OfType<ActMcXyzLinearContour>();
        // The value 5 set for Q250 becomes the X of the next block.
        Assert.Equal(new vec3d_t(5, 0, 50), moves.Last().McSeq.cur);
    }
}
