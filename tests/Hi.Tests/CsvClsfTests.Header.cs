/*
 * Checks that a CSV header whose titles are quoted and separated by a comma and a space still maps
 * each column, so the single row gives one machine step and one tool change.
 */
using App.Localization;
using DrameLio.Acts;
using Hi.Geom;
using PlayNc;
using Xunit;

namespace Hi.Tests;

/// <summary>CSV toolpaths whose header holds quoted titles.</summary>
public partial class CsvClsfTests
{
    [Fact]
    public void CsvHeaderOfQuotedTitlesAfterCommaAndSpaceMapsTheColumns()
    {
        using var host = new PlayNcHost(Path.GetTempPath());
        var acts = Run(host, host.CsvRunner, "toolpath." + StringTable.CachedString1847(),
            "\"M_S152_\", \"M_S153_\", \"M_S154_\", \"M_S155_\", \"M_S156_\", \"M_S157_\", \"ToolId\"",
            "0,5,20,0,0,0,1");
        // The six axis columns give the machine position (0,5,20,0,0,0).
        Assert.Equal(new dvec3d_t(0, 5, 20, 0, 0, 0), Assert.Single(acts.OfType<ActMcXyzabcStep>()).McXyzabc);
        Assert.Equal(1, Assert.Single(acts.OfType<ActToolingTeleport>()).ToolId);
    }
}
