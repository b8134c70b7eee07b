/*
 * Checks Heidenhain program flow in two tests. The first covers a labelled section repeated by
 * CALL LBL with REP, and a named subprogram that runs until a label taken from the resources
 * string table. The second covers an FN 12 jump that loops while a Q parameter is below its limit.
 */
using DrameLio.Acts;
using Hi.NcParsers;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void HeidenhainLabelSectionRepeatsUnderRepAndALabelCallRunsItsSubProgramUpToLabelZero()
    {
        var acts = Run(ControllerPresetWriter.CreateBrandPreset("Heidenhain"),
        [
            $"L {X("+0")} {Y("+0")} {Z("+50")} FMAX",
            "LBL 1",
            $"L {Z("-1")} {F("300")}",
            $"L {Z("+5")}",
            "CALL LBL 1 REP 2",
            "CALL LBL \"SUB\"",
            M("30"),
            "LBL \"SUB\"",
            $"L {X("+10")}",
            $"LBL {App.Localization.Resources2.StringTable.ReturnLabel()}",
        ]).Acts;
        // Z values: 50, then the section once as it is passed (-1, 5), twice more under REP 2,
        // then the subprogram's X+10 keeps Z at 5.
        Assert.Equal([50, -1, 5, -1, 5, -1, 5, 5], acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur.z));
        Assert.Equal(10, acts.OfType<ActMcXyzLinearContour>().Last().McSeq.cur.x);
    }

    [Fact]
    public void HeidenhainFn12JumpsBackToItsLabelWhileTheQParameterIsLessThanTheLimit()
    {
        var q = App.Localization.StringTable.CachedText332();
        var acts = Run(ControllerPresetWriter.CreateBrandPreset("Heidenhain"),
            [$"L {X("+0")} {Y("+0")} {Z("+50")} FMAX", $"{q}1 = 0", "LBL 1", $"{q}1 = {q}1+1", $"L {X("+" + q + "1")} {F("300")}", $"FN 12: IF +{q}1 LT +3 GOTO LBL 1"]);
        // The first L gives X0, each pass adds 1 to Q1 and moves X to it, and the jump stops once
        // Q1 reaches 3.
        Assert.Equal([0, 1, 2, 3], acts.Acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur.x));
    }
}
