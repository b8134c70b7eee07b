/*
 * Holds tool offsets per tool-and-edge pair, and a map from tool name to tool number, reading both
 * from an XML element and writing them back in the same shape. The XML constructor first fills
 * each edge from named attributes. It then passes numbered attributes to SetDpField, which sends
 * fixed indexes into the named properties and keeps the rest verbatim. Offset queries add a
 * geometry value to its wear value and give 0 for an unknown edge or direction. MakeXmlSource
 * writes edges sorted by tool, then edge, and writes only those verbatim fields that aren't
 * already named attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// Siemens 系の工具補正テーブル。
/// 工具番号・刃先番号ごとの補正値と、工具名から工具番号への対応を保持する。
/// </summary>
public class SiemensToolOffsetTable : INcDependency, IMakeXmlSource, ISiemensToolOffsetConfig
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, b, re, pr, p) => new SiemensToolOffsetTable(d));
    }

    public static string XName => StringTable.CachedString2387();

    /// <summary>
    /// The key pairs tool number and edge number, so one tool with edges 1 and 2 keeps two separate
    /// entries.
    /// </summary>
    private Dictionary<(int toolNumber, int edgeNumber), SiemensToolEdgeOffset> _edges = new();
    /// <summary>
    /// OrdinalIgnoreCase makes "T1" and "t1" the same entry. Assigning ToolNames swaps in the
    /// caller's dictionary, and that dictionary's own comparer then applies.
    /// </summary>
    private Dictionary<string, int> _toolNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// (工具番号, 刃先番号) をキーとする刃先ごとの工具補正テーブル。
    /// </summary>
    public Dictionary<(int toolNumber, int edgeNumber), SiemensToolEdgeOffset> Edges { get => _edges; set => _edges = value; }

    /// <summary>工具名から工具番号へ解決するためのテーブル（大文字小文字を区別しない）。</summary>
    public Dictionary<string, int> ToolNames { get => _toolNames; set => _toolNames = value; }

    public SiemensToolOffsetTable() { }

    public SiemensToolOffsetTable(XElement src)
    {
        foreach (var t in src.Elements(StringTable.CachedString2388()))
        {
            // A missing or non-numeric number falls back to 0. So two rows that both lack these
            // attributes share key (0, 0), and the later row wins.
            int toolNumber = ParseInt(t.Attribute(StringTable.CachedText322())?.Value) ?? 0;
            int edgeNumber = ParseInt(t.Attribute(StringTable.CachedText327())?.Value) ?? 0;

            // An absent or unparsable attribute reads as 0 through ParseDouble.
            var edge = new SiemensToolEdgeOffset
            {
                Length1_mm = ParseDouble(t.Attribute(StringTable.CachedString2389())?.Value),
                Length2_mm = ParseDouble(t.Attribute(StringTable.CachedString2390())?.Value),
                Length3_mm = ParseDouble(t.Attribute(StringTable.CachedString2391())?.Value),
                Radius_mm = ParseDouble(t.Attribute(StringTable.CachedText333())?.Value),
                WearLength1_mm = ParseDouble(t.Attribute(StringTable.CachedString2392())?.Value),
                WearLength2_mm = ParseDouble(t.Attribute(StringTable.CachedString2393())?.Value),
                WearLength3_mm = ParseDouble(t.Attribute(StringTable.CachedString2394())?.Value),
                WearRadius_mm = ParseDouble(t.Attribute(StringTable.CachedString2395())?.Value),
            };

            // DP 番号付きの属性を個別に取り込む
            foreach (var a in t.Attributes())
            {
                // Because this loop runs after the named attributes, a numbered attribute for
                // index 3 replaces the value from the named Length1 attribute. The length check
                // and AsSpan(2) skip a two-character prefix and leave at least one character to
                // parse. NumberStyles.None rejects signs and spaces, so a suffix like "+3" is
                // ignored.
                var name = a.Name.LocalName;
                if (name.Length > 2 && name.StartsWith(StringTable.CachedString2396(), StringComparison.Ordinal)
                    && int.TryParse(name.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var dp))
                    edge.SetDpField(dp, ParseDouble(a.Value));
            }

            // Indexer assignment lets a repeated tool/edge pair replace the earlier row, where Add
            // would throw.
            Edges[(toolNumber, edgeNumber)] = edge;
        }

        foreach (var x in src.Elements(StringTable.CachedString2397()))
        {
            // Entries lacking a name or a parseable number are skipped. A name repeated in any
            // letter case keeps the last number.
            var name = x.Attribute(StringTable.GetString1228())?.Value;
            var number = ParseInt(x.Attribute(StringTable.CachedText322())?.Value);
            if (name is not null && number is not null)
                ToolNames[name] = number.Value;
        }
    }

    /// <summary>
    /// Returns null rather than 0, so the caller can choose between a default value and skipping
    /// the entry.
    /// </summary>
    private static int? ParseInt(string? s)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Null, empty or non-numeric text yields 0 instead of throwing. The invariant culture reads
    /// "1.5" the same under any system locale.
    /// </summary>
    private static double ParseDouble(string? s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    public double GetToolHeightOffset_mm(int toolNumber, int edgeNumber)
        => TryGetToolHeightOffset_mm(toolNumber, edgeNumber, out var v) ? v : 0;

    /// <summary>
    /// Returns false with 0 when the edge is absent, so callers can tell a missing edge from a real
    /// zero. For example, Length1 10 with wear -0.05 gives 9.95.
    /// </summary>
    public bool TryGetToolHeightOffset_mm(int toolNumber, int edgeNumber, out double offset_mm)
    {
        // 補正値 = 寸法値 + 摩耗値
        if (Edges.TryGetValue((toolNumber, edgeNumber), out var e))
        {
            offset_mm = e.Length1_mm + e.WearLength1_mm;
            return true;
        }
        offset_mm = 0;
        return false;
    }

    /// <summary>
    /// Radius plus wear radius. A missing edge gives 0, which can't be told apart from a zero
    /// radius.
    /// </summary>
    public double GetToolRadiusOffset_mm(int toolNumber, int edgeNumber)
        => Edges.TryGetValue((toolNumber, edgeNumber), out var e) ? e.Radius_mm + e.WearRadius_mm : 0;

    /// <summary>
    /// Direction index 0, 1 and 2 select the length 1, 2 and 3 pairs, so index 0 agrees with
    /// GetToolHeightOffset_mm. Any other index, or a missing edge, gives 0.
    /// </summary>
    public double GetToolLengthOffset_mm(int toolNumber, int edgeNumber, int directionIndex) => directionIndex switch
    {
        0 => Edges.TryGetValue((toolNumber, edgeNumber), out var e) ? e.Length1_mm + e.WearLength1_mm : 0,
        1 => Edges.TryGetValue((toolNumber, edgeNumber), out var e) ? e.Length2_mm + e.WearLength2_mm : 0,
        2 => Edges.TryGetValue((toolNumber, edgeNumber), out var e) ? e.Length3_mm + e.WearLength3_mm : 0,
        _ => 0
    };

    /// <summary>
    /// A null name returns null before the lookup, because Dictionary.TryGetValue throws on a null
    /// key.
    /// </summary>
    public int? FindToolNumberByName(string? toolName)
        => toolName is not null && ToolNames.TryGetValue(toolName, out var n) ? n : null;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var root = new XElement(XName);
        // Sorting makes output independent of insertion order. For example, keys (2,1), (1,2),
        // (1,1) are written as (1,1), (1,2), (2,1).
        foreach (var kv in Edges.OrderBy(k => k.Key.toolNumber).ThenBy(k => k.Key.edgeNumber))
        {
            var e = kv.Value;
            var tool = new XElement(StringTable.CachedString2388(),
                new XAttribute(StringTable.CachedText322(), kv.Key.toolNumber),
                new XAttribute(StringTable.CachedText327(), kv.Key.edgeNumber),
                new XAttribute(StringTable.CachedString2389(), e.Length1_mm),
                new XAttribute(StringTable.CachedString2390(), e.Length2_mm),
                new XAttribute(StringTable.CachedString2391(), e.Length3_mm),
                new XAttribute(StringTable.CachedText333(), e.Radius_mm),
                new XAttribute(StringTable.CachedString2392(), e.WearLength1_mm),
                new XAttribute(StringTable.CachedString2393(), e.WearLength2_mm),
                new XAttribute(StringTable.CachedString2394(), e.WearLength3_mm),
                new XAttribute(StringTable.CachedString2395(), e.WearRadius_mm));
            // Indexes that SetDpField routes into named properties are left out, because those
            // values were already written as named attributes. Sorting the keys keeps the
            // attribute order stable.
            foreach (var kv2 in e.VerbatimDpFields.Where(k => !SiemensToolEdgeOffset.IsConsumedDpIndex(k.Key)).OrderBy(k => k.Key))
                tool.Add(new XAttribute(StringTable.CachedString2396() + kv2.Key.ToString(CultureInfo.InvariantCulture), kv2.Value));
            root.Add(tool);
        }
        // Name entries are sorted ignoring case, matching the table's comparer.
        foreach (var kv in ToolNames.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            root.Add(new XElement(StringTable.CachedString2397(),
                new XAttribute(StringTable.GetString1228(), kv.Key),
                new XAttribute(StringTable.CachedText322(), kv.Value)));
        return root;
    }
}

/// <summary>
/// 刃先単位の工具補正データ。
/// </summary>
public class SiemensToolEdgeOffset
{
    /// <summary>
    /// 専用プロパティ（<see cref="Length1_mm"/> 等）へ反映済みのため、<see cref="VerbatimDpFields"/>
    /// への転記を省略する固定の DP 番号かどうか。
    /// </summary>
    public static bool IsConsumedDpIndex(int dpIndex) =>
        dpIndex is 3 or 4 or 5 or 6 or 12 or 13 or 14 or 15;

    /// <summary>
    /// These are the millimetre values the offset queries add pairwise, for example Length1_mm plus
    /// WearLength1_mm.
    /// </summary>
    public double Length1_mm { get; set; }
    public double Length2_mm { get; set; }
    public double Length3_mm { get; set; }
    public double Radius_mm { get; set; }
    public double WearLength1_mm { get; set; }
    public double WearLength2_mm { get; set; }
    public double WearLength3_mm { get; set; }
    public double WearRadius_mm { get; set; }

    /// <summary>
    /// Backs VerbatimDpFields, whose setter can replace the whole dictionary.
    /// </summary>
    private Dictionary<int, double> _me = new();

    /// <summary>
    /// 専用プロパティへ反映されていない DP 属性値。属性表現のままの値を保持する。
    /// </summary>
    public Dictionary<int, double> VerbatimDpFields { get => _me; set => _me = value; }

    /// <summary>
    /// DP 番号に応じて値を専用プロパティへ振り分け、それ以外は <see cref="VerbatimDpFields"/> へ格納する。
    /// </summary>
    public void SetDpField(int dpIndex, double value)
    {
        // IsConsumedDpIndex must list exactly these cases. An index listed there but left to the
        // default branch would be stored verbatim and then dropped on save.
        switch (dpIndex)
        {
            case 3:  Length1_mm = value; break;
            case 4:  Length2_mm = value; break;
            case 5:  Length3_mm = value; break;
            case 6:  Radius_mm = value; break;
            case 12: WearLength1_mm = value; break;
            case 13: WearLength2_mm = value; break;
            case 14: WearLength3_mm = value; break;
            case 15: WearRadius_mm = value; break;
            // Any other index, for example 7, is kept verbatim and overwrites an earlier value for
            // the same index.
            default: VerbatimDpFields[dpIndex] = value; break;
        }
    }
}
