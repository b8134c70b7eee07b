/*
 * Shared helpers and base tests for running NC lines through the brand presets on a PlayNcHost.
 * Word helpers build each block's text from cached word texts plus a value. IsoProgram gives a
 * small common program whose slices the other tests reuse. Run drives a runner over the lines and
 * returns its non-null acts and diagnostics. The tests cover variables, arcs, cycles, sub
 * programs, macros, units, tool length offsets and preset files written out and loaded back.
 */
using System.Xml.Linq;
using App.Localization;
using DrameLio;
using DrameLio.Acts;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.EvaluationSyntaxs;
using PlayNc;
using Xunit;

namespace Hi.Tests;

/// <summary>
/// The brand presets run NC lines with PlayNc's session. NC words the code hides are spelt as their
/// placeholders (G is <c>S314_</c>, X <c>S152_</c>...); plain-text words as they are.
/// </summary>
public partial class NcSyntaxTests
{
    /// <summary>
    /// Each helper only prefixes a cached word text to its value, so G("01") followed by X("10.")
    /// spells one word pair.
    /// </summary>
    static string G(string n) => StringTable.CachedText314() + n;
    static string M(string n) => StringTable.CachedText315() + n;
    static string X(string v) => StringTable.CachedText152() + v;
    static string Y(string v) => StringTable.CachedText153() + v;
    static string Z(string v) => StringTable.CachedText154() + v;
    static string I(string v) => StringTable.CachedText329() + v;
    static string J(string v) => StringTable.CachedText330() + v;
    static string F(string v) => StringTable.CachedText321() + v;
    static string S(string v) => StringTable.CachedText151() + v;
    static string T(string v) => StringTable.CachedText322() + v;
    static string R(string v) => StringTable.CachedText333() + v;

    /// <summary>
    /// Expression-bodied, so every access builds a new array and slicing or spreading it cannot
    /// change what other tests see. Indices: 0 tool change, 1 spindle on, 2 coolant on, 3 rapid to
    /// Z50, 4 feed to Z-1 at 300, 5 end.
    /// </summary>
    static string[] IsoProgram =>
    [
        $"{T("1")} {M("06")}",
        $"{S("3000")} {M("03")}",
        M("08"),
        $"{G("00")} {G("90")} {X("0.")} {Y("0.")} {Z("50.")}",
        $"{G("01")} {Z("-1.")} {F("300.")}",
        M("30"),
    ];

    static (List<IAct> Acts, List<NcDiagnostic> Diagnostics) Run(SoftNcRunner runner, string[] lines)
    {
        // A new host per call gives each run its own session and diagnostic progress; it is
        // disposed when Run returns.
        using var host = new PlayNcHost(Path.GetTempPath(), collisionDetection: false);
        // Wires the runner's dependency proxies before the run; tests that insert tables into the
        // pipeline do so before calling Run.
        new NcRunnerSuit { SoftNcRunner = runner }.WireNcDependencyProxies();
        // ToList forces the lazy RunNcLines sequence while the host is still alive. Blocks that
        // yield no act give null and are dropped.
        var acts = runner.RunNcLines("brand.nc", lines, host.MachiningSession, host.StepDiagnosticProgress, host.NcDiagnosticProgress, CancellationToken.None)
            .Select(e => e.Act).Where(a => a != null).ToList();
        return (acts, host.NcDiagnosticProgress.Diagnostics.ToList());
    }

    [Theory]
    [InlineData("Fanuc")]
    [InlineData("Siemens")]
    public void IsoProgramBecomesActsWithItsToolSpindleCoolantPositionsAndFeeds(string brand)
    {
        // Both presets must read the same program identically.
        var acts = Run(ControllerPresetWriter.CreateBrandPreset(brand), IsoProgram).Acts;
        Assert.Equal(1, acts.OfType<ActToolingStep>().Single().ToolId);
        Assert.Equal(3000, acts.OfType<ActSpindleSpeed>().Single().SpindleSpeed_rpm, 6);
        Assert.Equal(SpindleDirection.Clockwise, acts.OfType<ActSpindleDirection>().First().SpindleDirection);
        Assert.Equal([true, false], acts.OfType<ActCooling>().Select(c => c.IsOn));
        var moves = acts.OfType<ActMcXyzLinearContour>().ToList();
        Assert.Equal([new vec3d_t(0, 0, 50), new vec3d_t(0, 0, -1)], moves.Select(m => m.McSeq.cur));
        // The rapid to Z50 is flagged by an ActRapid right before its contour, and the plunge by
        // an ActFeedrate of 300.
        Assert.IsType<ActRapid>(acts[acts.IndexOf(moves[0]) - 1]);
        Assert.Equal(300, Assert.IsType<ActFeedrate>(acts[acts.IndexOf(moves[1]) - 1]).CommandedClFeedrate_mmdmin, 9);
        // The plunge from Z50 to Z-1 is 51 mm at 300 mm/min (5 mm/s), so it takes 10.2 s.
        Assert.Equal(TimeSpan.FromSeconds(51 / 5d), moves[1].ActDuration);
    }

    [Fact]
    public void FanucVariableFeedsALaterBlockTheArcTurnsAroundItsCentreAndAnIncrementalMoveRepeatsUnderGoto()
    {
        // X#100 goes to 25, and the G02 goes to 45 around 35. Under G91 each pass of the numbered
        // block adds 25, giving 70, then 95 after the GOTO.
        var acts = Run(SoftNcRunner.FanucNcRunner, ["#100=25.", .. IsoProgram[3..5], $"{G("01")} {X("#100")}", $"{G("17")} {G("02")} {X("45.")} {Y("0.")} {I("10.")} {J("0.")}",
            "#101=0", $"{StringTable.CachedText341()}10 {G("91")} {G("01")} {X("#100")}", "#101=#101+1", "IF [#101 LT 2] GOTO10"]).Acts;
        Assert.Equal([new(25, 0, -1), new(70, 0, -1), new vec3d_t(95, 0, -1)], acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur).TakeLast(3));
        var arc = acts.OfType<ActMcXyzSpiralContour>().Single();
        Assert.Equal((new vec3d_t(25, 0, -1), new vec3d_t(45, 0, -1), new vec3d_t(35, 0, -1)), (arc.ProgramPosBegin, arc.ProgramPosEnd, arc.ProgramPosCenterOnBeginPlane));
        // A half circle of radius 10 is 10π mm at 5 mm/s, so it takes 2π s.
        Assert.Equal(Math.PI * 10 / 5, arc.ActDuration.TotalSeconds, 6);
    }

    [Fact]
    public void FanucDwellDrillingCycleWhileLoopZxArcSubProgramAndProgramEndGiveTheirActs()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The sub program file for program 100 goes to Z40, then M99 with P20 jumps back to the
        // block numbered 20 and skips Z9.
        File.WriteAllLines(Path.Combine(dir, string.Format(MacroFileResolver.FilenamePatterns[0], 100)), [$"{G("01")} {Z("40.")}", $"{M("99")} P20"]);
        var runner = SoftNcRunner.FanucNcRunner;
        // Points the sub program lookup at the temporary folder so M98 P100 finds the file just
        // written.
        runner.PipelineNcDependencyList.OfType<SubProgramFolderConfig>().Single().InternalFolder = dir;
        var (acts, diagnostics) = Run(runner, [IsoProgram[3], $"{G("04")} {X("1.5")}", $"{G("81")} {X("10.")} {Y("0.")} {R("5.")} {Z("-3.")} {F("100.")}", G("80"),
            "#1=0", "WHILE[#1LT20.]DO1", "#1=#1+10.", $"{G("01")} {Y("#1")} {F("300.")}", "END1",
            $"{G("18")} {G("02")} {X("30.")} {Z("50.")} {I("10.")} {StringTable.CachedText331()}0.", "M98 P100", Z("9."), $"{StringTable.CachedText341()}20 {M("30")}"]);
        // Only Warning severity is excluded here, not Error.
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() == Severity.Warning);
        Assert.Equal(TimeSpan.FromSeconds(1.5), acts.OfType<ActDelay>().Single().ActDuration);
        var moves = acts.OfType<ActMcXyzLinearContour>().ToList();
        // Trace: the start Z50; G81 at X10 goes to 50, R 5, bottom -3 and back to 50; the WHILE
        // loop adds 10 to Y twice. The G18 arc adds no linear contour, and the sub program's Z40
        // ends at (30,20,40).
        Assert.Equal([new(0, 0, 50), new(10, 0, 50), new(10, 0, 5), new(10, 0, -3), new(10, 0, 50), new(10, 10, 50), new(10, 20, 50), new vec3d_t(30, 20, 40)], moves.Select(m => m.McSeq.cur));
        Assert.Equal(100, Assert.IsType<ActFeedrate>(acts[acts.IndexOf(moves[3]) - 1]).CommandedClFeedrate_mmdmin, 9);
        // The drilling feed from Z5 to Z-3 is 8 mm at 100 mm/min, which takes 4.8 s.
        Assert.Equal(TimeSpan.FromSeconds(8 / 100d * 60), moves[3].ActDuration);
        Assert.IsType<ActRapid>(acts[acts.IndexOf(moves[4]) - 1]);
        var arc = acts.OfType<ActMcXyzSpiralContour>().Single();
        // The G18 arc ends at X30 Z50 with its centre 10 mm along X from X20. Its centre normal
        // points along -Y.
        Assert.Equal((new vec3d_t(30, 20, 50), new vec3d_t(20, 20, 50), new vec3d_t(0, -1, 0)), (arc.ProgramPosEnd, arc.ProgramPosCenterOnBeginPlane, arc.CenterNormal));
        // Only M30 stops the spindle and the coolant here, since this program never turns them on.
        Assert.Equal(SpindleDirection.Stopped, acts.OfType<ActSpindleDirection>().Single().SpindleDirection);
        Assert.False(acts.OfType<ActCooling>().Single().IsOn);
    }

    [Fact]
    public void FanucHighSpeedPeckDrillsByQBackingOffByTheRetractionDistance()
    {
        var acts = Run(SoftNcRunner.FanucNcRunner, [IsoProgram[3], $"{G("99")} {G("73")} {X("10.")} {Y("0.")} {R("5.")} {Z("-3.")} {StringTable.CachedText332()}4. {F("100.")}", G("80")]).Acts;
        // G73 trace: R at Z5, peck 4 mm to Z1, back off 1 mm to Z2, then down to Z-3 and back off
        // to Z-2. G99 then returns to R at Z5 rather than the starting Z50.
        Assert.Equal([new(0, 0, 50), new(10, 0, 50), new(10, 0, 5), new(10, 0, 1), new(10, 0, 2), new(10, 0, -3), new(10, 0, -2), new vec3d_t(10, 0, 5)],
            acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur));
    }

    [Fact]
    public void FanucBareM99EndsTheSubProgramAndReturnsToTheLineAfterTheCall()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Z30 sits after a bare M99, so it never runs. The expected moves go from Z40 straight to
        // the caller's Z9.
        File.WriteAllLines(Path.Combine(dir, string.Format(MacroFileResolver.FilenamePatterns[0], 100)), [$"{G("01")} {Z("40.")} {F("100.")}", M("99"), Z("30.")]);
        var runner = SoftNcRunner.FanucNcRunner;
        runner.PipelineNcDependencyList.OfType<SubProgramFolderConfig>().Single().InternalFolder = dir;
        var (acts, diagnostics) = Run(runner, [IsoProgram[3], "M98 P100", Z("9.")]);
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() == Severity.Warning);
        Assert.Equal([new(0, 0, 50), new(0, 0, 40), new vec3d_t(0, 0, 9)], acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur));
    }

    [Fact]
    public void FanucG65CallsTheMacroWithItsArgumentAsLocalVariableAndReturns()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Inside the macro #1 holds the A argument, so with A1. the move goes to Z10.
        File.WriteAllLines(Path.Combine(dir, string.Format(MacroFileResolver.FilenamePatterns[0], 9010)), [$"{G("01")} {Z("[#1*10.]")} {F("100.")}", M("99")]);
        var runner = SoftNcRunner.FanucNcRunner;
        runner.PipelineNcDependencyList.OfType<SubProgramFolderConfig>().Single().InternalFolder = dir;
        var (acts, diagnostics) = Run(runner, [IsoProgram[3], "G65 P9010 A1.", Z("9.")]);
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() >= Severity.Warning);
        Assert.Equal([new(0, 0, 50), new(0, 0, 10), new vec3d_t(0, 0, 9)], acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur));
    }

    [Fact]
    public void SessionRunConfiguresTheRunnerByTheMachineSoRotaryWordsMove()
    {
        using var host = new PlayNcHost(Path.GetTempPath(), collisionDetection: false);
        // PlayNc configures the runner by the machine itself, so the two rotary words move with no
        // warning.
        Assert.True(host.MachiningSession.PlayNc($"{G("01")} {StringTable.CachedText156()}30. {StringTable.CachedText157()}45. {F("600.")}\n"));
        Assert.DoesNotContain(host.NcDiagnosticProgress.Diagnostics, d => d.GetSeverity() >= Severity.Warning);
    }

    [Fact]
    public void BlockNothingParsesGetsTheUnconsumedWarning()
    {
        // No syntax consumes this block, so it gives exactly one Unsupported warning that quotes
        // its text.
        var diagnostics = Run(SoftNcRunner.FanucNcRunner, ["QQQ 123"]).Diagnostics;
        var warning = Assert.Single(diagnostics, d => d.GetSeverity() == Severity.Warning);
        Assert.Equal(Category.Unsupported, warning.GetCategory());
        Assert.Contains("QQQ 123", warning.GetNotification());
        // An unknown brand name gives no preset.
        Assert.Null(ControllerPresetWriter.CreateBrandPreset("NoSuchBrand"));
    }

    [Fact]
    public void FanucMetricCodeIsTakenSilentlyAndAnInchCodeIsRefused()
    {
        var diagnostics = Run(SoftNcRunner.FanucNcRunner, [$"{G("21")} {G("00")} {X("1.")}", $"{G("20")} {X("2.")}"]).Diagnostics;
        var refusal = Assert.Single(diagnostics, d => d.GetSeverity() >= Severity.Warning);
        // G21 passes without any diagnostic. The G20 block gives the single Error, and it names
        // that block's text.
        Assert.Equal((Severity.Error, $"{G("20")} {X("2.")}"), (refusal.GetSeverity(), refusal.GetSentence()!.BlockText));
    }

    [Fact]
    public void FanucG43RaisesZByTheHeightOfHFromTheOffsetTableAndG49CancelsIt()
    {
        var runner = ControllerPresetWriter.CreateBrandPreset("Fanuc");
        var offsets = new ToolOffsetTable();
        offsets.SetToolOffset(1, 10, 0.5, 0, 0);
        runner.PipelineNcDependencyList.Insert(0, offsets);
        // G43 with the cached H-word 1 adds the table's height 10 and 0.5 to Z50, giving 60.5. G49
        // cancels it, so Z30 stays 30.
        var (acts, diagnostics) = Run(runner, [$"{G("49")} {G("90")}", $"{G("00")} {G("43")} {Z("50.")} {StringTable.CachedText319()}1", $"{G("49")} {Z("30.")}"]);
        Assert.DoesNotContain(diagnostics, d => d.GetSeverity() >= Severity.Warning);
        Assert.Equal([60.5, 30], acts.OfType<ActMcXyzLinearContour>().Select(m => m.McSeq.cur.Z));
    }

    [Fact]
    public void PresetFilesLoadBackIntoRunnersThatGiveTheSameActs()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // One file per brand is written, named after the brand with ".Controller", in BrandNames
        // order.
        var paths = ControllerPresetWriter.WriteAllBrandPresetFiles(dir);
        Assert.Equal(ControllerPresetWriter.BrandNames.Select(b => Path.Combine(dir, b + ".Controller")), paths);
        // Reg is needed before XFactory.Gen can build a SoftNcRunner from the saved XML.
        SoftNcRunner.Reg();
        foreach (var brand in ControllerPresetWriter.BrandNames)
        {
            var loaded = XFactory.Gen<SoftNcRunner>(XElement.Load(Path.Combine(dir, brand + ".Controller")), dir, new ShellProgress());
            Assert.NotNull(loaded);
            Assert.Equal(Describe(Run(ControllerPresetWriter.CreateBrandPreset(brand), IsoProgram).Acts), Describe(Run(loaded, IsoProgram).Acts));
        }
    }

    /// <summary>
    /// Linear contours are described by both end points and every other act by its type name. The
    /// comparison therefore checks act order, act kinds and move geometry.
    /// </summary>
    static List<string> Describe(List<IAct> acts) => [.. acts.Select(a => a is ActMcXyzLinearContour c ? $"{c.McSeq.pre.CsvText}>{c.McSeq.cur.CsvText}" : a.GetType().Name)];
}
