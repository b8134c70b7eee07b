using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Milling.FluteContours.WcsFluteContours;

/// <summary>
/// A cutting edge that follows the cutter profile of its host with a constant helix angle.
/// Going up the profile from the tip the edge turns by -tan(helix)·dz/r, so a flat bottom stays a radial line.
/// A bottom edge (<see cref="OnBottom"/>) takes the flat part of the profile at the tip height with radii in
/// <see cref="KeyRange"/>; a side edge takes the rest with heights in <see cref="KeyRange"/>.
/// </summary>
public class HelicalEdgeContour : ISideContour
{
    public static string XName => nameof(HelicalEdgeContour);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new HelicalEdgeContour(src, res));
    }

    public HelicalEdgeContour(IGetZrList zrListHost, bool onBottom, double helixAngle_rad, double radialRakeAngle_rad)
    {
        ZrListHost = zrListHost;
        OnBottom = onBottom;
        HelixAngle_rad = helixAngle_rad;
        RadialRakeAngle_rad = radialRakeAngle_rad;
    }

    /// <param name="res">The first <see cref="IGetZrList"/> among them is taken as the profile host.</param>
    public HelicalEdgeContour(XElement src, object[] res) : this(res?.OfType<IGetZrList>().FirstOrDefault(),
        bool.Parse(src.Element(nameof(OnBottom))!.Value),
        XmlDoubleUtil.Original(src, nameof(HelixAngle_rad), 0), XmlDoubleUtil.Original(src, nameof(RadialRakeAngle_rad), 0))
    {
        KeyRange = new(XmlDoubleUtil.Original(src, nameof(KeyRange.Min), 0), XmlDoubleUtil.Original(src, nameof(KeyRange.Max), double.PositiveInfinity));
        Resolution_mm = XmlDoubleUtil.Original(src, nameof(Resolution_mm), Resolution_mm);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(OnBottom), OnBottom),
            new XElement(nameof(HelixAngle_rad), HelixAngle_rad),
            new XElement(nameof(RadialRakeAngle_rad), RadialRakeAngle_rad),
            new XElement(nameof(KeyRange.Min), KeyRange.Min),
            new XElement(nameof(KeyRange.Max), KeyRange.Max),
            new XElement(nameof(Resolution_mm), Resolution_mm));

    /// <summary>Gives the cutter profile the edge lies on.</summary>
    public IGetZrList ZrListHost { get; set; }
    public bool OnBottom { get; }
    public double HelixAngle_rad { get; set; }
    public double RadialRakeAngle_rad { get; set; }
    /// <summary>Radii (bottom edge) or heights (side edge) the edge covers.</summary>
    public Range<double> KeyRange { get; set; } = new(0, double.PositiveInfinity);
    /// <summary>Largest step between edge points.</summary>
    public double Resolution_mm { get; set; } = 0.2;

    List<SpanContourPos4d> cache;

    public List<SpanContourPos4d> GetSpanContourPosList()
    {
        if (cache != null) return cache;
        var zrs = ZrListHost?.GetZrList();
        if (zrs == null) return null;
        var pts = zrs.GetIntensiveZrs(Resolution_mm).ToList();
        int lastFlat = pts.FindLastIndex(p => p.Z - pts[0].Z <= 1e-9);
        var list = new List<SpanContourPos4d>();
        double angle = 0, tanHelix = Math.Tan(HelixAngle_rad);
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            if (i > 0 && pts[i - 1].R + p.R > 0)
                angle -= tanHelix * (p.Z - pts[i - 1].Z) * 2 / (pts[i - 1].R + p.R);
            double key = OnBottom ? p.R : p.Z;
            if ((OnBottom ? i <= lastFlat && lastFlat > 0 : i >= lastFlat) && key >= KeyRange.Min && key <= KeyRange.Max)
                list.Add(new SpanContourPos4d(new Polar3d(p.R, angle, p.Z), RadialRakeAngle_rad));
        }
        return cache = list;
    }

    public IWorkingContour Duplicate(IGetZrList zrListHost)
        => new HelicalEdgeContour(zrListHost, OnBottom, HelixAngle_rad, RadialRakeAngle_rad)
        {
            KeyRange = new(KeyRange.Min, KeyRange.Max),
            Resolution_mm = Resolution_mm,
        };

    public void ExpandToBox3d(ref box3d_t dst)
    {
        foreach (var p in GetSpanContourPosList() ?? [])
            dst = dst.Expanded(new vec3d_t(p.Polar));
    }

    public void ClearCache() => cache = null;
}
