/*
 * Defines a cutter made of two meshes, a strut and a shaper, each held in a topo brick hung on the
 * cutter tip, and reads it from or writes it to XML through the factory. The parameterless
 * constructor builds an assembly of three anchors: the geometry anchor, the tip and the holder
 * mount. Branches join them, and the mount sits at a translation from the geometry anchor.
 * Geometry reaches the bricks' solids only through the StrutGeom and ShaperGeom setters, so the
 * anchors and bricks must exist first. ClearCache drops cached solid data and the swept shape, and
 * can lift the holder mount to the top of both meshes.
 */
using App.Localization;
using Hi.Collision;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Resolution;
using TalvoVan.Topo;
using Hi.NcMech.Solids;
using Hi.NcMech.Topo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;

namespace NormeTo;

[DisplayName("Freeform Remover")]
public class FreeformRemover : ICutter, ITopo, IGetFletchMount, IMakeXmlSource
{
    /// <summary>
    /// Maps both element names to the same generator and registers the geometry types that child
    /// elements may use. TryAdd leaves an entry that is already present unchanged, so repeated
    /// calls keep earlier registrations.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(XName, new XFactory.XGeneratorDelegate((src, baseDir, file, progress, res) => new FreeformRemover(src, baseDir, file, progress, res)));
        factory.Generators.TryAdd(StringTable.asN(), new XFactory.XGeneratorDelegate((src, baseDir, file, progress, res) => new FreeformRemover(src, baseDir, file, progress, res)));
        Solid.Reg(factory);
        StlFile.Reg(factory);
        Cylindroid.Reg(factory);
        Box3d.Reg(factory);
    }
    public static string XName => StringTable.asn();

    /// <summary>
    /// Chains to the parameterless constructor first, because the geometry setters below write
    /// through the bricks' solids. The resource directory replaces the base directory only when the
    /// attribute carries the expected value. bool.Parse throws on text other than true or false. If
    /// both strut elements are present, the later one wins, and the shaper element is required.
    /// </summary>
    public FreeformRemover(XElement src, string baseDirectory, string relFile, IProgress<Common.Messages.IMessage>? progress, object[]? res) : this()
    {
        XmlUtil.SetNameNote(this, src);
        var grBaseDir = baseDirectory;
        if (src.Attribute(StringTable.arw())?.Value == StringTable.Xm())
            grBaseDir = PathUtil.GetResourceDirectory(baseDirectory, relFile, StringTable.CachedText128());
        if (src.Element(StringTable.asO()) is { } des)
            IsSpinningCutter = bool.Parse(des.Value);
        if (src.Element(StringTable.aso()) is { } ges)
            StrutGeom = XFactory.GenByChild<IGetStl>(ges, grBaseDir, progress, true, res);
        if (src.Element(StringTable.aSs()) is { } cks)
            StrutGeom = XFactory.GenByChild<IGetStl>(cks, grBaseDir, progress, true, res);
        ShaperGeom = XFactory.GenByChild<IGetStl>(src.Element(StringTable.asP())!, grBaseDir, progress, true, res);
    }
    /// <summary>
    /// Writes the attribute, the name and note, the spin flag and both geometries, with child paths
    /// resolved against the resource directory. A geometry that can't make its own XML leaves its
    /// element empty.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string? relFile, bool exhibitionOnly)
    {
        string grBaseDir = PathUtil.GetResourceDirectory(baseDirectory, relFile, StringTable.CachedText128());
        return new XElement(XName,
          new XAttribute(StringTable.arw(), true),
          XmlUtil.GetNameNoteXElementList(this),
          new XElement(StringTable.asO(), IsSpinningCutter),
          new XElement(StringTable.aso(), (StrutGeom as IMakeXmlSource)?.MakeXmlSource(grBaseDir, null, exhibitionOnly)),
          new XElement(StringTable.asP(), (ShaperGeom as IMakeXmlSource)?.MakeXmlSource(grBaseDir, null, exhibitionOnly)));
    }
    /// <summary>
    /// Owns the three anchors created in the constructor, and GetAsmb returns it.
    /// </summary>
    private readonly Asmb _selfAsmb = new(XName);

    /// <summary>
    /// Defaults to true, so ClearCache lifts the holder mount unless a caller turns this off.
    /// </summary>
    private bool _keepHolderMountOnTop = true;


    public FreeformRemover()
    {
        FletchMount = new Anchor(_selfAsmb, StringTable.asp());

        CutterTip = new Anchor(_selfAsmb, StringTable.aSn());
        GeomAnchor = new Anchor(_selfAsmb, StringTable.aRV());

        // Both bricks hang on the tip anchor, so the strut and the shaper move together with it.
        _strutSolid = new StlSourceTopoBrick(CutterTip);
        _shaperSolid = new StlSourceTopoBrick(CutterTip);

        // The mount is reached from the geometry anchor through a translation that ClearCache
        // replaces. The second branch links the geometry anchor to the tip without a transformer
        // argument and isn't stored.
        GeomToHolderBranch = new Branch(GeomAnchor, FletchMount, new StaticTranslation());
        _ = new Branch(GeomAnchor, CutterTip);
    }
    public string Name { get; set; } = null!;
    public string? Note { get; set; }
    public bool IsSpinningCutter { get; set; }

    private Anchor FletchMount { get; }
    #region CutterTip
    public Anchor CutterTip { get; }
    #endregion
    #region GeomAnchor
    public Anchor GeomAnchor { get; }
    #endregion
    #region GeomToHolderBranch
    public Branch GeomToHolderBranch { get; }
    #endregion
    public ITransformer GeomToHolderTransformer
    {
        get => GeomToHolderBranch.Transformer;
        set
        {
            // Skips the write when the same transformer is set again.
            if (GeomToHolderBranch.Transformer == value)
                return;
            GeomToHolderBranch.Transformer = value;
        }
    }
    #region StrutGeom
    public IGetStl? StrutGeom
    {
        get => (_strutSolid.GetSolid()?.GetSourceGeom());
        set
        {
            // When the brick has no solid, the new value is dropped and the getter keeps returning
            // null.
            if (_strutSolid.GetSolid() is { } solid)
                InvokeUtil.SelfInvoke(solid, s => s.Geom = value);
        }
    }
    #endregion
    #region ShaperGeom
    public IGetStl? ShaperGeom
    {
        get => _shaperSolid.GetSolid()?.GetSourceGeom();
        set
        {
            if (_shaperSolid.GetSolid() is { } solid)
                InvokeUtil.SelfInvoke(solid, s => s.Geom = value);
        }
    }
    #endregion
    #region StrutSolid
    private readonly StlSourceTopoBrick _strutSolid;
    public ITopoBrick StrutTopoBrick => _strutSolid;
    #endregion
    #region ShaperSolid
    private readonly StlSourceTopoBrick _shaperSolid;
    public ITopoBrick ShaperTopoBrick => _shaperSolid;
    #endregion
    #region AbstractNote
    /// <summary>
    /// Appends the Z extent of the whole cutter's bounding box, so a cutter spanning Z 0 to 42
    /// yields the prefix followed by 42.
    /// </summary>
    public string? AbstractNote => $"{StringTable.asQ()}{GeomUtil.GetBox3d(this).Dim.Z}";
    #endregion
    #region CollidableName
    public string CollidableName => XName;
    #endregion
    #region Display
    public void Display(Bind bind) => TopoDisplayeeUtil.Display(this, bind);
    #endregion
    #region ExpandToBox3d
    public void ExpandToBox3d(ref box3d_t dst) => TopoDisplayeeUtil.ExpandToBox3d(this, ref dst);
    #endregion
    #region Duplicate
    public object Duplicate(params object[]? res)
    {
        // The copy gets fresh anchors and bricks from the parameterless constructor plus
        // duplicated geometries. Note and the holder transformer are not set here.
        FreeformRemover cutter = new()
        {
            Name = Name,
            IsSpinningCutter = IsSpinningCutter,
            KeepHolderMountOnTop = KeepHolderMountOnTop,
            StrutGeom = StrutGeom?.TryDuplicate(res),
            ShaperGeom = ShaperGeom?.TryDuplicate(res),
        };
        return cutter;
    }
    #endregion
    #region GetAnchoredCollidableNode
    public IAnchoredCollidableNode GetAnchoredCollidableNode() => this;

    public List<IAnchoredCollidableNode?>? GetAnchoredCollidables()
    {
        // Lists the shaper first, then the strut.
        return [((IAnchoredCollidableBased)ShaperTopoBrick)?.GetAnchoredCollidableNode(),
                ((IAnchoredCollidableBased)StrutTopoBrick)?.GetAnchoredCollidableNode()];
    }
    #endregion
    #region GetAnchoredDisplayeeList
    public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
    {
        List<IAnchoredDisplayee> aaniList =
        [
            GetShaperDisplayee(),
            GetStrutAnchoredDisplayee(),
        ];
        return aaniList;
    }

    public IAnchoredDisplayee GetShaperDisplayee()
    {
        var cd = new FuncDisplayee(DisplayShaper, ExpandShaperToBox3d);
        return new AnchoredDisplayee(ShaperTopoBrick.GetAnchor()!, cd);
    }
    public AnchoredDisplayee GetStrutAnchoredDisplayee()
    {
        // Lowers lightness by 0.1 while drawing the strut and restores the color afterwards, so
        // the strut shows a shade darker than the shaper.
        var wd = new WrappedDisplayee(StrutTopoBrick, static (sd, bd) =>
        {
            bd.PushColorByHslOffset(0, 0, -0.1);
            sd.Display(bd);
            bd.PopColor();
        }, null);
        return new AnchoredDisplayee(StrutTopoBrick.GetAnchor()!, wd);
    }
    #endregion
    #region GetAsmb
    public Asmb GetAsmb() => _selfAsmb;
    #endregion
    #region GetFletchMount
    public Anchor GetFletchMount() => FletchMount;
    #endregion
    #region GetAnchor
    public Anchor? GetAnchor() => CutterTip;
    #endregion
    #region GetSweptable
    private Sweptable? Sweptable { get; set; }
    /// <summary>
    /// Returns the cached swept shape when one exists, so a different fractionTolerance has no
    /// effect until ClearCache runs. Otherwise it prefers generating the mesh at default resolution
    /// and falls back to GetStl. A null geometry or mesh yields null and caches nothing.
    /// </summary>
    public Sweptable? GetSweptable(double fractionTolerance)
    {
        if (Sweptable is { } sweptable)
            return sweptable;
        var shaperGeom = ShaperGeom;
        var stl = shaperGeom is IGenStl genStl ? genStl.GenStl((IPolarResolution2d?)null) : shaperGeom?.GetStl();
        if (stl is null)
            return null;
        sweptable = new(stl, fractionTolerance);
        Sweptable = sweptable;
        return sweptable;
    }
    #endregion
    #region ClearCache
    public void ClearCache()
    {
        _shaperSolid.GetSolid()?.ClearCache();
        _strutSolid.GetSolid()?.ClearCache();
        Sweptable = null;
        // Takes the higher top of the two meshes and lifts the mount there, counting a geometry
        // without a box as ReversedPoleBox. For example, a strut top at Z 80 and a shaper top at Z
        // 50 give a translation of (0, 0, 80).
        if (KeepHolderMountOnTop)
        {
            var znmx = double.Max(
                new box3d_t(new IExpandToBox3d[] { StrutGeom as IExpandToBox3d ?? box3d_t.ReversedPoleBox }).Max.Z,
                new box3d_t(new IExpandToBox3d[] { ShaperGeom as IExpandToBox3d ?? box3d_t.ReversedPoleBox }).Max.Z);
            GeomToHolderTransformer = new StaticTranslation(0, 0, znmx);
        }
    }
    #endregion
    #region KeepHolderMountOnTop
    public bool KeepHolderMountOnTop
    {
        get => _keepHolderMountOnTop;
        set => _keepHolderMountOnTop = value;
    }
    #endregion
    #region Dispose
    private bool _disposed;
    /// <summary>
    /// ClearCache runs before the bricks are disposed because it reads their solids. The flag makes
    /// repeated calls return at once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;
        if (disposing)
        {
            ClearCache();
            _shaperSolid.Dispose();
            _strutSolid.Dispose();
        }
        _disposed = true;
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
    #region Display
    /// <summary>
    /// Lets the geometry draw itself when it can, and otherwise draws through the brick.
    /// </summary>
    private void DisplayShaper(Bind bind)
    {
        if (ShaperGeom is IDisplayee d)
        {
            d.Display(bind);
            return;
        }
        ShaperTopoBrick?.Display(bind);
    }
    #endregion
    #region ExpandToBox3d
    /// <summary>
    /// Uses the same preference as DisplayShaper, here for the bounding box.
    /// </summary>
    private void ExpandShaperToBox3d(ref box3d_t box)
    {
        if (ShaperGeom is IExpandToBox3d e)
        {
            e.ExpandToBox3d(ref box);
            return;
        }
        ShaperTopoBrick?.ExpandToBox3d(ref box);
    }
    #endregion
}
