/*
 * Builds one small machine set-up in code and checks it end to end: the XML round trip,
 * materialising into equipment with its temperatures and program position, collision detection
 * between tool, fixture, table and workpiece at chosen machine positions, and a dictionary colour
 * guide that colours steps by a quantity. BuildSetup is the shared starting point, Materialise
 * registers the XML types before converting, and Text makes saved XML comparable as strings.
 */
using System.Xml.Linq;
using App.Localization;
using DrameLio.Xyzabc;
using Hi.Collision;
using Hi.Coloring;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Holders;
using Hi.NcMech.Solids;
using Hi.NcMech.Workpieces;
using Hi.NcMech.Xyzabc;
using NormeTo.MachiningEquipmentUtils;
using TalvoVan.Topo;
using Xunit;

namespace Hi.Tests;

public partial class EquipmentTests
{
    /// <summary>
    /// Wraps each name in square brackets and joins them, so Rail("a", "b") gives "[a][b]"; two
    /// rails joined by a semicolon form the chain code passed below.
    /// </summary>
    static string Rail(params string[] names) => string.Concat(names.Select(n => $"[{n}]"));
    static string X => StringTable.CachedText152();

    // Table (top at z 0) moving in X/Y, fixture 40 high, workpiece 30 high on it; the tool hangs from the Z axis:
    // holder 40 long (r 20), cutter tip 100 below the spindle mount (r 5).
    static SetupEquipment BuildSetup(bool withWorkpiece)
    {
        var machine = GeneralXyzabcMachineTool.CreateFromChainCode(
            $"{Rail(StringTable.CachedText166(), StringTable.CachedText153(), X, StringTable.CachedText140())};" +
            $"{Rail(StringTable.CachedText166(), StringTable.CachedText154(), StringTable.CachedText151(), StringTable.CachedText142())}");
        // The table solid is 400 by 400, 20 deep, with its top face at z 0, attached to the anchor
        // the code X names.
        machine.AnchorToSolid[machine.CodeToAnc[X]] = new Solid(new Box3d(new vec3d_t(-200, -200, -20), new vec3d_t(200, 200, 0)));
        var fixture = Fixture.CreateDefault();
        fixture.Geom = new Box3d(new vec3d_t(-50, -50, 0), new vec3d_t(50, 50, 40));
        // The workpiece mount sits 40 above the fixture's geometry anchor, level with the top of
        // the 40 high fixture box, so a workpiece placed there spans z 40 to 70.
        Branch.Get(fixture.GeomAnchor, fixture.WorkpieceMount).Transformer = new StaticTranslation(0, 0, 40);
        var setup = new SetupEquipment
        {
            MachiningChain = machine,
            Fixture = fixture,
            MachiningTool = new MillingTool
            {
                Holder = new CylindroidHolder(new Cylindroid([new PairZr(0, 20), new PairZr(40, 20)])),
                Cutter = new MillingCutter { ShaperProfile = new AptProfile { Apt = new GeneralApt(10, 0, 5, GeneralApt.SelfAgreeingRz_mm(5, 0, 0), 0, 0, 50) } },
                ExposedCutterHeight_mm = 60,
            },
            AmbientTemperature_C = 22,
        };
        // BuildSetup(false) leaves Workpiece unset; the first test uses this to check that
        // materialising still succeeds but no program position exists.
        if (withWorkpiece)
        {
            var workpiece = Workpiece.CreateDefault();
            workpiece.InitGeom = new Box3d(new vec3d_t(-30, -30, 0), new vec3d_t(30, 30, 30));
            setup.Workpiece = workpiece;
        }
        setup.CoolantHeatCondition.CoolantTemperature_C = 18;
        return setup;
    }

    // An empty text and no text are written alike.
    static string Text(XElement e)
    {
        // XElement writes an element with IsEmpty as a self-closing tag but one whose Value is ""
        // as an open and close pair; setting Value to "" gives every empty element the second
        // form, so two saves compare equal as text.
        foreach (var d in e.DescendantsAndSelf().Where(d => d.IsEmpty)) d.Value = "";
        return e.ToString();
    }

    static MachiningEquipment Materialise(SetupEquipment setup)
    {
        // Registering here lets each test materialise without registering first.
        SetupEquipment.Reg();
        return setup.MaterialiseMachiningEquipment(null, null);
    }

    [Fact]
    public void SetUpSavesReloadsAndMaterialises()
    {
        SetupEquipment.Reg();
        var xml = BuildSetup(true).MakeXmlSource(null, null, false);
        var loaded = XFactory.Gen<SetupEquipment>(XElement.Parse(xml.ToString()), null, null);
        Assert.Equal(Text(xml), Text(loaded.MakeXmlSource(null, null, false)));

        var equipment = Materialise(loaded);
        // AuthoredFace refers to the very set-up object the equipment was made from, checked by
        // reference.
        Assert.Same(loaded, equipment.AuthoredFace);
        Assert.Equal(22, equipment.AmbientTemperature_C, 9);
        Assert.Equal(18, equipment.CoolantHeatCondition.CoolantTemperature_C, 9);
        ((IXyzabcAxes)equipment.MachiningChain).SetMc(0, 0, 200);
        // Tip at z 100 on the table; the program zero is the workpiece bottom, on the fixture top (z 40).
        var cl = equipment.GetProgramCl().Value;
        // The expected point follows from the comment above: the tip at 100 less the program zero
        // at 40 gives z 60.
        Assert.True((cl.Point - new vec3d_t(0, 0, 60)).Length < 1e-9, cl.Point.ToString());

        // A set-up without a workpiece materialises too, but has no program position.
        var bare = Materialise(XFactory.Gen<SetupEquipment>(BuildSetup(false).MakeXmlSource(null, null, false), null, null));
        Assert.Null(bare.Workpiece);
        Assert.Null(bare.GetProgramCl());
    }

    [Fact]
    public void DetectFindsTheToolInTheFixtureOrTable()
    {
        var equipment = Materialise(BuildSetup(true));
        var axes = (IXyzabcAxes)equipment.MachiningChain;
        // Writes each collided pair as "KeyA/KeyB" so expectations can be given as exact string
        // arrays.
        string[] Collided(MechCollisionResult r) => r.CollisionIndexPairList
            .Where(p => p.CollisionFlag == CollisionFlag.Collided).Select(p => $"{p.IndexA.Key}/{p.IndexB.Key}").ToArray();

        axes.SetMc(40, 0, 200);
        var clear = equipment.Detect(false);
        Assert.Equal(CollisionFlag.False, clear.PrimaryCollisionFlag);
        Assert.Contains(clear.CollisionIndexPairList, p => p.IndexA.Key == X && p.IndexB.Key == nameof(EquipmentMember.ToolCollidable) && p.CollisionFlag == CollisionFlag.False);

        // At Z 130 the tip is at z 30, below the fixture top at 40; at X 40 the cutter of radius 5
        // spans 35 to 45, inside the fixture's 50 half-width but clear of the workpiece's 30, so
        // only the fixture's mount pair collides.
        axes.SetMc(40, 0, 130);
        var fixtureHit = equipment.Detect(false);
        Assert.Equal(CollisionFlag.True, fixtureHit.PrimaryCollisionFlag);
        Assert.Equal([$"{nameof(EquipmentMember.WorkpieceMount)}/{nameof(EquipmentMember.ToolCollidable)}"], Collided(fixtureHit));
        Assert.True(MachiningEquipment.IsHardPair(fixtureHit.CollisionIndexPairList.Single(p => p.CollisionFlag == CollisionFlag.True)));

        // At X 100 both cutter and holder (radius 20, so 80 to 120) lie beyond the fixture's edge
        // at 50, and at Z 95 the tip at z -5 dips into the table solid.
        axes.SetMc(100, 0, 95);
        Assert.Equal([$"{X}/{nameof(EquipmentMember.ToolCollidable)}"], Collided(equipment.Detect(false)));

        // Over the workpiece the cutter cuts; only with the spindle standing still is it a collision.
        axes.SetMc(0, 0, 150);
        Assert.Equal(CollisionFlag.False, equipment.Detect(false).PrimaryCollisionFlag);
        Assert.Equal([$"{nameof(EquipmentMember.WorkpieceCollidable)}/{nameof(EquipmentMember.ToolCollidable)}"], Collided(equipment.Detect(true)));
    }

    /// <summary>
    /// Gives a quantity only for the key "Force"; any other key yields NaN.
    /// </summary>
    class Step(double force) : IGetQuantityByKey
    {
        public double GetQuantityByKey(string key) => key == "Force" ? force : double.NaN;
    }

    [Fact]
    public void ColourGuideColoursStepsAndRoundTrips()
    {
        DictionaryColorGuide.Reg();
        var guide = new DictionaryColorGuide();
        // The range 0 to 100 maps 100 to red (1, 0, 0) and 0 to blue (0, 0, 1), as the checks
        // below show.
        guide.KeyToColorGuide["Force"] = new QuantityColorGuide("Force", new RangeColorRule(0, 100));
        guide.SelectedKey = "Force";
        // The colours are checked on the copy read back through XFactory as IColorGuide, not on
        // the guide built here.
        var loaded = XFactory.Gen<IColorGuide>(XElement.Parse(guide.MakeXmlSource(null, null, false).ToString()), null, null, false, [null]);

        Assert.True(loaded.TryGetRgb(new Step(100), out var high));
        Assert.Equal(new vec3d_t(1, 0, 0), high);
        Assert.True(loaded.TryGetRgbWithPriority(new Step(0), out var low, out var priority));
        Assert.Equal(new vec3d_t(0, 0, 1), low);
        Assert.Equal(0, priority);
        // A step without quantities gets the no-value colour.
        Assert.True(loaded.TryGetRgb(new object(), out var none));
        Assert.Equal(ColorUtil.NoValueGreen, none);
    }
}
