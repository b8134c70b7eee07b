/*
 * Runs the Heidenhain preset on three blocks. The middle block starts with a string from
 * StringTable and holds X+99, and the test expects it to be taken as a comment, giving neither a
 * move nor a warning.
 */
using App.Localization;
using DrameLio.Acts;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.NcParsers;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void HeidenhainHeadCommentLineIsTakenAsACommentAndNotAsWords()
    {
        var (acts, diagnostics) = Run(ControllerPresetWriter.CreateBrandPreset("Heidenhain"),
        [
            $"L {X("+0")} {Y("+0")} {Z("+50")} FMAX",
            $"{StringTable.CachedText368()} PART = {X("+99")} FMAX",
            $"L {X("+5")} FMAX",
        ]);
        Assert.All(diagnostics.Where(d => d.GetSeverity() >= Severity.Warning), d => Assert.StartsWith("L ", d.GetSentence()!.BlockText));
        // Only the two L blocks move, and X+99 never appears.
        Assert.Equal([new(0, 0, 50), new vec3d_t(5, 0, 50)], acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur));
    }
}
