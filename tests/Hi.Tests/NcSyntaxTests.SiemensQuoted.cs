using Hi.Common.Messages;
using Hi.NcParsers;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    /// <summary>The Siemens parsing syntaxes read the line's remaining text: a quoted statement is taken whole and reported as not executed.</summary>
    [Fact]
    public void SiemensQuotedStatementIsTakenFromTheRemainingTextAndReportedAsNotExecuted()
    {
        var diagnostics = Run(ControllerPresetWriter.CreateBrandPreset("Siemens"), ["MSG(\"ROUGH\")"]).Diagnostics;
        var notExecuted = Assert.Single(diagnostics, d => d.GetId() == SoftNcExtensionAccessors.QuotedStatement);
        Assert.Equal((Severity.None, "MSG(\"ROUGH\")"), (notExecuted.GetSeverity(), notExecuted.GetDetail()));
    }
}
