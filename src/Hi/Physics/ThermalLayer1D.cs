/*
 * Pairs a material with a thickness for a one-dimensional heat-conduction stack and moves it to
 * and from XML. The XElement constructor reads what MakeXmlSource writes. Length_mm is a required
 * element. Material is an optional element wrapping the material's own XML, rebuilt through
 * XFactory.
 */
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.Physics;

/// <summary>A layer of a one-dimensional heat-conduction stack: a material and its thickness.</summary>
public class ThermalLayer1D : IMakeXmlSource, IDuplicate
{
    public static string XName => nameof(ThermalLayer1D);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new ThermalLayer1D(src, baseDirectory, progress));
    }

    /// <summary>Thickness (mm).</summary>
    public double Length_mm { get; set; }

    /// <summary>Material of the layer.</summary>
    public IStructureMaterial Material { get; set; }

    public ThermalLayer1D(IStructureMaterial material, double length_mm)
    {
        Material = material;
        Length_mm = length_mm;
    }

    public ThermalLayer1D(XElement src, string baseDirectory, IProgress<IMessage> progress)
    {
        // Length_mm is required: a missing element makes the Value access throw; XmlConvert reads
        // the text in invariant form.
        Length_mm = XmlConvert.ToDouble(src.Element(nameof(Length_mm))!.Value);
        if (src.Element(nameof(Material)) is { } m)
            Material = XFactory.GenByChild<IStructureMaterial>(m, baseDirectory, progress, true);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(Length_mm), Length_mm),
            Material == null ? null : new XElement(nameof(Material), Material.MakeXmlSource(baseDirectory, null, exhibitionOnly)));

    /// <summary>
    /// Copies the material through its own Duplicate; the as cast gives null when that copy is not
    /// an IStructureMaterial.
    /// </summary>
    public object Duplicate(params object[] res)
        => new ThermalLayer1D(Material?.Duplicate(res) as IStructureMaterial, Length_mm);
}
