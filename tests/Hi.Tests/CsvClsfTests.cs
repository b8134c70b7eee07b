/*
 * Runs CSV toolpaths and CLSF records through their runners and checks the acts that come out:
 * machine steps and contours, feedrate, spindle speed, tool, free data columns and durations. It
 * also checks the diagnostics for a negative duration and for an unknown record.
 */
using App.Localization;
using DrameLio;
using DrameLio.Acts;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using PlayNc;
using Xunit;

namespace Hi.Tests;

/// <summary>CSV toolpaths and CLSF files through their runners' RunNcLines.</summary>
public partial class CsvClsfTests
{
    /// <summary>
    /// RunNcLines gives entries; only their acts are kept.
    /// </summary>
    static List<IAct> Run(PlayNcHost host, INcRunner runner, string file, params string[] lines)
        => runner.RunNcLines(file, lines, host.MachiningSession, host.StepDiagnosticProgress, host.NcDiagnosticProgress, CancellationToken.None)
            .Select(e => e.Act).ToList();

    [Fact]
    public void CsvRowsBecomeMachineActsWithFreeColumnsAsData()
    {
        using var host = new PlayNcHost(Path.GetTempPath());
        var acts = Run(host, host.CsvRunner, "toolpath." + StringTable.CachedString1847(),
            "M_S152_,M_S153_,M_S154_,M_S155_,M_S156_,M_S157_,ToolId,Spindle_Speed_rpm,Feedrate_mmdmin,Duration,Probe_Load",
            "0,0,20,0,0,0,1,3000,1200,00:00:00,0.5",
            "10,0,20,0,0,0,1,3000,1200,00:00:02,0.7",
            "10,10,20,0,0,0,1,3000,1200,-00:00:01,0.9");
        // Only the first row becomes a plain machine step; the later rows become linear contours.
        Assert.Equal(new dvec3d_t(0, 0, 20, 0, 0, 0), Assert.Single(acts.OfType<ActMcXyzabcStep>()).McXyzabc);
        var moves = acts.OfType<ActMcXyzabcLinearContour>().ToList();
        Assert.Equal(2, moves.Count);
        Assert.Equal(new dvec3d_t(10, 0, 20, 0, 0, 0), moves[0].McSeq.cur);
        // The Duration column of 00:00:02 gives a move time of 2 s.
        Assert.Equal(TimeSpan.FromSeconds(2), moves[0].ActDuration);
        // The feedrate stays 1200 on every row, so one ActFeedrate comes out.
        Assert.Equal(1200, Assert.Single(acts.OfType<ActFeedrate>()).CommandedClFeedrate_mmdmin, 6);
        // Probe_Load maps to no known field, so it comes out as data.
        Assert.Contains(acts.OfType<ActData>(), a => a.Data.ContainsKey("Probe_Load"));
        Assert.Equal(1, Assert.Single(acts.OfType<ActToolingTeleport>()).ToolId);
        Assert.Contains(acts.OfType<ActSpindleSpeed>(), a => Math.Abs(a.SpindleSpeed_rpm - 3000) < 1e-9);
        // The negative duration of the last row is the harmless mistake: warned, the move kept with no time.
        Assert.Equal(TimeSpan.Zero, moves[1].ActDuration);
        // The warning that goes with the negative duration.
        Assert.Contains(host.NcDiagnosticProgress.Diagnostics, d => d.GetId() == StringTable.CachedString2840());
    }

    [Fact]
    public void ClsfRecordsBecomeClActsMovedByMsys()
    {
        using var host = new PlayNcHost(Path.GetTempPath());
        var acts = Run(host, host.ClRunner, "path.cl",
            "abx/0,0,10,1,0,0,0,1,0",
            "aCh/600",
            "Record/8000",
            "aCA/0,0,5",
            "aCA/30,0,5,0,0,1",
            "FOO/1");
        // Only one ActClLinear comes out, and it ends at the second aCA point.
        var move = Assert.Single(acts.OfType<ActClLinear>());
        // The abx record moves the CL frame by (0,0,10), so the point (30,0,5) ends at (30,0,15).
        Assert.Equal(new vec3d_t(30, 0, 15), move.ClLinear.End.Point);
        // 30 mm at 600 mm/min is 0.05 min, which is 3 s.
        Assert.Equal(TimeSpan.FromSeconds(3), move.ActDuration);
        Assert.Contains(acts.OfType<ActFeedrate>(), a => Math.Abs(a.CommandedClFeedrate_mmdmin - 600) < 1e-9);
        Assert.Contains(acts.OfType<ActSpindleSpeed>(), a => Math.Abs(a.SpindleSpeed_rpm - 8000) < 1e-9);
        // The unknown FOO record is reported as an undefined key.
        Assert.Contains(host.NcDiagnosticProgress.Diagnostics, d => d.GetId() == nameof(ISituNcSyntax.UndefinedKey));
    }
}
