/*
 * Plays short programs on a host with each act tied to a source line, then maps recorded force
 * series onto the resulting machining steps, either spread by cycle windows over a step range or
 * placed by the actual times of a controller log. It also recomputes step physics after the tool's
 * flute count changes, and reads played steps through the physics channel reader and the present
 * catalog. PlayLines is the common driver, PlayThreeSteps builds on it, PlayCutAndChangeFlutes
 * builds on SelectionTests.PlayCut, and Options supplies the readers every recompute job here
 * receives.
 */
using App.Localization;
using DrameLio;
using DrameLio.Acts;
using Hi.Common;
using Hi.Common.FileLines;
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.Mapping;
using Hi.Mappings;
using Hi.Milling.Cutters;
using Hi.Milling.FluteContours;
using Hi.MillingForces.RakeFaceCuttingParas;
using Hi.NcParsers;
using PlayNc;
using Xunit;
using static Hi.Mapping.StepTimeShotUtil;

namespace Hi.Tests;

/// <summary>Time series mapped onto played steps (behind the licence check, as in <see cref="SessionTests"/>).</summary>
public class MappingTests
{
    /// <summary>
    /// Each host gets its own fresh temporary directory, so files one test writes are not seen by
    /// another.
    /// </summary>
    internal static PlayNcHost NewHost() => new(Directory.CreateTempSubdirectory().FullName, collisionDetection: false);

    /// <summary>
    /// Writes the program lines to <paramref name="file"/> and plays one act a line (null: no act) with the line as its
    /// source, after tool 1 and a 50 rev/s spindle; the acts are given in their own list so that tool changes can lie between.
    /// </summary>
    internal static List<MachiningStep> PlayLines(PlayNcHost host, string file, params (string Line, IAct[] Acts)[] lines)
    {
        var path = Path.Combine(host.BaseDirectory, file);
        // Line i of the file is given the same index i in IndexedFileLine and IndexedSentence
        // below, which ties each played step to its source line.
        File.WriteAllLines(path, lines.Select(l => l.Line));
        var runner = host.MachiningActRunner;
        void Run(IAct act, ISentenceCarrier carrier)
        {
            // Each act is first expanded into machine-step acts, each of which is processed; the
            // empty loop body just enumerates the returned sequence.
            foreach (var step in runner.ExpandToActMcStep(act, host.StepDiagnosticProgress))
                foreach (var _ in runner.ProcLicensedAct(step, host.MachiningSession, host, carrier, CancellationToken.None, host.StepDiagnosticProgress)) { }
        }
        // These set-up acts run with a null carrier, so their steps have no source line.
        foreach (var act in new IAct[] { new ActToolingTeleport(1), new ActSpindleSpeed { SpindleSpeed_radds = 100 * Math.PI }, new ActSpindleDirection(SpindleDirection.Clockwise), new ActFeedrate(10) })
            Run(act, null);
        for (int i = 0; i < lines.Length; i++)
            foreach (var act in lines[i].Acts ?? [])
                Run(act, new IndexedSentence(new Sentence(new IndexedFileLine(0, path, i, lines[i].Line)), i));
        runner.WaitAll();
        return host.ClStrip.StripPosesThreadSafeSelect(p => p.MachiningStep).ToList();
    }

    /// <summary>
    /// Each move lasts 1 s, so three moves make a 3 s program, matching ForceRows(0, 3).
    /// </summary>
    internal static IAct[] Move(double x, double z) => [new ActMcXyzabcStep(new dvec3d_t(x, 0, z, 0, 0, 0), TimeSpan.FromSeconds(1))];

    /// <summary>Three 1 s steps above the block, on lines 1 to 3.</summary>
    static List<MachiningStep> PlayThreeSteps(PlayNcHost host)
        => PlayLines(host, "map.nc", ("G01 X10.", Move(10, 50)), ("G01 X20.", Move(20, 50)), ("G01 X30.", Move(30, 50)));

    /// <summary>A force sample every millisecond with Fx equal to the time in seconds.</summary>
    static IEnumerable<string> ForceRows(double from_s, double to_s)
        => Enumerable.Range(0, (int)Math.Round((to_s - from_s) * 1000) + 1).Select(i => FormattableString.Invariant($"{from_s + i * 0.001:R},{from_s + i * 0.001:R},0,1"));

    static void WriteCsv(PlayNcHost host, string file, IEnumerable<string> rows)
        => File.WriteAllLines(Path.Combine(host.BaseDirectory, file), rows.Prepend("Time,Fx,Fy,Fz"));

    static void AssertShots(List<ITimeShot> shots, double begin_s, double end_s)
    {
        Assert.Equal(begin_s, shots[0].Timecode.TotalSeconds, 3);
        Assert.Equal(end_s, shots[^1].Timecode.TotalSeconds, 3);
        // Since Fx equals the time in every row, each shot's force x equals its timecode only if
        // the shot came from the row of that time.
        Assert.All(shots, s => Assert.Equal(s.Timecode.TotalSeconds, ((IForceShot)s).Force_N.x, 6));
    }

    [Theory]
    [InlineData(CycleSamplingMode.SpindleCycle)]
    [InlineData(CycleSamplingMode.FluteCycle)]
    public void ForceSeriesIsSpreadOverTheStepsByCycle(CycleSamplingMode mode)
    {
        using var host = NewHost();
        var steps = PlayThreeSteps(host);
        WriteCsv(host, "force.csv", ForceRows(0, 3));
        var mapping = host.TimeMapping;
        Assert.True(mapping.AddTimeDataByFile("cut", "force.csv", 0.0, 3.0));
        mapping.Map(new Range<int>(0, 2), mapping.KeyToRelFileTimeSectionDictionary["cut"], mode, host.ClStrip, null);

        double Window(MachiningStep s) => mode == CycleSamplingMode.SpindleCycle ? s.SpindleCyclePeriodAtForceSpeed_s : s.ToothArcDurationAtForceSpeed_s;
        // step 1 begins halfway through the 2 s before the last step, scaled to the file less the last window
        var begin_s = (3 - Window(steps[2])) * 0.5;
        AssertShots(mapping.GetShots(1), begin_s, begin_s + Window(steps[1]));
    }

    [Fact]
    public void BackwardTimecodeIsWarned()
    {
        using var host = NewHost();
        PlayThreeSteps(host);
        var rows = ForceRows(0, 3).ToList();
        // Row 1500 is the 1.5 s sample, so the inserted row lands after 1.499 s and sends the time
        // back to 1.2 before it resumes at 1.5.
        rows.Insert(1500, "1.2,1.2,0,1");
        WriteCsv(host, "back.csv", rows);
        var messages = new ShellProgress();
        var mapping = host.TimeMapping;
        mapping.AddTimeDataByFile("cut", "back.csv", 0.0, 3.0);
        mapping.Map(new Range<int>(0, 2), mapping.KeyToRelFileTimeSectionDictionary["cut"], CycleSamplingMode.SpindleCycle, host.ClStrip, messages);
        Assert.Contains(messages.Messages.GetIndexBasedEnumerable(), m => m.GetId() == WarningStepTimeShot.BackwardTimecode);
    }

    [Fact]
    public void ForceSeriesIsMappedByTheActualTimesOfAControllerLog()
    {
        using var host = NewHost();
        var steps = PlayThreeSteps(host);
        File.WriteAllLines(Path.Combine(host.BaseDirectory, "log.csv"), ["FileNo,LineNo,ActualTimecode", "1,1,00:00:10", "1,2,00:00:11", "1,3,00:00:12"]);
        WriteCsv(host, "force.csv", ForceRows(9, 13));
        var messages = new ShellProgress();
        CsvNcStep.MapSingleByCsvFile(host.ClStrip, host.BaseDirectory, "log.csv", messages);
        Assert.Equal(TimeSpan.FromSeconds(11), steps[1].ActualTimecode);

        host.TimeMapping.MapSeriesByActualTime("force.csv", CycleSamplingMode.SpindleCycle, host.ClStrip, messages);
        AssertShots(host.TimeMapping.GetShots(1), 11, 11 + steps[1].SpindleCyclePeriodAtForceSpeed_s);
    }

    /// <summary>
    /// <see cref="SelectionTests.PlayCut"/> with cutting parameters on the workpiece and the fingerprints a session's play records;
    /// then the tool is given <paramref name="fluteNum"/> flutes.
    /// </summary>
    static List<MachiningStep> PlayCutAndChangeFlutes(PlayNcHost host, int fluteNum)
    {
        var equipment = host.MachiningEquipment;
        equipment.Workpiece.CuttingPara = new RakeFaceCuttingPara2d
        {
            ShearCuttingCoefficient = 2000, ShearNormalCoefficient = -800, PloughingCuttingCoefficient = 20, PloughingNormalCoefficient = -20,
        };
        var steps = SelectionTests.PlayCut(host);
        // Fingerprints are recorded before the flute count changes, so the tool afterwards differs
        // from what was recorded.
        host.MachiningSession.PhysicsInputFingerprints.RecordWorkpieceAndEnvironment(equipment.Workpiece, equipment, host.MachiningActRunner.Config);
        host.MachiningSession.PhysicsInputFingerprints.RecordTool(1, host.MachiningToolHouse[1]);
        ((UniformFluting)((MillingCutter)host.MachiningToolHouse[1].Cutter).Fluting).TrackNum = fluteNum;
        return steps;
    }

    /// <summary>The recompute's readers over the luggage the played steps hold (the host stores none).</summary>
    internal static StepPhysicsRecomputeOptions Options(List<MachiningStep> steps, IProgress<Hi.Common.Messages.IMessage> progress = null) => new()
    {
        LuggageReader = (b, e) => [],
        BriefReader = (b, e) => [],
        StoredLuggageKindsReader = (b, e) => steps.Skip(b).Take(e - b).ToDictionary(s => s.StepIndex, s => s.b().StepLuggage.Kinds),
        StoredStepBriefIndicesReader = (b, e) => [],
        AmendmentWriter = a => { },
        Progress = progress,
    };

    [Fact]
    public void ToolGeometryChangeRecomputesTheTouchedStepsBehindTheLicenceCheck()
    {
        using var host = NewHost();
        var steps = PlayCutAndChangeFlutes(host, 3);
        var messages = new ShellProgress();
        // Called on the session directly, the recompute is refused and a message with the id
        // StringTable.Th() is reported.
        Assert.Equal(StepPhysicsRecomputeOutcome.Refused, host.MachiningSession.RecomputeStepPhysics(Options(steps, messages)).Outcome);
        Assert.Contains(messages.Messages.GetIndexBasedEnumerable(), m => m.GetId() == StringTable.Th());

        // A job created and run with RunLicensed completes and reports three force steps.
        var result = host.MachiningSession.CreateStepPhysicsRecomputeJob(Options(steps)).RunLicensed();
        Assert.Equal((StepPhysicsRecomputeOutcome.Done, 3), (result.Outcome, result.ForceStepCount));
        Assert.True(steps[2].TryGetMillingForceBrief(out var three));
        ((UniformFluting)((MillingCutter)host.MachiningToolHouse[1].Cutter).Fluting).TrackNum = 4;
        Assert.Equal(3, host.MachiningSession.CreateStepPhysicsRecomputeJob(Options(steps)).RunLicensed().ForceStepCount);
        Assert.True(steps[2].TryGetMillingForceBrief(out var four));
        Assert.True(four.AvgAbsForce_N > three.AvgAbsForce_N, $"{three.AvgAbsForce_N} {four.AvgAbsForce_N}");
    }

    [Fact]
    public void PhysicsChannelsAndPresentKeysReadAPlayedStep()
    {
        using var host = NewHost();
        var steps = PlayCutAndChangeFlutes(host, 3);
        host.MachiningSession.CreateStepPhysicsRecomputeJob(Options(steps)).RunLicensed();
        var reader = host.MachiningActRunner.StepPhysicsChannelReader;
        Assert.True(steps[2].TryGetMillingForceBrief(out var brief));
        // The reader returns float, so the brief's double is cast before comparing; index 1
        // selects the y component.
        Assert.Equal((float)brief.MaxForceOnToolRunningCoordinate_N.Value.y, reader.MaxForce_N(steps[2], 1));
        Assert.Equal((float)brief.StressRatio, reader.StressRatio(steps[2]));
        // Step 5 has no force brief, and the reader gives NaN for it.
        Assert.True(double.IsNaN(reader.MaxForce_N(steps[5], 1)));

        var access = StepPresentCatalog.BuildNativeAccessDictionary();
        // The access dictionary's keys must equal NativeKeys as a set.
        Assert.Equal(access.Keys.ToHashSet(), StepPresentCatalog.NativeKeys);
        Assert.Equal(2, access[nameof(MachiningStep.CuttingDepth_mm)].QuantityFunc(steps[2]).Value, 0.5);
        // IsTouched reads as 1 on the cutting step 2 and 0 on step 5.
        Assert.Equal(1, access[nameof(MachiningStep.IsTouched)].QuantityFunc(steps[2]));
        Assert.Equal(0, access[nameof(MachiningStep.IsTouched)].QuantityFunc(steps[5]));
    }
}
