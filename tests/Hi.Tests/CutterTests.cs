using System.Xml.Linq;
using Hi.Geom;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.FluteContours;
using Hi.Milling.MillingTools;
using Hi.NcMech.Holders;
using NormeTo;
using Xunit;

namespace Hi.Tests;

public partial class CutterTests
{
    static MillingCutter Cutter(double d, double rc, double fluteHeight) => new()
    {
        ShaperProfile = new AptProfile
        {
            Apt = new GeneralApt(d, rc, d / 2 - rc, GeneralApt.SelfAgreeingRz_mm(d / 2 - rc, rc, 0), 0, 0, fluteHeight),
        },
    };

    [Theory]
    [InlineData(0, 1, 5)]               // flat: full radius from the tip
    [InlineData(5, 1, 3)]               // ball: sqrt(25 - 16)
    [InlineData(2, 1, 4.7320508)]       // bull-nose: 3 + sqrt(4 - 1)
    [InlineData(2, 10, 5)]
    public void AptSilhouetteRadiusAtHeight(double rc, double z, double r)
    {
        var cutter = Cutter(10, rc, 20);
        var zrs = cutter.ShaperProfile.GetZrList();
        Assert.False(((AptProfile)cutter.ShaperProfile).RefusesGeometry);
        Assert.Equal(0, zrs[0].Z, 9);
        Assert.True(Math.Abs(r - PairZrUtil.GetMaxRByZ(zrs, z)) < 0.01);
        Assert.Equal(10, cutter.EffectiveCuttingDiameter_mm, 9);
        Assert.Equal(20, zrs[^1].Z, 9);
    }

    [Fact]
    public void SelfAgreeingAptOfATaperedCutter()
    {
        double rr = 3, rc = 2, a = MathUtil.ToRad(10), b = MathUtil.ToRad(5);
        var apt = new GeneralApt(GeneralApt.SelfAgreeingDiameter_mm(rr, rc, a, b), rc, rr, GeneralApt.SelfAgreeingRz_mm(rr, rc, a), a, b, 20);
        Assert.False(apt.RefusesGeometry);
        var zrs = apt.GetZrList();
        // The bottom line leaves the tip at alpha and the side leans out by beta.
        Assert.Equal(Math.Tan(a), (zrs[1].Z - zrs[0].Z) / (zrs[1].R - zrs[0].R), 6);
        Assert.Equal(Math.Tan(b), (zrs[^1].R - zrs[^2].R) / (zrs[^1].Z - zrs[^2].Z), 6);
        apt.Diameter_mm += 0.1;
        Assert.True(apt.RefusesGeometry);
    }

    [Fact]
    public void FluteContoursFollowTheProfileWithTheHelix()
    {
        var cutter = Cutter(10, 0, 20);
        var flutes = cutter.Fluting.GetFluteContourList();
        Assert.Equal(2, flutes.Count);
        var side = flutes[1].ShiftedSideContour.GetSpanContourPosList();
        var bottom = flutes[1].ShiftedBottomContour.GetSpanContourPosList();
        // Bottom edge: a radial line on the end face from the axis to the rim.
        Assert.All(bottom, p => Assert.Equal(0, p.Polar.Z, 12));
        Assert.Equal(5, bottom[^1].Polar.R, 12);
        // Side edge: a helix of 30 deg on radius 5, the second flute half a turn ahead.
        Assert.Equal(20, side[^1].Polar.Z, 9);
        Assert.Equal(Math.PI - 20 * Math.Tan(MathUtil.ToRad(30)) / 5, side[^1].Polar.Angle_rad, 9);
        Assert.Equal(MathUtil.ToRad(8), cutter.GetMeanSpanAngle(), 12);
    }

    [Fact]
    public void BeamComplianceOfACylinderIsTheCantilever()
    {
        var cutter = Cutter(10, 0, 20);
        cutter.InnerBeamProfile = new ConstRatioProfile(1);
        cutter.ExposedHeight_mm = 30;
        double e = cutter.BeamMaterial.ElasticModulus_GPa, i = Math.PI * Math.Pow(5, 4) / 4;
        // Tip deflection per unit tip load of a clamped round beam: L^3 / (3 E I), um/N with E in GPa and mm.
        Assert.Equal(Math.Pow(30, 3) / (3 * e * i), cutter.GetBeamCompliance().TipBendingPara_umdN, 9);
    }

    [Fact]
    public void SweptCylinderCoversTheStrokeBetweenThePoses()
    {
        var sweptable = new Sweptable(new Cylindroid([new(0, 5), new(20, 5)]).GetStl(), 0.01);
        var tris = sweptable.Sweep(new mat4d_t(new vec3d_t(0, 0, 0)), new mat4d_t(new vec3d_t(30, 0, 0)));
        var box = new box3d_t(tris.SelectMany(t => new[] { t.p0, t.p1, t.p2 }).Select(p => (IExpandToBox3d)p));
        Assert.Equal(-5, box.Min.x, 9);
        Assert.Equal(35, box.Max.x, 9);
        Assert.Equal(20, box.Max.z, 9);
        // The top face between the two end caps is covered by the strips of the rim.
        static bool Covers(tri3d_t t, double x, double y)
        {
            double Cross(vec3d_t a, vec3d_t b) => (b.x - a.x) * (y - a.y) - (b.y - a.y) * (x - a.x);
            double c0 = Cross(t.p0, t.p1), c1 = Cross(t.p1, t.p2), c2 = Cross(t.p2, t.p0);
            return (c0 >= 0 && c1 >= 0 && c2 >= 0) || (c0 <= 0 && c1 <= 0 && c2 <= 0);
        }
        Assert.Contains(tris, t => t.p0.z == 20 && t.p1.z == 20 && t.p2.z == 20 && t.DoubleAreaNormal.Length > 0 && Covers(t, 15, 0));
    }

    [Fact]
    public void ToolHangsTheCutterBelowTheHolder()
    {
        var tool = new MillingTool { Holder = new CylindroidHolder(new Cylindroid([new(0, 20), new(50, 20)])), Cutter = Cutter(10, 5, 20) };
        tool.ExposedCutterHeight_mm = 35;
        // Spindle mount to tool tip: the holder's length plus the exposed cutter.
        Assert.Equal(85, tool.SpindleMountToToolTipLength, 9);
        // Turned a quarter about X, the cutter's top centre passes through 45 degrees on the way.
        var swept = tool.Cutter.GetSweptable(0.01).Sweep(mat4d_t.Idt, new mat4d_t(vec3d_t.UnitX, Math.PI / 2));
        var mid = new vec3d_t(0, -20 * Math.Sqrt(0.5), 20 * Math.Sqrt(0.5));
        Assert.Contains(swept, t => (t.p0 - mid).Length < 1e-9 || (t.p1 - mid).Length < 1e-9 || (t.p2 - mid).Length < 1e-9);
    }

    [Fact]
    public void ToolHouseXmlRoundTrip()
    {
        MachiningToolHouse.Reg();
        MillingTool.Reg();
        var house = new MachiningToolHouse();
        var tool = new MillingTool { Holder = new CylindroidHolder(new Cylindroid([new(0, 20), new(50, 20)])), Cutter = Cutter(10, 2, 25), SetupAngle_rad = 0.3 };
        tool.ExposedCutterHeight_mm = 40;
        house.SetToolId(7, tool);
        var dir = Path.Combine(Path.GetTempPath(), nameof(ToolHouseXmlRoundTrip));
        var xml = XElement.Parse(house.MakeXmlSource(dir, null, false).ToString());
        var loaded = (MillingTool)new MachiningToolHouse(xml, dir, null, null)[7];
        var cutter = (MillingCutter)loaded.Cutter;
        Assert.Equal(90, loaded.SpindleMountToToolTipLength, 9);
        Assert.Equal(0.3, loaded.SetupAngle_rad);
        Assert.Equal(((MillingCutter)tool.Cutter).GetZrListUpToHeight(40).Select(p => (p.Z, p.R)), cutter.GetZrListUpToHeight(40).Select(p => (p.Z, p.R)));
        // The loaded flute edges follow the loaded cutter's profile.
        Assert.Equal(25, cutter.Fluting.GetFluteContourList()[0].BaseSideContour.GetSpanContourPosList()[^1].Polar.Z, 9);
        Assert.Equal(((MillingCutter)tool.Cutter).GetBeamCompliance().TipBendingPara_umdN, cutter.GetBeamCompliance().TipBendingPara_umdN, 12);
    }
}
