/*
 * Tilts the Heidenhain working plane with PLANE SPATIAL SPB+90, checks a move made in it, then
 * resets the plane and checks the next move.
 */
using DrameLio.Acts;
using Hi.Geom;
using Hi.NcParsers;
using Xunit;

namespace Hi.Tests;

public partial class NcSyntaxTests
{
    [Fact]
    public void HeidenhainPlaneSpatialTurnsTheFollowingMovesUntilPlaneReset()
    {
        // Rounding to 9 places lets exact comparison work despite the trigonometry.
        var moves = Run(ControllerPresetWriter.CreateBrandPreset("Heidenhain"),
            [$"L {X("+0")} {Y("+0")} {Z("+50")} FMAX", "PLANE SPATIAL SPA+0 SPB+90 SPC+0 STAY", $"L {X("+10")} FMAX", "PLANE RESET STAY", $"L {X("+5")} FMAX"])
            .Acts.OfType<ActMcXyzLinearContour>().Select(m => new vec3d_t(Math.Round(m.McSeq.cur.X, 9), Math.Round(m.McSeq.cur.Y, 9), Math.Round(m.McSeq.cur.Z, 9)));
        // Under SPB+90, X+10 of the plane lands at Z-10; after PLANE RESET, X+5 moves X only and Z
        // stays -10.
        Assert.Equal([new(0, 0, 50), new(0, 0, -10), new vec3d_t(5, 0, -10)], moves);
    }
}
