using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Milling.Apts;
using Hi.Milling.FluteContours;
using Hi.Milling.FluteContours.WcsFluteContours;
using Hi.MillingForces.Fittings;
using Hi.Physics;

namespace Hi.Milling.Cutters;

/// <summary>
/// A milling cutter in its own frame: tip at the origin, axis along +Z.
/// The fluted part spins <see cref="ShaperProfile"/>; the shank above it is <see cref="UpperBeamGeom"/>.
/// The beam that bends under the cutting force is <see cref="InnerBeamProfile"/> along the flutes and the shank above,
/// clamped at <see cref="ExposedHeight_mm"/>.
/// </summary>
public partial class MillingCutter : IGetZrList, IMakeXmlSource, INameNote, IGetFluteNum, IClearCache
{
    /// <summary>Angle step of arcs in generated profiles.</summary>
    public static readonly double DefaultAngleResolution_rad = MathUtil.ToRad(5);

    /// <summary>Slice length of the beam-compliance integration.</summary>
    public const double BeamSliceResolution_mm = 0.1;

    public static string XName => nameof(MillingCutter);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        AptProfile.Reg(factory);
        ConstRatioProfile.Reg(factory);
        CustomSpinningProfile.Reg(factory);
        FluteDependentAreaEquivalentRatioProfile.Reg(factory);
        UniformFluting.Reg(factory);
        FreeFluting.Reg(factory);
        CutterMaterial.Reg(factory);
        StructureMaterial.Reg(factory);
        ThermalLayer1D.Reg(factory);
        ExtendedCylinder.Reg(factory);
        StlFile.Reg(factory);
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new MillingCutter(src, baseDirectory, relFile, progress));
    }

    public enum IntegralModeEnum
    {
        /// <summary>Flutes and shank are one body.</summary>
        Integral,
        /// <summary>Inserts of the flute material sit at the end of a shank.</summary>
        InsertEnd,
    }

    /// <summary>A flat end mill of diameter 10, flute height 20 and two 30° helical flutes, on a shank to 60.</summary>
    public MillingCutter()
    {
        InitTopo();
        ShaperProfile = new AptProfile { Apt = new GeneralApt(10, 0, 5, 0, 0, 0, 20) };
        InnerBeamProfile = new FluteDependentAreaEquivalentRatioProfile();
        UpperBeamGeom = new ExtendedCylinder(new Cylindroid([]), 60);
        Fluting = new UniformFluting
        {
            TrackNum = 2,
            BaselineOneContour = new FluteContour(
                new HelicalEdgeContour(this, false, MathUtil.ToRad(30), MathUtil.ToRad(8)),
                new HelicalEdgeContour(this, true, MathUtil.ToRad(30), MathUtil.ToRad(8)), 0),
        };
        FluteMaterial = CutterMaterial.WC_Co6_800nm;
        ShankMaterial = FluteMaterial;
    }

    public MillingCutter(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress) : this()
    {
        this.SetNameNote(src);
        var dir = baseDirectory;
        object[] res = [this];
        ShaperProfile = XFactory.GenByChild<IShaperProfile>(src.Element(nameof(ShaperProfile)), dir, progress, true, res);
        InnerBeamProfile = XFactory.GenByChild<IShaperProfile>(src.Element(nameof(InnerBeamProfile)), dir, progress, true, res);
        Fluting = XFactory.GenByChild<IFluting>(src.Element(nameof(Fluting)), dir, progress, true, res);
        UpperBeamGeom = XFactory.GenByChild<IGetStl>(src.Element(nameof(UpperBeamGeom)), dir, progress, true, res);
        FluteMaterial = XFactory.GenByChild<CutterMaterial>(src.Element(nameof(FluteMaterial)), dir, out var fluteFile, progress, true);
        FluteMaterialFile = fluteFile;
        ShankMaterial = XFactory.GenByChild<IStructureMaterial>(src.Element(nameof(ShankMaterial)), dir, out var shankFile, progress, true);
        ShankMaterialFile = shankFile;
        CoatingLayerList = XFactory.GenListSkippingUnloadable<ThermalLayer1D>(src.Element(nameof(CoatingLayerList))?.Elements() ?? [], dir, progress);
        IntegralMode = Enum.Parse<IntegralModeEnum>(src.Element(nameof(IntegralMode))?.Value ?? nameof(IntegralModeEnum.Integral));
        InsertThickness_mm = XmlDoubleUtil.Original(src, nameof(InsertThickness_mm), InsertThickness_mm);
        SumInsertMass_g = XmlDoubleUtil.Original(src, nameof(SumInsertMass_g), SumInsertMass_g);
        HoneRadius_um = XmlDoubleUtil.Original(src, nameof(HoneRadius_um), HoneRadius_um);
        ReliefAngle_rad = XmlDoubleUtil.Original(src, nameof(ReliefAngle_rad), ReliefAngle_rad);
        ExposedHeight_mm = XmlDoubleUtil.Original(src, nameof(ExposedHeight_mm), ExposedHeight_mm);
        ShankMassAssignmentMode = Enum.Parse<ShankMassAssignmentModeEnum>(src.Element(nameof(ShankMassAssignmentMode))?.Value ?? nameof(ShankMassAssignmentModeEnum.Estimated));
        ShankMass_g = XmlDoubleUtil.Original(src, nameof(ShankMass_g), ShankMass_g);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var dir = baseDirectory;
        XElement Child(string name, object o) => o is IMakeXmlSource m ? new XElement(name, m.MakeXmlSource(dir, null, exhibitionOnly)) : null;
        return new XElement(XName, this.GetNameNoteXElementList(),
            Child(nameof(ShaperProfile), ShaperProfile),
            Child(nameof(InnerBeamProfile), InnerBeamProfile),
            Child(nameof(Fluting), Fluting),
            Child(nameof(UpperBeamGeom), UpperBeamGeom),
            FluteMaterial == null ? null : new XElement(nameof(FluteMaterial), XmlUtil.MakeXmlSourceToFileRef(FluteMaterial, dir, FluteMaterialFile, exhibitionOnly)),
            ShankMaterial == null ? null : new XElement(nameof(ShankMaterial), XmlUtil.MakeXmlSourceToFileRef(ShankMaterial, dir, ShankMaterialFile, exhibitionOnly)),
            new XElement(nameof(CoatingLayerList), CoatingLayerList.Select(d => d.MakeXmlSource(dir, null, exhibitionOnly))),
            new XElement(nameof(IntegralMode), IntegralMode),
            new XElement(nameof(InsertThickness_mm), InsertThickness_mm),
            new XElement(nameof(SumInsertMass_g), SumInsertMass_g),
            new XElement(nameof(HoneRadius_um), HoneRadius_um),
            new XElement(nameof(ReliefAngle_rad), ReliefAngle_rad),
            new XElement(nameof(ExposedHeight_mm), ExposedHeight_mm),
            new XElement(nameof(ShankMassAssignmentMode), ShankMassAssignmentMode),
            new XElement(nameof(ShankMass_g), ShankMass_g));
    }

    public string Name { get; set; }
    public string Note { get; set; }

    IShaperProfile shaperProfile;
    /// <summary>Profile of the fluted part from the tip to the flute height.</summary>
    public IShaperProfile ShaperProfile
    {
        get => shaperProfile;
        set { shaperProfile = value; ClearCache(); }
    }

    /// <summary>Whether the shaper profile is an APT profile whose parameters give no realisable cutter.</summary>
    public bool ShaperProfileRefusesGeometry => ShaperProfile is AptProfile { RefusesGeometry: true };

    IShaperProfile innerBeamProfile;
    /// <summary>Profile of the beam core along the flutes; a profile with sources follows this cutter's profile and flute number.</summary>
    public IShaperProfile InnerBeamProfile
    {
        get => innerBeamProfile;
        set
        {
            innerBeamProfile = value;
            if (value is IZrListSourceProperty z) z.ZrListSource = () => this;
            if (value is IFluteNumSourceProperty f) f.FluteNumSource = GetFluteNum;
            ClearCache();
        }
    }

    IFluting fluting;
    public IFluting Fluting
    {
        get => fluting;
        set { fluting = value; ClearCache(); }
    }

    IGetStl upperBeamGeom;
    /// <summary>The shank above the flutes. An <see cref="ExtendedCylinder"/> continues the flute head's radius up to its full length.</summary>
    public IGetStl UpperBeamGeom
    {
        get => upperBeamGeom;
        set { upperBeamGeom = value; ClearCache(); }
    }

    public CutterMaterial FluteMaterial { get; set; }
    /// <summary>File the flute material was read from, or null when inline.</summary>
    public string FluteMaterialFile { get; set; }
    public IStructureMaterial ShankMaterial { get; set; }
    public string ShankMaterialFile { get; set; }
    /// <summary>Coating layers from the surface inward.</summary>
    public List<ThermalLayer1D> CoatingLayerList { get; set; } = [];
    public IntegralModeEnum IntegralMode { get; set; }
    public double InsertThickness_mm { get; set; } = double.NaN;
    public double SumInsertMass_g { get; set; } = double.NaN;
    /// <summary>Edge hone radius (μm).</summary>
    public double HoneRadius_um { get; set; } = 5;
    public double ReliefAngle_rad { get; set; } = MathUtil.ToRad(10);

    double exposedHeight_mm = 30;
    /// <summary>Length out of the holder, where the beam is clamped.</summary>
    public double ExposedHeight_mm
    {
        get => exposedHeight_mm;
        set { exposedHeight_mm = value; ClearCache(); }
    }

    /// <summary>The outermost coating, else the flute material.</summary>
    public CutterMaterial SurfaceMaterial => CoatingLayerList?.FirstOrDefault()?.Material as CutterMaterial ?? FluteMaterial;

    /// <summary>Material of the bending beam: the shank for insert cutters, else the flutes.</summary>
    public IStructureMaterial BeamMaterial => IntegralMode == IntegralModeEnum.InsertEnd ? ShankMaterial : FluteMaterial;

    public bool AnyThermalMaterialNotGiven =>
        FluteMaterial is not { HasThermalConstants: true } || ShankMaterial is not { HasThermalConstants: true }
        || CoatingLayerList.Any(d => d.Material is not { HasThermalConstants: true });

    public int GetFluteNum() => Fluting?.GetFluteNum() ?? 0;

    /// <summary>The profile of the fluted part, host of the flute edges and of the inner beam.</summary>
    public List<PairZr> GetZrList() => ShaperProfile?.GetZrList();

    /// <summary>Twice the largest radius of the fluted part.</summary>
    public double EffectiveCuttingDiameter_mm => GetZrList() is { Count: > 0 } zrs ? 2 * zrs.Max(d => d.R) : double.NaN;

    /// <summary>Height of the top of the cutter.</summary>
    public double FullHeight_mm => GetOuterZrList().Select(d => d.Z).DefaultIfEmpty(double.NaN).Max();

    /// <summary>Profile of the shank: an <see cref="ExtendedCylinder"/> continues the flute head, other geometries give their own.</summary>
    public List<PairZr> GetShankSectionZrList()
    {
        if (UpperBeamGeom is ExtendedCylinder e && GetZrList()?.LastOrDefault() is { } head)
            return e.FullLength > head.Z ? [new(head.Z, head.R), new(e.FullLength, head.R)] : [];
        return UpperBeamGeom == null ? [] : PairZrUtil.GetZrList(UpperBeamGeom) ?? [];
    }

    /// <summary>Outer profile: the fluted part, then the shank above it.</summary>
    List<PairZr> GetOuterZrList() => Join(GetZrList(), GetShankSectionZrList());

    /// <summary>Outer profile up to <paramref name="height_mm"/>.</summary>
    public List<PairZr> GetZrListUpToHeight(double height_mm) => GetZrListUpToHeight(GetOuterZrList(), height_mm);

    /// <summary>The part of <paramref name="zrs"/> at or below <paramref name="height_mm"/>, ending on that height where the list crosses it.</summary>
    public static List<PairZr> GetZrListUpToHeight(List<PairZr> zrs, double height_mm)
    {
        if (zrs == null) return null;
        var r = new List<PairZr>();
        for (int i = 0; i < zrs.Count; i++)
        {
            var p = zrs[i];
            if (p.Z <= height_mm) { r.Add(p); continue; }
            if (i > 0 && zrs[i - 1].Z < height_mm)
                r.Add(new(height_mm, MathUtil.Interpolate(zrs[i - 1].R, p.R, MathUtil.GetInterpolationRatio(zrs[i - 1].Z, p.Z, height_mm))));
            break;
        }
        return r;
    }

    static List<PairZr> Join(List<PairZr> lower, List<PairZr> upper)
    {
        var r = new List<PairZr>(lower ?? []);
        double top = r.Count > 0 ? r[^1].Z : double.NegativeInfinity;
        r.AddRange(upper.Where(d => d.Z > top));
        return r;
    }

    CutterBeamCompliance beamCompliance;
    /// <summary>Compliance of the beam: the inner beam along the flutes and the shank above, clamped at the exposed height.</summary>
    public CutterBeamCompliance GetBeamCompliance()
    {
        if (beamCompliance != null) return beamCompliance;
        var beam = GetZrListUpToHeight(Join(InnerBeamProfile?.GetZrList(), GetShankSectionZrList()), ExposedHeight_mm);
        if (beam == null || beam.Count < 2 || BeamMaterial == null) return null;
        return beamCompliance = CutterBeamCompliance.Build(beam, BeamMaterial.ElasticModulus_GPa, BeamSliceResolution_mm, false);
    }

    /// <summary>Mean radial rake angle over the points of all flute edges.</summary>
    public double GetMeanSpanAngle()
    {
        var angles = (Fluting?.GetFluteContourList() ?? [])
            .SelectMany(d => new[] { d.BaseSideContour, d.BaseBottomContour })
            .SelectMany(d => d?.GetSpanContourPosList() ?? [])
            .Select(d => d.RadialAngle_rad).ToList();
        return angles.Count == 0 ? double.NaN : angles.Average();
    }

    /// <summary>
    /// Smallest chip the rounded edge cuts rather than ploughs: r_e·(1 - cos(π/4 - β/2)) with the friction angle
    /// β = atan(μ) of the surface material. The value depends on the cutter only, whatever <paramref name="para"/>.
    /// </summary>
    public double GetMinimumUncutChipThickness_mm(ICuttingPara para)
    {
        double mu = SurfaceMaterial?.FrictionCoefficient ?? CoatingMaterial.DefaultFrictionCoefficient;
        return HoneRadius_um * 1e-3 * (1 - Math.Cos(Math.PI / 4 - Math.Atan(mu) / 2));
    }

    /// <summary>Conduction layers of the flutes from the surface: the coatings, then the flute material to the axis.</summary>
    public List<ThermalLayer1D> GetFluteThermalLayerList()
    {
        var r = new List<ThermalLayer1D>(CoatingLayerList);
        double rest = EffectiveCuttingDiameter_mm / 2 - r.Sum(d => d.Length_mm);
        if (FluteMaterial != null && rest > 0) r.Add(new ThermalLayer1D(FluteMaterial, rest));
        return r;
    }

    /// <summary>The shank as one conduction layer from its surface to the axis.</summary>
    public List<ThermalLayer1D> GetShankThermalLayerList()
    {
        double r = GetShankSectionZrList().Select(d => d.R).DefaultIfEmpty(0).Max();
        return ShankMaterial == null || r <= 0 ? [] : [new ThermalLayer1D(ShankMaterial, r)];
    }

    int cacheVersion;
    /// <summary>Counts the cache clearings, so a viewer can tell the cutter changed.</summary>
    public int ReadCacheVersion() => Volatile.Read(ref cacheVersion);

    public void ClearCache()
    {
        beamCompliance = null;
        ShaperProfile?.ClearCache();
        InnerBeamProfile?.ClearCache();
        Fluting?.ClearCache();
        ClearTopoCache();
        Interlocked.Increment(ref cacheVersion);
    }

    partial void InitTopo();
    partial void ClearTopoCache();

    public object Duplicate(params object[] res)
    {
        var r = new MillingCutter
        {
            Name = Name, Note = Note,
            ShaperProfile = ShaperProfile?.Duplicate(res) as IShaperProfile,
            InnerBeamProfile = InnerBeamProfile?.Duplicate(res) as IShaperProfile,
            UpperBeamGeom = UpperBeamGeom?.TryDuplicate(res),
            FluteMaterial = FluteMaterial, FluteMaterialFile = FluteMaterialFile,
            ShankMaterial = ShankMaterial, ShankMaterialFile = ShankMaterialFile,
            CoatingLayerList = [.. CoatingLayerList],
            IntegralMode = IntegralMode, InsertThickness_mm = InsertThickness_mm, SumInsertMass_g = SumInsertMass_g,
            HoneRadius_um = HoneRadius_um, ReliefAngle_rad = ReliefAngle_rad, ExposedHeight_mm = ExposedHeight_mm,
            ShankMassAssignmentMode = ShankMassAssignmentMode, ShankMass_g = ShankMass_g,
        };
        r.Fluting = Fluting?.Duplicate(r);
        return r;
    }
}
