/*
 * Checks what a hard cut leaves for step readers: the physics channel values, the tool stress
 * high-water mark and overload runs, a recompute that reproduces the played values, and the step
 * catalogue's access functions reading the same channels.
 */
using Hi.MachiningSteps;
using Hi.MillingForces.RakeFaceCuttingParas;
using PlayNc;
using Xunit;

namespace Hi.Tests;

/// <summary>What a played step hands on to its readers (behind the licence check, as in <see cref="SessionTests"/>).</summary>
public partial class StepResultTests
{
    /// <summary><see cref="SelectionTests.PlayCut"/> with cutting parameters that load the tool past its stress limit in the 2 mm deep slot.</summary>
    static List<MachiningStep> PlayHardCut(PlayNcHost host)
    {
        // Set before PlayCut so the cutting steps are computed with these coefficients.
        host.MachiningEquipment.Workpiece.CuttingPara = new RakeFaceCuttingPara2d
        {
            ShearCuttingCoefficient = 10000, ShearNormalCoefficient = -4000, PloughingCuttingCoefficient = 20, PloughingNormalCoefficient = -20,
        };
        return SelectionTests.PlayCut(host);
    }

    [Fact]
    public void APlayWritesThePhysicsChannelsAndFoldsTheSteps()
    {
        using var host = MappingTests.NewHost();
        var steps = PlayHardCut(host);
        var runner = host.MachiningActRunner;
        var reader = runner.StepPhysicsChannelReader;
        // The values read for step 2 are kept to compare after the recompute.
        var played = (reader.StressRatio(steps[2]), reader.MaxForce_N(steps[2], 1));
        Assert.Equal(played.Item1, runner.ToolStressHighWater.Marks.Single().StressRatio);
        // The first closed overload run covers steps 2 to 3 and peaks at step 2's ratio, which is
        // also the single high-water mark.
        var run = runner.OverloadRunFold.StressRuns.GetClosed(0);
        Assert.Equal((2, 3, played.Item1), (run.First, run.Last, run.PeakRatio));

        // The tool fingerprint is recorded before the recompute job; the job then computes force
        // for three steps and leaves step 2's values as played.
        host.MachiningSession.PhysicsInputFingerprints.RecordTool(1, host.MachiningToolHouse[1]);
        Assert.Equal(3, host.MachiningSession.CreateStepPhysicsRecomputeJob(MappingTests.Options(steps)).RunLicensed().ForceStepCount);
        Assert.Equal(played, (reader.StressRatio(steps[2]), reader.MaxForce_N(steps[2], 1)));
    }

    [Fact]
    public void CatalogueReadsThePhysicsChannelsOfAPlayedStep()
    {
        using var host = MappingTests.NewHost();
        var steps = PlayHardCut(host);
        var reader = host.MachiningActRunner.StepPhysicsChannelReader;
        var access = StepPresentCatalog.BuildNativeAccessDictionary();
        Assert.Equal(reader.StressRatio(steps[2]), access[nameof(MachiningStep.UsedStressRatio)].QuantityFunc(steps[2]));
        Assert.Equal(reader.StressRatio(steps[2]), access[nameof(MachiningStep.UsedStressRatio)].ResidentQuantityFunc(steps[2]));
        // The catalogue gives step 2's channel value through both quantity functions, and 100
        // percent breakage probability for that overloaded step.
        Assert.Equal(100, access[nameof(MachiningStep.BreakageProbability_percent)].QuantityFunc(steps[2]));
    }
}
