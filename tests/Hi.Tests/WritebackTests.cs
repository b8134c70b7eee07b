/*
 * Tests writeback and optimisation of a played Fanuc program. PlayFanuc writes the program into a
 * fresh temporary directory and opens a host there. Unless asked not to, it expands each NC line
 * into acts and steps, drains them through the runner and waits for the runner to finish. The
 * tests then convert the played CL back to NC per brand and check a brand-less target's warning.
 * They check that optimisation is refused with an error either way, and drive the optimiser
 * directly to check that feeds are clamped per sentence.
 */
using App.Localization;
using System.Globalization;
using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.MillingForces.RakeFaceCuttingParas;
using Hi.NcOpt;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using PlayNc;
using Xunit;

namespace Hi.Tests;

/// <summary>
/// Writeback and optimisation of a played Fanuc program; the NC words the code hides are spelt as their placeholders.
/// </summary>
public partial class WritebackTests
{
    /// <summary>
    /// Each helper builds a word from the table's placeholder followed by the given number.
    /// </summary>
    static string G(string n) => StringTable.CachedText314() + n;
    static string M(string n) => StringTable.CachedText315() + n;
    static readonly string X = StringTable.CachedText152(), Y = StringTable.CachedText153(), Z = StringTable.CachedText154(),
        F = StringTable.CachedText321(), S = StringTable.CachedText151(), T = StringTable.CachedText322();

    static PlayNcHost PlayFanuc(bool play = true, string[]? program = null)
    {
        // Each call gets its own directory, so hosts never share files.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllLines(Path.Combine(dir, "part.nc"),
            program ?? [$"{T}2 {M("06")}", $"{S}1000 {M("03")}", $"{G("00")} {X}0. {Y}0. {Z}5.", $"{G("01")} {Z}-1. {F}300.", $"{X}20. {Y}10. {F}500.", M("05"), M("30")]);
        var host = new PlayNcHost(dir, collisionDetection: false);
        // An unplayed host is used only to check the licence refusal before play.
        if (!play)
            return host;
        if (program != null)
        {
            // the licence caps the stock to one cell: built finer, so that the cutting steps carry forces
            host.MachiningEquipment.Workpiece.CuttingPara = new RakeFaceCuttingPara2d { ShearCuttingCoefficient = 2000, ShearNormalCoefficient = -800, PloughingCuttingCoefficient = 20, PloughingNormalCoefficient = -20 };
            host.WorkpieceService!.BuildMeshedGeom(0.5);
        }
        // the session's play loop behind the licence check (the stand-in refuses every step)
        var runner = host.MachiningActRunner;
        // Three levels: NC lines to acts, acts to steps, steps through the licensed processing.
        // The inner loop only drains the enumeration so that each step is processed, and an entry
        // with no act yields nothing.
        foreach (var entry in host.ActiveNcRunner.RunNcLines("part.nc", File.ReadAllLines(Path.Combine(dir, "part.nc")), host.MachiningSession, host.StepDiagnosticProgress, host.NcDiagnosticProgress, CancellationToken.None))
            foreach (var act in entry.Act == null ? [] : runner.ExpandToActMcStep(entry.Act, host.StepDiagnosticProgress))
                foreach (var _ in runner.ProcLicensedAct(act, host.MachiningSession, host, entry.SentenceSource, CancellationToken.None, host.StepDiagnosticProgress)) { }
        // Waits for the runner's work to finish before any result is read.
        runner.WaitAll();
        return host;
    }

    [Fact]
    public void PlayedFanucProgramIsWrittenBackAsSiemensAndAsFanuc()
    {
        using var host = PlayFanuc();
        var session = host.MachiningSession;
        // Finds the X20. move in the last syntax layer; its sentence index is later mapped to the
        // written lines.
        var move = session.NcRunnerSessionState.SyntaxPieceLayers[^1].First(p => p.Sentence.BlockText.StartsWith(X + "20."));
        foreach (var brand in new[] { CncBrandDependency.Siemens, CncBrandDependency.Fanuc })
        {
            // The brand dependency selects the output dialect; exactly one file is expected for
            // the single program.
            var file = Assert.Single(session.ConvertClToNcFiles(host.BaseDirectory, "out/[NcName]." + brand, null, [new CncBrandDependency(brand)]));
            var text = File.ReadAllText(Path.Combine(host.BaseDirectory, file));
            // The session must hold exactly one conversion after each call, including the second
            // brand's.
            var conversion = Assert.Single(session.NcConversions);
            // Maps the source sentence to its destination pieces; exactly one of them must carry
            // an X word.
            var moveLine = Assert.Single(conversion.Map.GetDstPieces(move.SentenceIndex), d => d.Sentence.BlockText.Contains(X)).Sentence.BlockText;
            Assert.Contains(Y, moveLine);
            if (brand == CncBrandDependency.Fanuc)
            {
                Assert.Contains(X + "20.", moveLine);
                Assert.Contains(F + "500.", moveLine);
                Assert.Contains("T2 M06", text);
                Assert.Contains(S + "1000. M03", text);
            }
            else
                Assert.Contains(T + "2", text);
        }
    }

    [Fact]
    public void TargetWithoutBrandIsWrittenAsFanucWithTheConfigurationWarning()
    {
        using var host = PlayFanuc();
        var session = host.MachiningSession;
        // With no dependencies the target is written as Fanuc; the warning goes to ShellProgress
        // under Configuration.
        Assert.Single(session.ConvertClToNcFiles(host.BaseDirectory, "out/[NcName].nc", session.ShellProgress, null));
        Assert.Contains(session.ShellProgress.Messages.GetIndexBasedEnumerable(), m => m.GetSeverity() == Severity.Warning && m.GetCategory() == Category.Configuration);
    }

    [Fact]
    public void OptimisationIsRefusedByTheLicenceBeforeAndAfterPlay()
    {
        // Runs the refusal once on an unplayed host and once on a played one.
        foreach (bool play in new[] { false, true })
        {
            using var host = PlayFanuc(play);
            var session = host.MachiningSession;
            // Both step-brief callbacks return empty lists, since the call must throw before using
            // them.
            Assert.Throws<UnauthorizedAccessException>(() => session.OptimizeNcFiles(host.BaseDirectory, "opt/[NcName].nc", null, session.ShellProgress, CancellationToken.None, (b, e) => [], (b, e) => []));
            Assert.Contains(session.ShellProgress.Messages.GetIndexBasedEnumerable(), m => m.GetSeverity() == Severity.Error);
            // The refusal must leave no output directory behind.
            Assert.False(Directory.Exists(Path.Combine(host.BaseDirectory, "opt")));
        }
    }

    [Fact]
    public void PlayedCutIsOptimisedPerSentenceWithinTheLimitsAsAPatchedCopy()
    {
        // the plunge stays in the air, the move runs 10 mm into the block 2 mm deep
        string[] program = [$"{T}1 {M("06")}", $"{S}1000 {M("03")}", $"{G("00")} {X}-60. {Y}0. {Z}5.", $"{G("01")} {Z}-2. {F}300.", $"{X}-40. {F}600.", M("30")];
        using var host = PlayFanuc(program: program);
        var session = host.MachiningSession;
        // Aim for 50 N, with the feed kept between 100 and 2000 mm/min.
        session.NcOptOption = new NcOptOption { PreferedForce_N = 50, MinFeedrate_mmdmin = 100, MaxFeedrate_mmdmin = 2000 };
        var steps = host.ClStrip.StripPosesThreadSafeSelect(p => p.MachiningStep);
        // Keeps only the pieces whose sentence has a file path.
        var pieces = session.NcRunnerSessionState.SyntaxPieceLayers[^1].Where(p => !string.IsNullOrEmpty(p.Sentence?.FilePath)).ToList();
        // what OptimizeNcFiles runs behind its licence check
        var conversion = Assert.Single(new SoftNcOptProc().OptimizeToFiles(null, session, pieces, steps, host.MachiningToolHouse, host.BaseDirectory,
            "opt/" + StringTable.CachedString899() + ".nc", session.ShellProgress, host.NcManipulationDiagnosticProgress, CancellationToken.None, (b, e) => [],
            (b, e) => steps.GetRange(b, e - b).Select(s => new StepBrief(s.StepIndex, s.TryGetMillingForceBrief(out var f) ? f : null, null!)).ToList(), null));
        var lines = File.ReadAllLines(Path.Combine(host.BaseDirectory, conversion.DstFilePath));
        // The optimised copy must match the program line for line.
        Assert.Equal(program.Length, lines.Length);
        // Parses the text after the last feed word; for example, a line ending in that word
        // followed by 2000. gives 2000.
        double Feed(string line) => double.Parse(line[(line.LastIndexOf(F) + F.Length)..], CultureInfo.InvariantCulture);
        // The plunge in the air is raised to the maximum feed of 2000, and the cut into the block
        // is lowered to the minimum of 100.
        Assert.Equal(2000, Feed(lines[3]));
        Assert.Equal(100, Feed(lines[4]));
        foreach (int i in new[] { 3, 4 })
            Assert.StartsWith(program[i][..program[i].IndexOf(F)], lines[i]);
        Assert.Equal([.. program[..3], program[5]], [.. lines[..3], lines[5]]);
    }
}
