/*
 * Plays CL records on the CL device and checks what reaches the CL strip: which tool the steps
 * carry, where the CL points lie, and how long each step takes. PlayCl expands every act into
 * steps, runs each one through the licensed processing and waits for all of them to finish before
 * reading the poses.
 */
using App.Localization;
using DrameLio;
using DrameLio.Acts;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using PlayNc;
using Xunit;

namespace Hi.Tests;

/// <summary>CL files played on the CL device behind the licence check: tool records and step timing.</summary>
public partial class CsvClsfTests
{
    /// <summary>
    /// CL moves are cut into steps at the machining motion resolution, and other acts are expanded
    /// into machine steps.
    /// </summary>
    static List<ClStripPos> PlayCl(PlayNcHost host, params string[] lines)
    {
        var runner = host.MachiningActRunner;
        foreach (var act in Run(host, host.ClRunner, "path.cl", lines).OfType<IAct>())
            foreach (var step in act is IActClMove move ? move.GetClSteps(runner.MachiningMotionResolution) : runner.ExpandToActMcStep(act, host.StepDiagnosticProgress))
                runner.ProcLicensedAct(step, host.MachiningSession, host, null, CancellationToken.None, host.StepDiagnosticProgress).ToList();
        // Waits until all the steps are processed; only after that does the strip hold all the
        // poses.
        runner.WaitAll();
        return host.ClStrip.StripPosesThreadSafeSelect(p => p).ToList();
    }

    [Fact]
    public void ClToolRecordsMountTheToolSoStepsCarryItAndTheClPoints()
    {
        using var host = new PlayNcHost(Path.GetTempPath(), clDevice: true);
        // The last ToolLoad selects tool 3, which then replaces tool 5.
        var poses = PlayCl(host, "ToolLoad/5", "ToolData/MILL,10,0,50,0,0", "ToolLoad/TOOL,3", "aCh/750", "aCA/10,0,5", "abZ/10,5,5,0,0,1,5,0,0,0,0,0,1", "aCA/10,10,5");
        Assert.All(poses, p => Assert.Equal(3, p.MachiningStep.MachineMotionStep.ToolId));
        // The middle pose must lie at a distance of 5 from (10,5,5), to six decimals.
        Assert.Equal(5, (poses[poses.Count / 2].ProgramCl.Point - new vec3d_t(10, 5, 5)).Length, 6);
        Assert.Contains(host.NcDiagnosticProgress.Diagnostics, d => d.GetId() == StringTable.CachedString2894());
    }

    [Fact]
    public void StraightClMoveStepsAreTimedByTheFeedrate()
    {
        using var host = new PlayNcHost(Path.GetTempPath(), clDevice: true);
        var poses = PlayCl(host, "aCh/750", "aCA/0,0,5", "aCA/20,0,5");
        // Feedrate 750 mm/min over the 20 mm move from (0,0,5) to (20,0,5): 20/750 min, which is
        // 1.6 s in total.
        Assert.Equal(1.6, poses.Sum(p => p.MachiningStep.MachineMotionStep.StepDuration.TotalSeconds), 6);
    }
}
