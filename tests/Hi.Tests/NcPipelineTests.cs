/*
 * Exercises SoftNcRunner from start to finish. A small runner built in code runs a four-line
 * program with a GOTO on a PlayNcHost session. The same runner is then saved as XML through
 * NcRunnerSuit, loaded back and run again. Finally, a legacy NcEnv element is imported into a
 * runner whose dependencies are filled from it and from a machining chain. NewRunner and Run serve
 * the first two tests; each Run writes its program into a new temporary folder and returns the
 * session's last syntax-piece layer.
 */
using System.Xml.Linq;
using App.Localization;
using DrameLio;
using DrameLio.Acts;
using Hi.CncBrands;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Fanuc;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using PlayNc;
using Xunit;

namespace Hi.Tests;

/// <summary>
/// The NC pipeline through its public calls: a runner assembled from the library's syntaxes, its XML round trip
/// and the legacy NC environment import. NC words and XML names the code hides are spelt as their placeholders.
/// </summary>
public class NcPipelineTests
{
    /// <summary>
    /// Each accessor reads its string from StringTable on every call; the program lines, the syntax
    /// list and the JSON lookups are all built from these, so they stay in agreement.
    /// </summary>
    static string N => StringTable.CachedText341();
    static string X => StringTable.CachedText152();
    static string Y => StringTable.CachedText153();
    static string Z => StringTable.CachedText154();
    static string C => StringTable.CachedText157();

    /// <summary>
    /// Only the listed dependencies and four syntaxes run: a head index for N, Fanuc GOTO parsing,
    /// float values for X with the Fanuc variable tag, then GOTO resolution; the initialization
    /// list is empty.
    /// </summary>
    static SoftNcRunner NewRunner() => new()
    {
        PipelineNcDependencyList =
        [
            new SegmenterDependency(), new SyntaxPieceLayerDependency(), new FileIndexCounterDependency(), new SentenceIndexCounterDependency(),
            new CancellationTokenDependency(), new ProjectFolderDependency(), new FanucGotoIterationDependency(),
        ],
        Segmenter = new SingleLineSegmenter(),
        NcInitializationList = [],
        NcSyntaxList = [new HeadIndexSyntax(N), new FanucGotoParsingSyntax(), new FloatTagValueSyntax([], [X], FanucSyntaxUtil.VarTag), new FanucGotoSyntax()],
    };

    /// <summary>Writes the program into a fresh project folder and runs it on a fresh session; the folder provider is set as the session sets it.</summary>
    static (List<SourcedActEntry> Entries, List<SyntaxPiece> LastLayer) Run(SoftNcRunner runner)
    {
        // A new folder for each call keeps the two runs in the round-trip test from sharing files.
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The GOTO 3 in the second block should skip the N2 block, so only three blocks run.
        string[] lines = [$"{N}1 {X}1.", "GOTO 3", $"{N}2 {X}2.", $"{N}3 {X}3."];
        File.WriteAllLines(Path.Combine(dir, "goto.nc"), lines);
        // Single throws unless the runner holds exactly one ProjectFolderDependency; NewRunner
        // provides one.
        runner.PipelineNcDependencyList.OfType<ProjectFolderDependency>().Single().BaseDirectoryProvider = () => dir;
        using var host = new PlayNcHost(dir, collisionDetection: false);
        // ToList runs the whole program while the host is still alive.
        var entries = runner.RunNcLines("goto.nc", lines, host.MachiningSession, host.StepDiagnosticProgress, host.NcDiagnosticProgress, CancellationToken.None).ToList();
        // [^1] takes the last layer of syntax pieces that the session kept.
        return (entries, host.MachiningSession.NcRunnerSessionState.SyntaxPieceLayers[^1].ToList());
    }

    /// <summary>
    /// Gives null for pieces without the parsed section or without an X value, such as the GOTO
    /// line.
    /// </summary>
    static double? ParsedX(SyntaxPiece piece) => piece.JsonObject[StringTable.CachedText293()]?[X]?.GetValue<double>();

    [Fact]
    public void BlocksAreWrappedInLineActsAndGotoRereadsTheProgramFromItsLabel()
    {
        var (entries, lastLayer) = Run(NewRunner());

        var begins = entries.Select(e => e.Act).OfType<ActLineBegin>().ToList();
        // The N2 block never begins: after GOTO 3 the program is reread from the block labelled 3.
        Assert.Equal([$"{N}1 {X}1.", "GOTO 3", $"{N}3 {X}3."], begins.Select(b => b.SourceCommand.GetSentence().BlockText.Trim()));
        // Each line end points back at its own line begin, in the same order.
        Assert.Equal(begins, entries.Select(e => e.Act).OfType<ActLineEnd>().Select(e => e.ActLineBegin));
        Assert.All(entries, e => Assert.Contains(e.SentenceSource, lastLayer));
        // Only X1 and X3 are parsed; the GOTO piece yields null and OfType drops it.
        Assert.Equal([1d, 3d], lastLayer.Select(ParsedX).OfType<double>());
        // Exactly one piece carries a Goto object, and its resolution state must be true.
        Assert.True(lastLayer.Single(p => p.JsonObject[NcSyntaxNames.Goto] != null).JsonObject[NcSyntaxNames.Goto][NcSyntaxNames.ResolutionState].GetValue<bool>());
    }

    [Fact]
    public void RunnerSavedAsXmlLoadsBackThroughTheSuitWithTheSamePipeline()
    {
        var runner = NewRunner();
        // Registration comes before the suit is built from the parsed XElement.
        NcRunnerSuit.Reg();
        var xml = new NcRunnerSuit { SoftNcRunner = runner }.MakeXmlSource(null, null, false);

        // The XML passes through a string and back, so the loaded runner depends only on the saved
        // text.
        var loaded = new NcRunnerSuit(XElement.Parse(xml.ToString()), null, null, null).SoftNcRunner;

        Assert.Equal(runner.MakeXmlSource(null, null, false).ToString(), loaded.MakeXmlSource(null, null, false).ToString());
        // Both runners run the same program, each in its own folder, and their last layers must
        // give the same JSON text piece by piece.
        Assert.Equal(Run(runner).LastLayer.Select(p => p.JsonObject.ToJsonString()), Run(loaded).LastLayer.Select(p => p.JsonObject.ToJsonString()));
    }

    /// <summary>
    /// The element's text is the comma-separated vector.
    /// </summary>
    static XElement Vector(string name, string csv) => new(name, csv);

    [Fact]
    public void LegacyNcEnvironmentFillsTheBrandPresetAndTheMachineChainCompletesIt()
    {
        var g54 = IsoKeywords.G54Series[0];
        // Legacy input: Fanuc brand, home 1,2,3, rapid 12000, stroke limits -100,-200,-300 and
        // 100,200,300 under T0, an offset row for tool 3 with values 10 and 0.5, and coordinate
        // 4,5,6 for the first G54 series entry.
        var env = new XElement("NcEnv",
            new XElement(StringTable.ControllerBrandElement(), OSpecific.Fanuc),
            Vector(StringTable.HomeMcElement(), "1,2,3"),
            new XElement(StringTable.RapidFeedrateElement(), 12000),
            new XElement(StringTable.LinearStrokeElement(), new XElement("T0",
                Vector(StringTable.CachedText182(), "-100,-200,-300"), Vector(StringTable.CachedText183(), "100,200,300"))),
            new XElement(StringTable.ToolOffsetTableElement(), new XElement(StringTable.RowElement(), new XAttribute(StringTable.ToolIdAttribute(), 3),
                new XElement(StringTable.OffsetElement(), new XElement(StringTable.CachedString763(), 10), new XElement(StringTable.CachedString764(), 0.5)))),
            new XElement(IsoCoordinateTable.XName, new XElement(nameof(IsoCoordinateTable.CoordinateIds), new XAttribute(StringTable.aName(), g54), "4,5,6")));

        var runner = SoftNcRunner.FromLegacyNcEnvXml(env);
        // The suit wires the dependency proxies before the effective dependency list is read.
        new NcRunnerSuit { SoftNcRunner = runner }.WireNcDependencyProxies();
        var deps = runner.GetEffectiveNcDependencyList();
        var table = deps.OfType<FanucParameterTable>().Single();
        // Because an X limit is set first, the stroke population reports only Y and Z as filled
        // and leaves X at 50, while Z gets -300 from the negative stroke row.
        table.SetPositiveLimit(X, 50);
        Assert.Equal([Y, Z], SoftNcRunner.PopulateLegacyStrokeLimitsWhereUnset(env, deps));
        Assert.Equal((50d, -300d), (table.GetPositiveLimit(X).Value, table.GetNegativeLimit(Z).Value));
        SoftNcRunner.PopulateLegacyMachineConfig(env, deps);
        SoftNcRunner.PopulateLegacyPerCaseData(env, deps);
        using var host = new PlayNcHost(Path.GetTempPath(), collisionDetection: false);
        // The machining chain completes what the legacy XML lacks: here the C axis becomes rotary
        // with home 0, and a kinematics dependency is added.
        runner.ConfigureByMachiningChain(host.MachiningEquipment.GetMachiningChain());

        Assert.Equal(OSpecific.Fanuc, runner.PipelineNcDependencyList.OfType<CncBrandDependency>().Single().Brand);
        // Y home is 2 from "1,2,3", and the rapid rate 12000 reaches Z.
        Assert.Equal((2d, 12000d), (table.GetHomePosition(Y).Value, table.GetLinearAxisRapidRate_mmdmin(Z)));
        // The values 10 and 0.5 from the offset row for tool 3 add up to 10.5.
        Assert.Equal(10.5, deps.OfType<ToolOffsetTable>().Single().GetToolHeightOffset_mm(3));
        // The Y component 5 comes from "4,5,6".
        Assert.True(deps.OfType<IsoCoordinateTable>().Single().TryGetCoordinateOffset(g54, out var offset) && offset.Y == 5);
        Assert.True(table.IsRotaryAxis(C) && !table.IsRotaryAxis(X));
        Assert.Equal(0d, table.GetHomePosition(C));
        Assert.Single(runner.PipelineNcDependencyList.OfType<NcKinematicsDependency>());
    }

    [Fact]
    public void LegacyEnvironmentWithoutBrandAndMachineElementsFallsBackToTheDefaults()
    {
        // An element with no children at all.
        var env = new XElement("NcEnv");
        var runner = SoftNcRunner.FromLegacyNcEnvXml(env);
        new NcRunnerSuit { SoftNcRunner = runner }.WireNcDependencyProxies();
        var deps = runner.GetEffectiveNcDependencyList();

        SoftNcRunner.PopulateLegacyMachineConfig(env, deps);

        // With no brand element, the brand stays Fanuc.
        Assert.Equal(OSpecific.Fanuc, runner.PipelineNcDependencyList.OfType<CncBrandDependency>().Single().Brand);
        var table = deps.OfType<FanucParameterTable>().Single();
        // Home falls back to 0 and the rapid rate to the table's default.
        Assert.Equal((0d, ControllerParameterTableBase.DefaultLinearRapidRate_mmdmin), (table.GetHomePosition(X).Value, table.GetLinearAxisRapidRate_mmdmin(X)));
        // With no stroke element, no axis is reported as filled.
        Assert.Empty(SoftNcRunner.PopulateLegacyStrokeLimitsWhereUnset(env, deps));
    }
}
