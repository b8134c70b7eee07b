using App.Localization;
using Hi.Common.Messages;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using PlayNc;
using Xunit;

namespace Hi.Tests;

/// <summary>
/// Writeback and optimisation of a played Fanuc program; the NC words the code hides are spelt as their placeholders.
/// </summary>
public class WritebackTests
{
    static string G(string n) => StringTable.CachedText314() + n;
    static string M(string n) => StringTable.CachedText315() + n;
    static readonly string X = StringTable.CachedText152(), Y = StringTable.CachedText153(), Z = StringTable.CachedText154(),
        F = StringTable.CachedText321(), S = StringTable.CachedText151(), T = StringTable.CachedText322();

    static PlayNcHost PlayFanuc(bool play = true)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllLines(Path.Combine(dir, "part.nc"),
            [$"{T}2 {M("06")}", $"{S}1000 {M("03")}", $"{G("00")} {X}0. {Y}0. {Z}5.", $"{G("01")} {Z}-1. {F}300.", $"{X}20. {Y}10. {F}500.", M("05"), M("30")]);
        var host = new PlayNcHost(dir, collisionDetection: false);
        if (!play)
            return host;
        // the session's play loop behind the licence check (the stand-in refuses every step)
        var runner = host.MachiningActRunner;
        foreach (var entry in host.ActiveNcRunner.RunNcLines("part.nc", File.ReadAllLines(Path.Combine(dir, "part.nc")), host.MachiningSession, host.StepDiagnosticProgress, host.NcDiagnosticProgress, CancellationToken.None))
            foreach (var act in entry.Act == null ? [] : runner.ExpandToActMcStep(entry.Act, host.StepDiagnosticProgress))
                foreach (var _ in runner.ProcLicensedAct(act, host.MachiningSession, host, entry.SentenceSource, CancellationToken.None, host.StepDiagnosticProgress)) { }
        runner.WaitAll();
        return host;
    }

    [Fact]
    public void PlayedFanucProgramIsWrittenBackAsSiemensAndAsFanuc()
    {
        using var host = PlayFanuc();
        var session = host.MachiningSession;
        var move = session.NcRunnerSessionState.SyntaxPieceLayers[^1].First(p => p.Sentence.BlockText.StartsWith(X + "20."));
        foreach (var brand in new[] { CncBrandDependency.Siemens, CncBrandDependency.Fanuc })
        {
            var file = Assert.Single(session.ConvertClToNcFiles(host.BaseDirectory, "out/[NcName]." + brand, null, [new CncBrandDependency(brand)]));
            var text = File.ReadAllText(Path.Combine(host.BaseDirectory, file));
            var conversion = Assert.Single(session.NcConversions);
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
        Assert.Single(session.ConvertClToNcFiles(host.BaseDirectory, "out/[NcName].nc", session.ShellProgress, null));
        Assert.Contains(session.ShellProgress.Messages.GetIndexBasedEnumerable(), m => m.GetSeverity() == Severity.Warning && m.GetCategory() == Category.Configuration);
    }

    [Fact]
    public void OptimisationIsRefusedByTheLicenceBeforeAndAfterPlay()
    {
        foreach (bool play in new[] { false, true })
        {
            using var host = PlayFanuc(play);
            var session = host.MachiningSession;
            Assert.Throws<UnauthorizedAccessException>(() => session.OptimizeNcFiles(host.BaseDirectory, "opt/[NcName].nc", null, session.ShellProgress, CancellationToken.None, (b, e) => [], (b, e) => []));
            Assert.Contains(session.ShellProgress.Messages.GetIndexBasedEnumerable(), m => m.GetSeverity() == Severity.Error);
            Assert.False(Directory.Exists(Path.Combine(host.BaseDirectory, "opt")));
        }
    }
}
