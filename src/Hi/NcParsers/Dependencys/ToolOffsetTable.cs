/*
 * ISO tool offsets by offset number (H/D numbers): ideal height and axial wear, ideal radius and
 * radial wear. The effective offset is ideal plus wear. XML uses the row layout of the legacy
 * environment files.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys;

/// <summary>
/// 刀具补偿表（按补偿号）。
/// </summary>
public class ToolOffsetTable : INcDependency, IMakeXmlSource, IToolOffsetConfig
{
    /// <summary>
    /// Registers the XML constructor under the localized element name. TryAdd leaves an earlier
    /// generator for the same name in place, so calling Reg twice does nothing the second time.
    /// </summary>
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new ToolOffsetTable(d));

    public static string XName => StringTable.ToolOffsetTableElement();

    /// <summary>补偿号 → (理论高度, 轴向磨耗, 理论半径, 径向磨耗)，单位 mm。</summary>
    public Dictionary<int, (double IdealHeight_mm, double AxialWear_mm, double IdealRadius_mm, double RadialWear_mm)> Offsets { get; set; } = new();

    public ToolOffsetTable() { }

    public ToolOffsetTable(XElement src)
    {
        // A row is skipped when its id attribute is missing or not an integer, or when it has no
        // offset child. A repeated id overwrites the earlier row.
        foreach (var rowXml in src.Elements(StringTable.RowElement()))
        {
            if (!int.TryParse(rowXml.Attribute(StringTable.ToolIdAttribute())?.Value, out var id)) continue;
            var offsetXml = rowXml.Element(StringTable.OffsetElement());
            if (offsetXml is null) continue;
            // Each missing value element casts to a null double and becomes 0, so a row with an
            // empty offset element still registers an entry whose values are all zero.
            SetToolOffset(id,
                ((double?)offsetXml.Element(StringTable.CachedString763())).GetValueOrDefault(),
                ((double?)offsetXml.Element(StringTable.CachedString764())).GetValueOrDefault(),
                ((double?)offsetXml.Element(StringTable.CachedString765())).GetValueOrDefault(),
                ((double?)offsetXml.Element(StringTable.CachedString766())).GetValueOrDefault());
        }
    }

    /// <summary>
    /// Replaces any entry already stored under the number. No range check is made, so any int is
    /// accepted.
    /// </summary>
    public void SetToolOffset(int offsetNumber, double idealHeight_mm, double axialWear_mm, double idealRadius_mm, double radialWear_mm)
        => Offsets[offsetNumber] = (idealHeight_mm, axialWear_mm, idealRadius_mm, radialWear_mm);

    public bool TryGetToolHeightOffset_mm(int offsetNumber, out double height_mm)
    {
        var found = Offsets.TryGetValue(offsetNumber, out var o);
        // The effective height is ideal plus wear: ideal 100 with wear -0.02 gives 99.98. An
        // unregistered number gives 0 and false.
        height_mm = found ? o.IdealHeight_mm + o.AxialWear_mm : 0;
        return found;
    }

    public bool TryGetToolRadiusOffset_mm(int offsetNumber, out double radius_mm)
    {
        var found = Offsets.TryGetValue(offsetNumber, out var o);
        radius_mm = found ? o.IdealRadius_mm + o.RadialWear_mm : 0;
        return found;
    }

    /// <summary>未登记的补偿号为 0。</summary>
    public double GetToolHeightOffset_mm(int offsetNumber) => TryGetToolHeightOffset_mm(offsetNumber, out var v) ? v : 0;

    /// <summary>
    /// Returns the ideal radius plus radial wear, or 0 for an unregistered number, so this call
    /// cannot tell a missing entry from a zero radius.
    /// </summary>
    public double GetToolRadiusOffset_mm(int offsetNumber) => TryGetToolRadiusOffset_mm(offsetNumber, out var v) ? v : 0;

    /// <summary>
    /// Writes rows sorted by offset number, using the same element and attribute names the
    /// constructor reads, so saving and reloading gives the same table.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, Offsets.OrderBy(p => p.Key).Select(p => new XElement(StringTable.RowElement(),
            new XAttribute(StringTable.ToolIdAttribute(), p.Key),
            new XElement(StringTable.OffsetElement(),
                new XElement(StringTable.CachedString763(), p.Value.IdealHeight_mm),
                new XElement(StringTable.CachedString764(), p.Value.AxialWear_mm),
                new XElement(StringTable.CachedString765(), p.Value.IdealRadius_mm),
                new XElement(StringTable.CachedString766(), p.Value.RadialWear_mm)))));
}
