using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Milling.Cutters;
using Hi.Milling.FluteContours;
using Hi.NcMech.Holders;
using NormeTo;
using TalvoVan.Topo;

namespace Hi.Milling.MillingTools;

/// <summary>
/// A milling tool: a cutter in an optional holder, hung from the spindle mount. The spindle takes the holder at its
/// spindle mount, the holder takes the cutter at its cutter mount, and the cutter sticks out of it by
/// <see cref="ExposedCutterHeight_mm"/>; without a holder the spindle takes the cutter directly.
/// </summary>
public class MillingTool : IMachiningTool, INameNote
{
    public static string XName => nameof(MillingTool);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        MillingCutter.Reg(factory);
        CylindroidHolder.Reg(factory);
        FreeformHolder.Reg(factory);
        FreeformRemover.Reg(factory);
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new MillingTool(src, baseDirectory, progress));
    }

    readonly Asmb asmb = new(XName);
    readonly List<Branch> mounts = [];

    public MillingTool()
    {
        SpindleMount = new Anchor(asmb, nameof(SpindleMount));
        Cutter = new MillingCutter();
    }

    public MillingTool(XElement src, string baseDirectory, IProgress<IMessage> progress) : this()
    {
        this.SetNameNote(src);
        Holder = XFactory.GenByChild<IHolder>(src.Element(nameof(Holder)), baseDirectory, progress, true);
        Cutter = XFactory.GenByChild<ICutter>(src.Element(nameof(Cutter)), baseDirectory, progress, true);
        ExposedCutterHeight_mm = XmlDoubleUtil.Original(src, nameof(ExposedCutterHeight_mm), ExposedCutterHeight_mm);
        SetupAngle_rad = XmlDoubleUtil.Original(src, nameof(SetupAngle_rad), SetupAngle_rad);
        ObservationHeightFromToolTip = XmlDoubleUtil.Original(src, nameof(ObservationHeightFromToolTip), ObservationHeightFromToolTip);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, this.GetNameNoteXElementList(),
            Holder is IMakeXmlSource h ? new XElement(nameof(Holder), h.MakeXmlSource(baseDirectory, null, exhibitionOnly)) : null,
            Cutter is IMakeXmlSource c ? new XElement(nameof(Cutter), c.MakeXmlSource(baseDirectory, null, exhibitionOnly)) : null,
            new XElement(nameof(ExposedCutterHeight_mm), ExposedCutterHeight_mm),
            new XElement(nameof(SetupAngle_rad), SetupAngle_rad),
            new XElement(nameof(ObservationHeightFromToolTip), ObservationHeightFromToolTip));

    public string Name { get; set; }
    public string Note { get; set; }

    /// <summary>Where the machine's tool mount takes the tool.</summary>
    public Anchor SpindleMount { get; }
    public Asmb Asmb => asmb;

    IHolder holder;
    public IHolder Holder { get => holder; set { Swap(holder, value); holder = value; Rewire(); } }

    ICutter cutter;
    public ICutter Cutter { get => cutter; set { Swap(cutter, value); cutter = value; Rewire(); } }

    double exposedCutterHeight_mm = double.NaN;
    /// <summary>Length of the cutter out of the holder; kept by a <see cref="MillingCutter"/> as its exposed height.</summary>
    public double ExposedCutterHeight_mm
    {
        get => Cutter is MillingCutter mc ? mc.ExposedHeight_mm : exposedCutterHeight_mm;
        set { if (Cutter is MillingCutter mc) mc.ExposedHeight_mm = value; else exposedCutterHeight_mm = value; }
    }

    /// <summary>Turn of the cutter about its axis in the spindle, added to the flute offset angles.</summary>
    public double SetupAngle_rad { get; set; }

    /// <summary>Height above the tool tip where the cutter displacement is observed.</summary>
    public double ObservationHeightFromToolTip { get; set; }

    /// <summary>Distance from the spindle mount down to the tool tip.</summary>
    public double SpindleMountToToolTipLength
        => ((IMachiningTool)this).ToolTip is { } tip && asmb.TryGetMat4d(SpindleMount, tip, out var m) ? -m.Trans.z : double.NaN;

    public double ExposedCutterBendingPara_umdN => (Cutter as MillingCutter)?.GetBeamCompliance()?.TipBendingPara_umdN ?? double.NaN;
    public double ExposedCutterZDeflectionPara_umdN => (Cutter as MillingCutter)?.GetBeamCompliance()?.TipZDeflectionPara_umdN ?? double.NaN;

    public int GetFluteNum() => (Cutter as IGetFluteNum)?.GetFluteNum() ?? 0;

    void Swap(object old, object now)
    {
        if (old is IGetAsmb o && !ReferenceEquals(old, now)) asmb.Remove(o.GetAsmb());
        if (now is IGetAsmb n) asmb.Add(n.GetAsmb());
    }

    /// <summary>Branches spindle mount → holder → cutter.</summary>
    void Rewire()
    {
        foreach (var b in mounts) b.Detach();
        mounts.Clear();
        var cutterMount = SpindleMount;
        if (Holder != null)
        {
            mounts.Add(Branch.Attach(SpindleMount, Holder.SpindleMount));
            cutterMount = Holder.CutterMount;
        }
        if (Cutter?.GetFletchMount() is { } fm)
            mounts.Add(Branch.Attach(cutterMount, fm));
    }

    public Asmb GetAsmb() => asmb;
    public Anchor GetAnchor() => ((IMachiningTool)this).ToolTip ?? SpindleMount;
    public Anchor GetFletchMount() => SpindleMount;

    public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
        => [.. (Holder?.GetAnchoredDisplayeeList() ?? []), .. (Cutter?.GetAnchoredDisplayeeList() ?? [])];

    public void Display(Bind bind) => TopoDisplayeeUtil.Display(this, bind);
    public void ExpandToBox3d(ref box3d_t dst) => TopoDisplayeeUtil.ExpandToBox3d(this, ref dst);

    public string AbstractNote => $"{Name} {(Cutter as IAbstractNote)?.AbstractNote ?? Cutter?.Name}";

    public object Duplicate(params object[] res) => new MillingTool
    {
        Name = Name, Note = Note,
        Holder = Holder?.Duplicate(res) as IHolder,
        Cutter = Cutter?.Duplicate(res) as ICutter,
        ExposedCutterHeight_mm = ExposedCutterHeight_mm,
        SetupAngle_rad = SetupAngle_rad,
        ObservationHeightFromToolTip = ObservationHeightFromToolTip,
    };

    public void ClearCache()
    {
        Cutter?.ClearCache();
        (Holder as IClearCache)?.ClearCache();
    }

    /// <summary>Whether <paramref name="mat"/> keeps the Z axis, so a revolved body stays revolved about it.</summary>
    public static bool TryGetAxisAlignedOffsetZ(mat4d_t mat)
        => (mat.AxialNormal - vec3d_t.UnitZ).Length <= 1e-9 && Math.Abs(mat.MatScale - 1) <= 1e-9;

    /// <summary>Whether <paramref name="transformer"/> only shifts along Z, with that shift.</summary>
    public static bool TryGetAxisAlignedOffsetZ(ITransformer transformer, out double offsetZ)
    {
        var mat = transformer?.GetMat() ?? mat4d_t.Idt;
        offsetZ = mat.Trans.z;
        return TryGetAxisAlignedOffsetZ(mat) && Math.Abs(mat.Trans.x) <= 1e-9 && Math.Abs(mat.Trans.y) <= 1e-9;
    }
}
