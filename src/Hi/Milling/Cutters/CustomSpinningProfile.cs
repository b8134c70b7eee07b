using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Geom.Resolution;

namespace Hi.Milling.Cutters;

/// <summary>Cutter profile taken from a free geometry spun about the cutter axis.</summary>
public class CustomSpinningProfile : IShaperProfile
{
    public static string XName => nameof(CustomSpinningProfile);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res)
            => new CustomSpinningProfile { Geom = XFactory.GenByChild<IGetStl>(src, baseDirectory, progress, true, res) });
    }

    /// <summary>Samples of the radial envelope when the geometry has no profile of its own.</summary>
    const int EnvelopeSampleCount = 170;

    public IGetStl Geom { get; set; }

    List<PairZr> cache;

    /// <summary>The geometry's own (z, r) list, else the radial envelope of its triangles.</summary>
    public List<PairZr> GetZrList()
        => cache ??= Geom == null ? null : PairZrUtil.GetZrList(Geom) ?? PairZrUtil.GetRadialEnvelope(GenStl(null).Tris, EnvelopeSampleCount);

    public Stl GenStl(IPolarResolution2d resolution) => Geom is IGenStl g ? g.GenStl(resolution) : Geom?.GetStl();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, (Geom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, null, exhibitionOnly));

    public object Duplicate(params object[] res) => new CustomSpinningProfile { Geom = Geom?.TryDuplicate(res) };

    public void ClearCache() => cache = null;
}
