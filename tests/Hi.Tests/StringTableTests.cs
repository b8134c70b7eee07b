using App.Motion;
using Xunit;

namespace Hi.Tests;

public class StringTableTests
{
    [Fact]
    public void CodeNamesComeFromTheTablePlaceholders()
    {
        // CodeParsing reads the table in its static initializer and in GetCodeName.
        Assert.False(CodeParsing.TryParseCodeWithSuffix("R12", out _, out _));
        Assert.Equal("S314_507", CodeParsing.GetCodeName(7));
        Assert.Equal("S317_", CodeParsing.GetCodeName(1));
        Assert.Null(CodeParsing.GetCodeName(100));
    }
}
