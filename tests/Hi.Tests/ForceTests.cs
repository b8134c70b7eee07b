/*
 * Drives the milling force model directly with one fixed rake-face cutting parameter, a synthetic
 * slot engagement and hand-built motion steps, and checks that force rises with feed and depth,
 * that cutting heats the tool and coolant keeps it cooler, and that a played session records
 * removal rate, force and heat on cutting steps. Slot and Step feed Force, which passes both to
 * GetMillingFoce and then extends the resulting brief with the same tool, step and luggage.
 */
using DrameLio;
using DrameLio.Acts;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.Milling.MillingTools;
using Hi.MillingForces;
using Hi.MillingForces.RakeFaceCuttingParas;
using Hi.NcMech.Holders;
using Hi.NcMech.Workpieces;
using Hi.Physics;
using PlayNc;
using Xunit;

namespace Hi.Tests;

public partial class ForceTests
{
    /// <summary>
    /// Slices per spindle turn; the engagement and the force call receive the same count, so 72
    /// gives 5 degree slices.
    /// </summary>
    const int DivisionNum = 72;
    static readonly RakeFaceCuttingPara2d Para = new()
    {
        ShearCuttingCoefficient = 2000, ShearNormalCoefficient = -800, PloughingCuttingCoefficient = 20, PloughingNormalCoefficient = -20,
    };
    static MillingTool Tool() => new() { Holder = new CylindroidHolder(new Cylindroid([new(0, 20), new(50, 20)])), Cutter = new MillingCutter() };

    /// <summary>A slot along +X: every layer up to the depth cuts on the half of the turn that faces the feed.</summary>
    static LayerMillingEngagement Slot(double depth_mm)
    {
        var e = new LayerMillingEngagement(DivisionNum);
        // Layers are 0.5 thick, centred at 0.25, 0.75 and so on below the depth: a depth of 2
        // gives four layers, a depth of 4 gives eight.
        for (double z = 0.25; z < depth_mm; z += 0.5)
        {
            int layer = e.Add(z, 0.5, 5);
            for (int d = 0; d < DivisionNum; d++)
                e.BitwiseMillingEngagement[layer, d] = Math.Cos(e.GetAngle_rad(d)) > 0;
        }
        return e;
    }

    static MachineMotionStep Step(double feedPerTooth_mm, double duration_s = 0.1)
    {
        // Feed rate is feed per tooth times 2 times revolutions per second: for 0.1 mm, 0.1 × 2 ×
        // 1000 / 2π ≈ 31.8 mm/s.
        double speed_radds = 1000, feed_mmds = feedPerTooth_mm * 2 * speed_radds / (2 * Math.PI);
        // The end pose is the start moved along +X by the distance fed during the step, and the
        // tool-running transform is its inverse.
        var cur = new mat4d_t(new vec3d_t(feed_mmds * duration_s, 0, 0));
        return new MachineMotionStep
        {
            SpindleSpeed_radds = speed_radds, SpindleDirection = SpindleDirection.Clockwise,
            Feedrate_mmds = feed_mmds, ActualTipFeedrate_mmds = feed_mmds,
            EndTimecode = TimeSpan.FromSeconds(duration_s),
            SeqOnWorkpieceGeomCoordinate = new(mat4d_t.Idt, cur), CdnTransformWorkpieceGeomToToolRunning = cur.GetInverse(),
        };
    }

    static MillingForceBrief Force(MillingTool tool, MachineMotionStep step, double depth_mm)
    {
        MillingForceUtil.GetMillingFoce(Para, tool, step, Slot(depth_mm), out var brief, out var luggage, double.PositiveInfinity, false, DivisionNum);
        // Uses the luggage the force call above put out, so it runs only after that call.
        brief.BuildNonSeqExtension(tool, step, luggage);
        return brief;
    }

    [Fact]
    public void ForceGrowsWithFeedPerToothAndAxialDepth()
    {
        var tool = Tool();
        double f1 = Force(tool, Step(0.05), 2).AvgAbsForce_N, f2 = Force(tool, Step(0.1), 2).AvgAbsForce_N, f3 = Force(tool, Step(0.05), 4).AvgAbsForce_N;
        Assert.True(f1 > 0);
        // Doubling the feed per tooth must raise the mean absolute force by more than 30 percent,
        // and doubling the depth, eight layers instead of four, by more than 50 percent.
        Assert.True(f2 > f1 * 1.3, $"{f1} {f2}");
        Assert.True(f3 > f1 * 1.5, $"{f1} {f3}");
        Assert.True(Force(tool, Step(0.05), 2).GetAxialPowerTakenByWorkpiece_W() > 0);
    }

    static double ToolTemperatureAfterCutting(CoolantMode mode)
    {
        var tool = Tool();
        var workpiece = new Workpiece { CuttingPara = Para };
        // Both temperatures start at 293.15 K, the same value given as the ambient temperature of
        // each step.
        var state = new SeqPhysicsState(293.15, 293.15);
        MachineMotionStep pre = null;
        for (int i = 0; i < 20; i++)
        {
            var step = Step(0.1);
            var brief = Force(tool, step, 4);
            // Each call gets the previous step (null for the first), so heat builds up in the one
            // state over the 20 steps.
            Assert.Equal(ThermalStepOutcome.Served, state.BuildCuttingTemperatureAndWear(null, pre, step, 293.15, null, tool, workpiece, i, null, null, brief, new CoolantHeatCondition(), mode, false, false));
            pre = step;
        }
        return state.CutterSurfaceTemperature_K;
    }

    [Fact]
    public void CuttingHeatsTheToolAndCoolantCoolsIt()
    {
        double dry = ToolTemperatureAfterCutting(CoolantMode.Off), wet = ToolTemperatureAfterCutting(CoolantMode.On);
        Assert.True(dry > 293.15 + 1, $"{dry}");
        Assert.True(wet < dry, $"{wet} {dry}");
    }

    [Fact]
    public void SessionStepsCuttingTheBlockCarryMrrForceAndToolHeat()
    {
        // Behind the licence checks: the stand-in caps the stock to one cell and refuses every step, so the
        // stock is built at 0.5 mm and the acts go to ProcLicensedAct.
        using var host = new PlayNcHost(Path.GetTempPath(), collisionDetection: false);
        host.MachiningEquipment.Workpiece.CuttingPara = Para;
        host.WorkpieceService.BuildMeshedGeom(0.5);
        IAct[] setup = [new ActToolingTeleport(1), new ActSpindleSpeed { SpindleSpeed_radds = 1000 }, new ActSpindleDirection(SpindleDirection.Clockwise), new ActFeedrate(10)];
        // Machine Z 28 puts the tip 2 mm under the block's top; X from -60 (the tool in the air) to -40 (10 mm into the block) at 10 mm/s.
        var moves = Enumerable.Range(0, 101).Select(i => new ActMcXyzabcStep(new dvec3d_t(-60 + 0.2 * i, 0, 28, 0, 0, 0), TimeSpan.FromSeconds(0.02)));
        foreach (var act in setup.Concat(moves))
            host.MachiningActRunner.ProcLicensedAct(act, host.MachiningSession, host, null, CancellationToken.None, host.StepDiagnosticProgress).ToList();
        // Waits for the runner to finish before the strip is read.
        host.MachiningActRunner.WaitAll();
        var steps = host.ClStrip.StripPosesThreadSafeSelect(p => p.MachiningStep);
        MachiningStep air = steps[10], cut = steps[^1];
        Assert.False(air.IsTouched);
        Assert.False(air.TryGetMillingForceBrief(out _));
        Assert.True(air.TryGetSeqPhysicsState(out var airState));
        // Slot width 10 times depth 2 times feed 10 mm/s (0.2 mm per 0.02 s move) gives 200 mm³/s,
        // within 1.
        Assert.Equal(10 * 2 * 10, cut.Mrr_mm3ds, 1.0);
        Assert.True(cut.TryGetMillingForceBrief(out var brief) && brief.AvgAbsForce_N > 0);
        Assert.True(cut.TryGetSeqPhysicsState(out var state) && state.CutterSurfaceTemperature_K > airState.CutterSurfaceTemperature_K + 5, $"{state?.CutterSurfaceTemperature_K}");
    }
}
