/*
 * Covers behaviour that spans blocks and setups. It checks a Fanuc G01 after an F-less G00 taking
 * the modal feed again, and the first rotary move of a host configured from its machining chain,
 * with its expansion into steps. It also checks a Heidenhain preset written to a file and loaded
 * back through XFactory, which must still give the arc.
 */
using System.Xml.Linq;
using App.Localization;
using DrameLio.Acts;
using DrameLio.Xyzabc;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.NcMech.Xyzabc;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using PlayNc;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void FanucFeedMoveAfterARapidWithoutFTakesTheModalFeedAgain()
    {
        // F300 appears only on the first G01; the G00 and the final G01 carry no F, yet a feedrate
        // act of 300 precedes the last move.
        var acts = Run(SoftNcRunner.FanucNcRunner, [IsoProgram[3], $"{G("01")} {Z("40.")} {F("300.")}", $"{G("00")} {Z("50.")}", $"{G("01")} {Z("-1.")}"]).Acts;
        var last = acts.OfType<ActMcXyzLinearContour>().Last();
        Assert.Equal(300, Assert.IsType<ActFeedrate>(acts[acts.IndexOf(last) - 1]).CommandedClFeedrate_mmdmin, 9);
    }

    [Fact]
    public void FanucFirstRotaryMoveStartsFromTheChainsHomeAndPlaysItsSteps()
    {
        using var host = new PlayNcHost(Path.GetTempPath(), collisionDetection: false);
        var runner = (SoftNcRunner)host.ActiveNcRunner;
        runner.ConfigureByMachiningChain(host.MachiningEquipment.GetMachiningChain());
        var solver = new XyzabcSolver((IXyzabcMachineTool)host.MachiningEquipment.MachiningChain);
        // The kinematics dependency takes the solver built on the host's machining chain.
        runner.PipelineNcDependencyList.OfType<NcKinematicsDependency>().Single().KinematicsProvider = () => solver;
        string[] lines = [IsoProgram[3], $"{G("01")} {StringTable.CachedText156()}30. {StringTable.CachedText157()}45. {F("600.")}"];
        var move = runner.RunNcLines("brand.nc", lines, host.MachiningSession, host.StepDiagnosticProgress, host.NcDiagnosticProgress, CancellationToken.None)
            .Select(e => e.Act).OfType<ActMcXyzabcLinearContour>().Single();
        // The move starts at (0, 0, 50) with both rotary values zero, read from Normal.Y and
        // Normal.Z of the xyzabc pose.
        Assert.Equal((new vec3d_t(0, 0, 50), 0d, 0d), (move.McSeq.pre.Point, move.McSeq.pre.Normal.Y, move.McSeq.pre.Normal.Z));
        // The last expanded step must reach the commanded 30 and 45 degrees, compared in degrees
        // after rounding to 9 places.
        var last = (ActMcXyzabcStep)host.MachiningActRunner.ExpandToActMcStep(move, host.StepDiagnosticProgress).Last();
        Assert.Equal((30d, 45d), (Math.Round(MathUtil.ToDeg(last.McXyzabc.Normal.Y), 9), Math.Round(MathUtil.ToDeg(last.McXyzabc.Normal.Z), 9)));
    }

    [Fact]
    public void HeidenhainPresetLoadedFromItsFileKeepsTheArc()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        SoftNcRunner.Reg();
        // The preset file is written to a new folder, and Reg comes before XFactory.Gen builds the
        // runner from it.
        var loaded = XFactory.Gen<SoftNcRunner>(XElement.Load(ControllerPresetWriter.WriteBrandPresetFile("Heidenhain", dir)), dir, new ShellProgress());
        string[] lines = [$"L {X("+10")} {Y("+0")} {Z("-1")} {F("300")}", $"{Constants.CSysDefinition} {X("+20")} {Y("+0")}", $"C {X("+30")} {Y("+0")} DR-"];
        var arc = Run(loaded, lines).Acts.OfType<ActMcXyzSpiralContour>().Single();
        // The arc end X30 and centre X20 survive the file round trip.
        Assert.Equal((new vec3d_t(30, 0, -1), new vec3d_t(20, 0, -1)), (arc.ProgramPosEnd, arc.ProgramPosCenterOnBeginPlane));
    }
}
