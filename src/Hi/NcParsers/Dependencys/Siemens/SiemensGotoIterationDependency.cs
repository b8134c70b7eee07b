/*
 * Caps how often the Siemens GOTO linearisation may inline the same label of the same file. The
 * counts live only in memory and are emptied when the session resets.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Siemens;

/// <summary>
/// 限制 Siemens GOTO 对同一标签的展开次数。
/// </summary>
public class SiemensGotoIterationDependency : INcDependency, IMakeXmlSource, ISessionResettable
{
    public const int DefaultMaxIterationsPerLabel = 1000;

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new SiemensGotoIterationDependency(d));

    public static string XName => nameof(SiemensGotoIterationDependency);

    public int MaxIterationsPerLabel { get; set; } = DefaultMaxIterationsPerLabel;

    /// <summary>(文件路径, 大写标签) → 已展开次数。</summary>
    public Dictionary<(string filePath, string liberalCompareValue), int> CountByLabel { get; } = new();

    public SiemensGotoIterationDependency() { }

    public SiemensGotoIterationDependency(XElement src)
    {
        if (int.TryParse(src?.Element(nameof(MaxIterationsPerLabel))?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int max))
            MaxIterationsPerLabel = max;
    }

    public void OnSessionReset() => CountByLabel.Clear();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(nameof(MaxIterationsPerLabel), MaxIterationsPerLabel.ToString(CultureInfo.InvariantCulture)));
}
