/*
 * Times a rotary rapid in a tilted working plane on the PlayNc host's own machine. The runner is
 * configured by the machine's chain, given an XYZABC solver for its kinematics and a rotary rapid
 * rate. The duration of the last five-axis contour is then checked.
 */
using App.Localization;
using DrameLio.Acts;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    /// <summary>In the tilted plane a rapid that turns C by 90 degrees at a C rapid rate of 600 deg/min takes 9 s.</summary>
    [Fact]
    public void FanucTiltedPlaneRapidIsTimedByTheRotaryAxisRapidRate()
    {
        using var host = new PlayNc.PlayNcHost(Path.GetTempPath(), collisionDetection: false);
        var runner = (SoftNcRunner)host.ActiveNcRunner;
        runner.ConfigureByMachiningChain(host.MachiningEquipment.GetMachiningChain());
        var solver = new DrameLio.Xyzabc.XyzabcSolver((Hi.NcMech.Xyzabc.IXyzabcMachineTool)host.MachiningEquipment.MachiningChain);
        // The solver is built over the same machining chain, so the kinematics dependency solves
        // positions against the host's machine.
        runner.PipelineNcDependencyList.OfType<Hi.NcParsers.Dependencys.SystemWired.NcKinematicsDependency>().Single().KinematicsProvider = () => solver;
        // The rate is set on the first IRapidFeedrateConfig found in the effective dependency
        // list, keyed by the same axis word the last NC line turns.
        runner.GetEffectiveNcDependencyList().OfType<IRapidFeedrateConfig>().First().SetRotaryAxisRapidRate_degdmin(StringTable.CachedText157(), 600);
        string[] lines = [$"{G("00")} {G("90")} {Z("50.")}", $"{G("68.2")} {X("0")} {Y("0")} {Z("0")} {I("0")} {J("90.")}", G("53.1"),
            $"{G("00")} {X("10.")} {Y("0")} {Z("5.")}", $"{G("00")} {StringTable.CachedText157()}0."];
        // Null acts are kept here, unlike in Run; OfType skips them when the contours are picked.
        var acts = runner.RunNcLines("brand.nc", lines, host.MachiningSession, host.StepDiagnosticProgress, host.NcDiagnosticProgress, CancellationToken.None).Select(e => e.Act).ToList();
        // Last() picks the final block's contour, the 90 degree turn timed in the summary above.
        Assert.Equal(TimeSpan.FromSeconds(9), acts.OfType<ActClLinearMcXyzabcContour>().Last().ActDuration);
    }
}
