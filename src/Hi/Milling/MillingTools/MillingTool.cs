using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using Hi.Milling.FluteContours;
using Hi.NcMech.Holders;
using NormeTo;
using TalvoVan.Topo;

namespace Hi.Milling.MillingTools;

/// <summary>
/// A milling tool: a holder on the spindle mount and a cutter in the holder, sticking out by <see cref="ExposedCutterHeight_mm"/>.
/// </summary>
public class MillingTool : IMachiningTool, INameNote
{
    public static string XName => nameof(MillingTool);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        CylindroidHolder.Reg(factory);
        FreeformHolder.Reg(factory);
        FreeformRemover.Reg(factory);
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new MillingTool(src, baseDirectory, progress));
    }

    private readonly Asmb asmb = new(XName);
    private Branch holderBranch, cutterBranch;
    private IHolder holder;
    private ICutter cutter;
    private double exposedCutterHeight_mm = 30;
    private readonly List<Asmb> parts = new();

    public MillingTool()
    {
        SpindleMount = new Anchor(asmb, nameof(SpindleMount));
    }

    public MillingTool(XElement src, string baseDirectory, IProgress<IMessage> progress) : this()
    {
        this.SetNameNote(src);
        Holder = XFactory.GenByChild<IHolder>(src.Element(nameof(Holder)), baseDirectory, progress, true);
        Cutter = XFactory.GenByChild<ICutter>(src.Element(nameof(Cutter)), baseDirectory, progress, true);
        if (src.Element(nameof(ExposedCutterHeight_mm)) is { } h)
            ExposedCutterHeight_mm = XmlConvert.ToDouble(h.Value);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, this.GetNameNoteXElementList(),
            new XElement(nameof(Holder), (Holder as IMakeXmlSource)?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
            new XElement(nameof(Cutter), (Cutter as IMakeXmlSource)?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
            new XElement(nameof(ExposedCutterHeight_mm), XmlConvert.ToString(ExposedCutterHeight_mm)));

    public string Name { get; set; }
    public string Note { get; set; }
    public string AbstractNote => $"{Holder?.AbstractNote} {(Cutter as IAbstractNote)?.AbstractNote}";

    /// <summary>The anchor the tool is mounted on the spindle by.</summary>
    public Anchor SpindleMount { get; }

    public IHolder Holder
    {
        get => holder;
        set
        {
            holder = value;
            Rewire();
        }
    }

    public ICutter Cutter
    {
        get => cutter;
        set
        {
            cutter = value;
            Rewire();
        }
    }

    /// <summary>Length of the cutter out of the holder: from the holder's cutter mount down to the cutter tip.</summary>
    public double ExposedCutterHeight_mm
    {
        get => exposedCutterHeight_mm;
        set
        {
            exposedCutterHeight_mm = value;
            PlaceCutter();
        }
    }

    /// <summary>Sets the cutter branch so that the tip stands <see cref="ExposedCutterHeight_mm"/> below the holder's cutter mount.</summary>
    private void PlaceCutter()
    {
        if (cutterBranch?.Transformer is not StaticTranslation t || cutter is not IGetFletchMount mount || cutter.CutterTip is not { } tip)
            return;
        var tipZ = asmb.TryGetMat4d(mount.GetFletchMount(), tip, out var mat) ? mat.Trans.z : 0;
        t.Trans = new vec3d_t(0, 0, -tipZ - exposedCutterHeight_mm);
    }

    public double SpindleMountToToolTipLength
        => ((IMachiningTool)this).ToolTip is { } tip && asmb.TryGetMat4d(SpindleMount, tip, out var mat) ? -mat.Trans.z : double.NaN;

    public double ExposedCutterBendingPara_umdN => double.NaN;
    public double ExposedCutterZDeflectionPara_umdN => double.NaN;

    /// <summary>Hangs the holder on the spindle mount and the cutter on the holder's cutter mount.</summary>
    private void Rewire()
    {
        holderBranch?.Detach();
        cutterBranch?.Detach();
        holderBranch = cutterBranch = null;
        foreach (var child in parts)
            asmb.Remove(child);
        parts.Clear();
        if (holder != null)
        {
            parts.Add(holder.GetAsmb());
            holderBranch = Branch.Attach(SpindleMount, holder.SpindleMount, new NoTransform());
        }
        if (cutter is IGetAsmb cutterAsmb && cutter is IGetFletchMount cutterMount)
        {
            parts.Add(cutterAsmb.GetAsmb());
            var mount = holder?.CutterMount ?? SpindleMount;
            cutterBranch = Branch.Attach(mount, cutterMount.GetFletchMount(), new StaticTranslation());
        }
        foreach (var part in parts)
            asmb.Add(part);
        PlaceCutter();
    }

    public Asmb GetAsmb() => asmb;
    public Anchor GetAnchor() => SpindleMount;
    public Anchor GetFletchMount() => SpindleMount;
    public int GetFluteNum() => (Cutter as IGetFluteNum)?.GetFluteNum() ?? 0;

    public List<IAnchoredDisplayee> GetAnchoredDisplayeeList()
    {
        var list = new List<IAnchoredDisplayee>();
        if (holder is IGetAnchoredDisplayeeList h) list.AddRange(h.GetAnchoredDisplayeeList());
        if (cutter is IGetAnchoredDisplayeeList c) list.AddRange(c.GetAnchoredDisplayeeList());
        return list;
    }

    public void Display(Bind bind) => asmb.Display(bind, SpindleMount, GetAnchoredDisplayeeList().ToArray());

    public void ExpandToBox3d(ref box3d_t dst) => asmb.ExpandToBox3d(ref dst, SpindleMount, GetAnchoredDisplayeeList().ToArray());

    public object Duplicate(params object[] res) => new MillingTool
    {
        Name = Name,
        Note = Note,
        Holder = Holder?.TryDuplicate<IHolder>(res),
        Cutter = Cutter?.TryDuplicate<ICutter>(res),
        ExposedCutterHeight_mm = ExposedCutterHeight_mm,
    };

    public void ClearCache()
    {
        (Holder as IClearCache)?.ClearCache();
        Cutter?.ClearCache();
        PlaceCutter();
    }
}
