/*
 * Runs a short Heidenhain program on the brand preset and checks the acts each block becomes.
 * These are the tool call, spindle speed and direction, coolant, rapid and feed moves, a circle
 * around a centre set in the block before it, and the move durations.
 */
using DrameLio;
using DrameLio.Acts;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void HeidenhainProgramGivesToolSpindleCoolantRapidFeedMovesAndEnd()
    {
        var acts = Run(ControllerPresetWriter.CreateBrandPreset("Heidenhain"),
        [
            "BEGIN PGM PART MM",
            $"TOOL CALL 1 Z {S("3000")}",
            $"{M("3")} {M("8")}",
            $"L {X("+0")} {Y("+0")} {Z("+50")} FMAX",
            $"L {Z("-1")} {F("300")}",
            $"L {X("+10")}",
            $"{Constants.CSysDefinition} {X("+20")} {Y("+0")}",
            $"C {X("+30")} {Y("+0")} DR-",
            M("30"),
            "END PGM PART MM",
        ]).Acts;
        Assert.Equal(1, acts.OfType<ActToolingStep>().Single().ToolId);
        Assert.Equal(3000, acts.OfType<ActSpindleSpeed>().Single().SpindleSpeed_rpm, 6);
        // Two direction acts appear, clockwise and then stopped, and coolant goes on and then off.
        Assert.Equal([SpindleDirection.Clockwise, SpindleDirection.Stopped], acts.OfType<ActSpindleDirection>().Select(a => a.SpindleDirection));
        Assert.Equal([true, false], acts.OfType<ActCooling>().Select(a => a.IsOn));
        var moves = acts.OfType<ActMcXyzLinearContour>().ToList();
        Assert.Equal([new vec3d_t(0, 0, 50), new vec3d_t(0, 0, -1), new vec3d_t(10, 0, -1)], moves.Select(m => m.McSeq.cur));
        // The FMAX move is preceded by a rapid act, and the next move by a feedrate act of 300.
        Assert.IsType<ActRapid>(acts[acts.IndexOf(moves[0]) - 1]);
        Assert.Equal(300, Assert.IsType<ActFeedrate>(acts[acts.IndexOf(moves[1]) - 1]).CommandedClFeedrate_mmdmin, 9);
        var arc = acts.OfType<ActMcXyzSpiralContour>().Single();
        // The arc runs from X10 to X30 around the centre X20 set by the preceding block, with
        // centre normal (0, 0, -1) for DR-.
        Assert.Equal((new vec3d_t(10, 0, -1), new vec3d_t(30, 0, -1), new vec3d_t(20, 0, -1), new vec3d_t(0, 0, -1)), (arc.ProgramPosBegin, arc.ProgramPosEnd, arc.ProgramPosCenterOnBeginPlane, arc.CenterNormal));
        // At F300, that is 5 mm/s: Z50 to Z-1 is 51 mm, taking 10.2 s; X0 to X10 is 10 mm, taking
        // 2 s.
        Assert.Equal([TimeSpan.FromSeconds(51 / 5d), TimeSpan.FromSeconds(10 / 5d)], moves.Skip(1).Select(m => m.ActDuration));
    }
}
