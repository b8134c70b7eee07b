/*
 * Checks the motion helpers on small hand-made poses. It covers interpolation between the identity
 * pose and a turned-and-shifted pose, and linearity checks on points that carry a tool direction.
 * It also covers the valves that turn a stream of poses into (pre, cur) pairs, and the milling
 * feed formulas. Each test builds its own inputs; the only shared state is the read-only Turned
 * pose and the Near tolerance check.
 */
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.Motion;
using Hi.Motion.MatValves;
using NormeTo;
using Xunit;

namespace Hi.Tests;

public class MotionTests
{
    /// <summary>
    /// Compares points by the length of their difference with a 1e-9 tolerance, because the
    /// trigonometry in the poses rarely gives exact equality; a failure prints both points.
    /// </summary>
    static void Near(vec3d_t expected, vec3d_t actual) => Assert.True((expected - actual).Length < 1e-9, $"{expected} != {actual}");

    /// <summary>
    /// A quarter turn about Z combined with a shift of 10 along X; the expected half-way point
    /// below matches turning (1, 0, 0) first and then shifting it.
    /// </summary>
    static readonly mat4d_t Turned = new mat4d_t(vec3d_t.UnitZ, Math.PI / 2) * new mat4d_t(new vec3d_t(10, 0, 0));

    [Fact]
    public void RigidInterpolationTurnsAndMovesByTheRatio()
    {
        var p = new vec3d_t(1, 0, 0);
        // Half of the move: (1, 0, 0) turned by 45 degrees is (√0.5, √0.5, 0), then shifted by
        // half of (10, 0, 0), that is by 5 along X.
        var half = new vec3d_t(5 + Math.Sqrt(0.5), Math.Sqrt(0.5), 0);
        Near(half, p * MotionUtil.Interpolation(mat4d_t.Idt, Turned, 0.5));
        // At ratio 1 the interpolation must land exactly where the end pose itself takes the
        // point.
        Near(p * Turned, p * MotionUtil.Interpolation(mat4d_t.Idt, Turned, 1));

        // The kit exposes the relative motion as an axis-angle turn of 90 degrees and a
        // translation of (10, 0, 0), and must give the same half-way pose as MotionUtil.
        var kit = new MatInterpolationKit(mat4d_t.Idt, Turned);
        Assert.Equal(Math.PI / 2, kit.RotationAxisAngle.Angle_rad, 9);
        Near(new vec3d_t(10, 0, 0), kit.Trans);
        Near(half, p * kit.GetInterpolation(0.5));
    }

    [Fact]
    public void LinearityTests()
    {
        Assert.Equal(0.5, MotionUtil.GetLinearRatio(vec3d_t.Zero, new vec3d_t(1, 0, 0), new vec3d_t(2, 1, 0)), 12);
        var up = vec3d_t.UnitZ;
        // Three points on the line y = x with the same tool direction count as linear; changing
        // only the last direction to X makes the same points non-linear.
        Assert.True(MotionUtil.IsMcLinear(new dvec3d_t(vec3d_t.Zero, up), new dvec3d_t(new vec3d_t(1, 1, 0), up), new dvec3d_t(new vec3d_t(2, 2, 0), up)));
        Assert.False(MotionUtil.IsMcLinear(new dvec3d_t(vec3d_t.Zero, up), new dvec3d_t(new vec3d_t(1, 1, 0), up), new dvec3d_t(new vec3d_t(2, 2, 0), vec3d_t.UnitX)));
    }

    [Fact]
    public void MacroValveMergesStraightPosesIntoOneSegment()
    {
        // Pure translations: the first three lie on the X axis and the fourth turns off toward Y,
        // so the first straight run should merge into one segment from 0 to (2, 0, 0).
        var poses = new[] { vec3d_t.Zero, new vec3d_t(1, 0, 0), new vec3d_t(2, 0, 0), new vec3d_t(2, 1, 0) }.Select(t => new mat4d_t(t)).ToArray();
        var valve = new MacroMotionValve();
        // Step gives null for poses that close no segment, so the nulls are dropped; Finish then
        // gives the segment still open at the end, here (2, 0, 0) to (2, 1, 0).
        var pairs = poses.Select(valve.Step).Where(p => p != null).ToList();
        pairs.Add(valve.Finish());
        Assert.Equal(2, pairs.Count);
        Near(vec3d_t.Zero, pairs[0].pre.Trans);
        Near(new vec3d_t(2, 0, 0), pairs[0].cur.Trans);
        Near(new vec3d_t(2, 1, 0), pairs[1].cur.Trans);
    }

    [Fact]
    public void ValvesPairPosesAndSpinningClFollowsTheMove()
    {
        var step = new StepMotionValve();
        // With no earlier pose, the first Step gives no pair; the second Step pairs the previous
        // pose with the current one.
        Assert.Null(step.Step(mat4d_t.Idt));
        var pair = step.Step(Turned);
        Assert.Equal(mat4d_t.Idt, pair.pre);
        Assert.Equal(Turned, pair.cur);

        var cl = new ClMachiningValve { IsSpinMachining = true };
        Assert.Null(cl.Step(new dvec3d_t(vec3d_t.Zero, vec3d_t.UnitZ)));
        // Moves 5 along Y with the tool axis on Z; with IsSpinMachining set, both poses built from
        // these points carry their X axis along the move direction.
        var moved = cl.Step(new dvec3d_t(new vec3d_t(0, 5, 0), vec3d_t.UnitZ));
        Near(new vec3d_t(0, 5, 0), moved.cur.Trans);
        // The x axis of both poses follows the move; the tool axis stays on z.
        Near(new vec3d_t(0, 1, 0), new vec3d_t(1, 0, 0) * moved.pre);
        // (1, 0, 0) maps to the current point (0, 5, 0) plus the unit move direction (0, 1, 0).
        Near(new vec3d_t(0, 6, 0), new vec3d_t(1, 0, 0) * moved.cur);
        Near(new vec3d_t(0, 5, 1), new vec3d_t(0, 0, 1) * moved.cur);
    }

    [Fact]
    public void FeedPerToothAgreesWithTheManagedFeedrate()
    {
        // 1000 rpm in radians per second: 1000 × 2π / 60 ≈ 104.72.
        double speed_radds = 1000 * 2 * Math.PI / 60;
        // Turning 0.05 mm per tooth with 4 teeth into a feedrate and back must give 0.05 again.
        Assert.Equal(0.05, MillingUtil.GetFeedPerTooth_mm(MillingUtil.GetFeedrate_mmds(0.05, speed_radds, 4), speed_radds, 4), 12);
        // 20 mm/s at 1000 / 60 ≈ 16.67 revolutions per second gives 20 / 16.67 = 1.2 mm per
        // revolution.
        Assert.Equal(1.2, MillingUtil.GetFeedPerCycle_mm(20, speed_radds), 12);
    }
}
