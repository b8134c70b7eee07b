using DrameLio.Acts;
using Hi.NcParsers;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void FanucFeedMoveAfterARapidWithoutFTakesTheModalFeedAgain()
    {
        var acts = Run(SoftNcRunner.FanucNcRunner, [IsoProgram[3], $"{G("01")} {Z("40.")} {F("300.")}", $"{G("00")} {Z("50.")}", $"{G("01")} {Z("-1.")}"]).Acts;
        var last = acts.OfType<ActMcXyzLinearContour>().Last();
        Assert.Equal(300, Assert.IsType<ActFeedrate>(acts[acts.IndexOf(last) - 1]).CommandedClFeedrate_mmdmin, 9);
    }
}
