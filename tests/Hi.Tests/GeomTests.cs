/*
 * Unit checks for geometry basics: interop type layout, point transforms and matrix composition
 * order, normal interpolation along a linear cutter-location segment, wrapping of angles by whole
 * turns, and a cylindroid read back from XML and meshed into a closed, outward-facing prism.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.CutterLocations.ClPath;
using Hi.Geom;
using Hi.Geom.Resolution;
using Xunit;

namespace Hi.Tests;

public class GeomTests
{
    static void Near(vec3d_t expected, vec3d_t actual) => Assert.True((expected - actual).Length < 1e-12, $"{expected} != {actual}");

    [Fact]
    public void InteropLayoutChecksPass()
    {
        // The static constructors assert the sizes and offsets shared with core.dll.
        var hi = typeof(vec3d_t).Assembly;
        Assert.NotNull(hi.GetType("App.Motion.CoreInterop"));
        Assert.NotNull(hi.GetType("App.Motion.TopoInterop"));
        // Of these names only the first two are required above; absent types are skipped, present
        // ones have their static constructors run.
        foreach (var name in new[] { "App.Motion.CoreInterop", "App.Motion.TopoInterop", "App.Motion.MillingNative", "App.Selection.MachiningNative" })
            if (hi.GetType(name) is Type t) RuntimeHelpers.RunClassConstructor(t.TypeHandle);
    }

    [Fact]
    public void PointTransformAndCompositionOrder()
    {
        var a = new mat4d_t(new vec3d_t(1, 2, 3));
        var b = new mat4d_t(vec3d_t.UnitZ, Math.PI / 2);
        var p = new vec3d_t(1, 0, 0);
        // a * b applies a first, then b: (2,2,3) turned by +90 deg about Z.
        Near(new vec3d_t(-2, 2, 3), p * (a * b));
        // Points multiply on the left, so p * (a * b) equals (p * a) * b, and the inverse of the
        // composed matrix undoes it.
        Near((p * a) * b, p * (a * b));
        Near(p, p * (a * b) * (a * b).GetInverse());
    }

    [Fact]
    public void ClLinearTurnsTheNormalAboutTheAxisAngle()
    {
        var cl = new ClLinear(new dvec3d_t(vec3d_t.Zero, vec3d_t.UnitZ), new dvec3d_t(new vec3d_t(2, 0, 0), vec3d_t.UnitX));
        var mid = cl.At(0.5);
        Near(new vec3d_t(1, 0, 0), mid.Point);
        // Halfway between the Z and X normals the result is the unit vector at 45 degrees, not the
        // plain average (0.5, 0, 0.5).
        Near(new vec3d_t(Math.Sqrt(0.5), 0, Math.Sqrt(0.5)), mid.Normal);
    }

    [Fact]
    public void Cycle2PiWraps()
    {
        Assert.Equal(2 * Math.PI - 0.5, MathUtil.Cycle2Pi_rad(-0.5), 12);
        Assert.Equal(0.5, MathUtil.Cycle2Pi_rad(0.5 + 4 * Math.PI), 12);
        // With a second argument the angle is moved by whole turns to the value nearest it: 0.1 +
        // 2π ≈ 6.38 is nearest 6.0, and π + 0.1 − 2π ≈ −3.04 is nearest −2.
        Assert.Equal(2 * Math.PI + 0.1, MathUtil.Cycle2Pi_rad(0.1, 6.0), 12);
        Assert.Equal(-Math.PI + 0.1, MathUtil.Cycle2Pi_rad(Math.PI + 0.1, -2.0), 12);
    }

    [Fact]
    public void CylindroidFromXmlGivesClosedOutwardMesh()
    {
        var factory = new XFactory();
        Cylindroid.Reg(factory);
        var xml = new Cylindroid(new[] { new PairZr(0, 1), new PairZr(2, 1) }).MakeXmlSource(null, null, false);
        var c = (Cylindroid)factory.Generate(XElement.Parse(xml.ToString()), null, null, null, false, null);
        // 90 deg steps: a square prism with circumradius 1, height 2.
        var stl = c.GenStl(new PolarResolution2d(0.5, Math.PI / 2));
        Assert.Equal(16, stl.Tris.Count);
        // Summing p0 · (p1 × p2) / 6 over the triangles gives the enclosed volume; it comes out as
        // +4 only if the mesh is closed and every triangle winds outward.
        var volume = stl.Tris.Sum(t => t.p0.Dot(t.p1.GetCross(t.p2))) / 6;
        Assert.Equal(4, volume, 9);
        Assert.Equal(4 * Math.Sqrt(2) * 2 + 2 * 2, stl.Area, 9);
    }
}
