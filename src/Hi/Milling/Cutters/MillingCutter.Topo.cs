using Hi.Collision;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Resolution;
using Hi.NcMech.Solids;
using Hi.NcMech.Topo;
using NormeTo;
using TalvoVan.Topo;

namespace Hi.Milling.Cutters;

/// <summary>
/// The cutter's anchors and bodies: the tip, the mount <see cref="ExposedHeight_mm"/> above it where a holder takes
/// the cutter, and at the tip the fluted solid and the shank solid.
/// </summary>
public partial class MillingCutter : ICutter, IDisplayee
{
    Asmb selfAsmb;
    Anchor fletchMount;
    Branch mountToTip;
    StlSourceTopoBrick shaperBrick, strutBrick;
    PolarResolution2d shaperResolution, strutResolution;

    partial void InitTopo()
    {
        selfAsmb = new Asmb(XName);
        fletchMount = new Anchor(selfAsmb, nameof(GetFletchMount));
        CutterTip = new Anchor(selfAsmb, nameof(CutterTip));
        mountToTip = new Branch(fletchMount, CutterTip, new StaticTranslation());
        shaperBrick = new StlSourceTopoBrick(CutterTip);
        strutBrick = new StlSourceTopoBrick(CutterTip);
    }

    public bool IsSpinningCutter => true;
    public Anchor CutterTip { get; private set; }
    public ITopoBrick ShaperTopoBrick => shaperBrick;
    public ITopoBrick StrutTopoBrick => strutBrick;
    public Asmb GetAsmb() => selfAsmb;
    public Anchor GetAnchor() => CutterTip;
    public Anchor GetFletchMount() => fletchMount;
    public string CollidableName => XName;

    /// <summary>Meshes the fluted solid at <paramref name="resolution"/>.</summary>
    public void SetShaperStlResolution(PolarResolution2d resolution)
    {
        shaperResolution = resolution;
        shaperBrick.SetSolid(new Solid(shaperBrick.GetSolid().Geom, resolution));
        sweptable = null;
    }

    /// <summary>Meshes the shank solid at <paramref name="resolution"/> when <paramref name="followResolution"/>, else at its default.</summary>
    public void SetStrutStlResolution(PolarResolution2d resolution, bool followResolution = true)
    {
        strutResolution = followResolution ? resolution : null;
        strutBrick.SetSolid(new Solid(strutBrick.GetSolid().Geom, strutResolution));
    }

    Sweptable sweptable;
    /// <summary>The fluted body, meshed at the shaper resolution, ready to sweep.</summary>
    public Sweptable GetSweptable(double fractionTolerance)
    {
        if (sweptable is { } s && s.FractionTolerance_mm == fractionTolerance) return s;
        var stl = ShaperProfile?.GenStl(shaperResolution);
        return sweptable = stl == null ? null : new Sweptable(stl, fractionTolerance);
    }

    /// <summary>Moves the mount to the exposed height and remeshes the solids from the profiles.</summary>
    partial void ClearTopoCache()
    {
        sweptable = null;
        if (mountToTip == null) return;
        mountToTip.Transformer = new StaticTranslation(0, 0, -ExposedHeight_mm);
        var zrs = GetZrList();
        shaperBrick.GetSolid().Geom = zrs == null ? null : new Cylindroid([.. zrs]);
        var shank = GetShankSectionZrList();
        strutBrick.GetSolid().Geom = shank.Count > 1 ? new Cylindroid([.. shank]) : UpperBeamGeom;
    }

    public IAnchoredCollidableNode GetAnchoredCollidableNode() => this;

    public List<IAnchoredCollidableNode> GetAnchoredCollidables()
        => [shaperBrick.GetAnchoredCollidableNode(), strutBrick.GetAnchoredCollidableNode()];

    public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
        => [new AnchoredDisplayee(CutterTip, shaperBrick), new AnchoredDisplayee(CutterTip, strutBrick)];

    public void Display(Bind bind) => TopoDisplayeeUtil.Display(this, bind);

    /// <summary>Draws the fluted solid, with <paramref name="strut"/> in place of the shank.</summary>
    public void DisplayWithStrut(Bind bind, IDisplayee strut)
    {
        shaperBrick.Display(bind);
        strut?.Display(bind);
    }

    public void ExpandToBox3d(ref box3d_t dst) => TopoDisplayeeUtil.ExpandToBox3d(this, ref dst);

    public void Dispose()
    {
        shaperBrick.Dispose();
        strutBrick.Dispose();
        GC.SuppressFinalize(this);
    }
}
