/*
 * Holds flutes listed one by one, each a FluteContour with its own edges and offset angle; the
 * flute count is the list length. Loading builds one flute per FluteContour child, saving writes
 * one such child per flute, and cache clearing and box expansion walk every flute.
 */
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Milling.FluteContours;

/// <summary>Flutes given one by one, each with its own contours and offset angle.</summary>
public class FreeFluting : IFluting
{
    public static string XName => nameof(FreeFluting);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        FluteContour.Reg(factory);
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new FreeFluting(src, baseDirectory, progress, res));
    }

    public FreeFluting() { }

    public FreeFluting(XElement src, string baseDirectory, IProgress<IMessage> progress, object[] res)
    {
        // Child elements with other names are ignored.
        ContourList = src.Elements(nameof(FluteContour)).Select(d => XFactory.GenByChild<FluteContour>(d, baseDirectory, progress, true, res)).ToList();
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, ContourList.Select(d => new XElement(nameof(FluteContour), d.MakeXmlSource(baseDirectory, null, exhibitionOnly))));

    public List<FluteContour> ContourList { get; set; } = [];

    /// <summary>
    /// Returns the live list, so changes made through it change this fluting.
    /// </summary>
    public List<FluteContour> GetFluteContourList() => ContourList;

    public int GetFluteNum() => ContourList.Count;

    public IFluting Duplicate(IGetZrList zrListHost) => new FreeFluting { ContourList = ContourList.Select(d => d.Duplicate(zrListHost)).ToList() };

    public void ClearCache() { foreach (var c in ContourList) c.ClearCache(); }

    /// <summary>
    /// Content changes are handled by dropping caches, so the edges recompute on their next use.
    /// </summary>
    public void UpdateByContent() => ClearCache();

    public void ExpandToBox3d(ref box3d_t dst) { foreach (var c in ContourList) c.ExpandToBox3d(ref dst); }
}
