/*
 * Scales every radius of a source profile by RadiusRatio and keeps each z. For example, a ratio of
 * 0.6 maps (20, 5) to (20, 3). Only the ratio is saved, so a loaded profile returns null until a
 * caller assigns ZrListSource.
 */
using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Geom.Resolution;

namespace Hi.Milling.Cutters;

/// <summary>The profile of a source scaled radially by a constant ratio, e.g. the inner beam of a fluted part.</summary>
public class ConstRatioProfile : IShaperProfile, IZrListSourceProperty
{
    public static string XName => nameof(ConstRatioProfile);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // A missing RadiusRatio element throws here. XmlConvert parses the value in invariant
        // format.
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res)
            => new ConstRatioProfile(XmlConvert.ToDouble(src.Element(nameof(RadiusRatio))!.Value)));
    }

    public ConstRatioProfile(double radiusRatio) { RadiusRatio = radiusRatio; }

    public double RadiusRatio { get; set; }

    public Func<IGetZrList> ZrListSource { get; set; }

    public List<PairZr> GetZrList()
        => ZrListSource?.Invoke()?.GetZrList()?.Select(p => new PairZr(p.Z, p.R * RadiusRatio)).ToList();

    public Stl GenStl(IPolarResolution2d resolution) => GetZrList() is { } zrs ? new Cylindroid([.. zrs]).GenStl(resolution) : null;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(nameof(RadiusRatio), RadiusRatio));

    /// <summary>
    /// The copy keeps the same source delegate, so it reads the original host until the delegate is
    /// reassigned.
    /// </summary>
    public object Duplicate(params object[] res) => new ConstRatioProfile(RadiusRatio) { ZrListSource = ZrListSource };

    public void ClearCache() { }
}
