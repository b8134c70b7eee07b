using DrameLio.Acts;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Keywords.Generic;
using Xunit;

namespace Hi.Tests;

/// <summary>Fanuc work coordinates (G55 from the IsoCoordinateTable), reference return and machine-coordinate moves.</summary>
public partial class NcSyntaxTests
{
    /// <summary>Runs G55 (offset 100, 200, 300), a rapid to X5 Y6 Z7, then <paramref name="lines"/>; gives the last machine target.</summary>
    static vec3d_t LastMcInG55(params string[] lines) => LastMcIn(IsoKeywords.G55, [G("55")], lines);

    /// <summary>As <see cref="LastMcInG55"/>, the offset set for <paramref name="coord"/> and <paramref name="head"/> run before the rapid.</summary>
    static vec3d_t LastMcIn(string coord, string[] head, string[] lines)
    {
        var runner = ControllerPresetWriter.CreateBrandPreset("Fanuc");
        var table = new IsoCoordinateTable();
        table.SetCoordinateOffset(coord, new vec3d_t(100, 200, 300));
        runner.PipelineNcDependencyList.Insert(0, table);
        var (acts, diagnostics) = Run(runner, [.. head, $"{G("00")} {G("90")} {X("5.")} {Y("6.")} {Z("7.")}", .. lines]);
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() >= Severity.Warning);
        return acts.OfType<ActMcXyzLinearContour>().Last().McSeq.cur;
    }

    [Fact]
    public void FanucWorkOffsetShiftsTheFollowingMoves()
        => Assert.Equal(new vec3d_t(105, 206, 307), LastMcInG55());

    [Fact]
    public void FanucStartsInTheDefaultWorkOffset()
        => Assert.Equal(new vec3d_t(105, 206, 307), LastMcIn(IsoKeywords.G54, [], []));

    [Fact]
    public void FanucIncrementalReferenceReturnGoesHomeInZ()
        => Assert.Equal(new vec3d_t(105, 206, 0), LastMcInG55($"{G("91")} {IsoKeywords.G28} {Z("0.")}"));

    [Fact]
    public void FanucMachineCoordinateMoveIgnoresTheWorkOffset()
        => Assert.Equal(new vec3d_t(7, 206, 307), LastMcInG55($"{G("53")} {X("7.")}"));

    [Fact]
    public void FanucLocalCoordinateShiftsUntilG52X0()
    {
        string[] shift = [$"{G("52")} {X("10.")}", $"{G("00")} {X("0")}"];
        Assert.Equal(new vec3d_t(110, 206, 307), LastMcInG55(shift));
        Assert.Equal(new vec3d_t(100, 206, 307), LastMcInG55([.. shift, $"{G("52")} {X("0")}", $"{G("00")} {X("0")}"]));
    }

    /// <summary>G68 turns X15 by 90 degrees about X5 Y6 to X5 Y16; after G69, X20 is no longer turned.</summary>
    [Fact]
    public void FanucCoordinateRotationTurnsMovesUntilG69()
        => Assert.Equal(new vec3d_t(120, 216, 307), LastMcInG55($"{G("68")} {X("5.")} {Y("6.")} {R("90.")}", $"{G("00")} {X("15.")}", G("69"), $"{G("00")} {X("20.")}"));

    /// <summary>G68.2 J90. tilts the plane about X; after G53.1 turns the tool to it, X10 Z5 of the plane lands at X10 Y-5 Z0 of the work.</summary>
    [Fact]
    public void FanucTiltedWorkPlaneTurnsTheMoveAfterG53p1()
    {
        using var host = new PlayNc.PlayNcHost(Path.GetTempPath(), collisionDetection: false);
        var runner = (SoftNcRunner)host.ActiveNcRunner;
        runner.ConfigureByMachiningChain(host.MachiningEquipment.GetMachiningChain());
        var solver = new DrameLio.Xyzabc.XyzabcSolver((Hi.NcMech.Xyzabc.IXyzabcMachineTool)host.MachiningEquipment.MachiningChain);
        runner.PipelineNcDependencyList.OfType<Hi.NcParsers.Dependencys.SystemWired.NcKinematicsDependency>().Single().KinematicsProvider = () => solver;
        string[] lines = [$"{G("00")} {G("90")} {Z("50.")}", $"{G("68.2")} {X("0")} {Y("0")} {Z("0")} {I("0")} {J("90.")}", G("53.1"), $"{G("00")} {X("10.")} {Y("0")} {Z("5.")}"];
        var acts = runner.RunNcLines("brand.nc", lines, host.MachiningSession, host.StepDiagnosticProgress, host.NcDiagnosticProgress, CancellationToken.None).Select(e => e.Act).ToList();
        Assert.DoesNotContain(host.NcDiagnosticProgress.Diagnostics, d => d.GetSeverity() >= Severity.Warning);
        Assert.True((acts.OfType<ActClLinearMcXyzabcContour>().Single().ControllerClPointSeq.cur - new vec3d_t(10, -5, 0)).Length < 1e-9);
    }
}
