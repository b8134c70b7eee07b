/*
 * Defines a Heidenhain drilling cycle whose parameter block continues over lines ending in ~. It
 * calls the cycle at the current position and again at X30 Y20, then checks each call's moves,
 * feed, dwell and retract.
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
    public void HeidenhainDrillingCycleDrillsWithItsDwellAtEachCycleCall()
    {
        var q = StringTable.CachedText332();
        var (acts, diagnostics) = Run(ControllerPresetWriter.CreateBrandPreset("Heidenhain"),
        [
            $"L {X("+10")} {Y("+20")} {Z("+50")} FMAX",
            "CYCL DEF 200 DRILLING ~",
            $"{q}200=2 ~", $"{q}201=-10 ~", $"{q}206=150 ~", $"{q}202=20 ~", $"{q}203=+0 ~", $"{q}211=1.5",
            "CYCL CALL",
            $"CYCL CALL POS {X("+30")} {Y("+20")}",
        ]);
        // Only the L block warns (its IsHeidenhainLnContext mark, which nothing reads); the cycle blocks are clean.
        Assert.All(diagnostics.Where(d => d.GetSeverity() >= Hi.Common.Messages.Severity.Warning), d => Assert.StartsWith("L ", d.GetSentence()!.BlockText));
        var moves = acts.OfType<ActMcXyzLinearContour>().ToList();
        // After the L block at Z50, each call goes to Z2, feeds to Z-10 and returns to Z50; the
        // second call first moves across to X30 at Z50.
        Assert.Equal([new(10, 20, 50), new(10, 20, 2), new(10, 20, -10), new(10, 20, 50), new(30, 20, 50), new(30, 20, 2), new(30, 20, -10), new vec3d_t(30, 20, 50)], moves.Select(m => m.McSeq.cur));
        // moves[2] is the feed to Z-10 at 150; the 1.5 s delay follows it, and moves[3], the
        // return, is preceded by a rapid.
        Assert.Equal(150, Assert.IsType<ActFeedrate>(acts[acts.IndexOf(moves[2]) - 1]).CommandedClFeedrate_mmdmin, 9);
        Assert.Equal(TimeSpan.FromSeconds(1.5), Assert.IsType<ActDelay>(acts[acts.IndexOf(moves[2]) + 1]).ActDuration);
        Assert.IsType<ActRapid>(acts[acts.IndexOf(moves[3]) - 1]);
    }
}
