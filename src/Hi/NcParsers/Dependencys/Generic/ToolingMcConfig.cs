/*
 * Machine positions a tool change moves to, by axis name (X/Y/Z in mm, A/B/C in degrees), and the
 * time a tool change takes. An axis without a position keeps its place during the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Generic;

/// <summary>
/// 换刀位置与换刀时间。
/// </summary>
public class ToolingMcConfig : IToolingMcConfig
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new ToolingMcConfig(d));

    public static string XName => nameof(ToolingMcConfig);

    /// <summary>三轴机床的缺省：换刀时 Z 回到机床原点 0，X/Y 不动。每次读取都是新实例。</summary>
    public static ToolingMcConfig Default3Axis
    {
        get
        {
            var config = new ToolingMcConfig();
            config.SetToolingPosition(StringTable.CachedText154(), 0);
            return config;
        }
    }

    public Dictionary<string, double> ToolingPositions { get; set; } = new();

    public TimeSpan ToolingTime { get; set; } = TimeSpan.Zero;

    public double? GetToolingPosition(string axisName)
        => axisName != null && ToolingPositions.TryGetValue(axisName, out var v) ? v : null;

    public void SetToolingPosition(string axisName, double value) => ToolingPositions[axisName] = value;

    public ToolingMcConfig() { }

    public ToolingMcConfig(XElement src)
    {
        foreach (var e in src.Elements(nameof(ToolingPositions)))
            ToolingPositions[e.Attribute(StringTable.aName()).Value] = XmlConvert.ToDouble(e.Attribute(StringTable.aValue()).Value);
        if (src.Element(nameof(ToolingTime)) is { } time)
            ToolingTime = XmlConvert.ToTimeSpan(time.Value);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            ToolingPositions.OrderBy(p => p.Key).Select(p => new XElement(nameof(ToolingPositions),
                new XAttribute(StringTable.aName(), p.Key), new XAttribute(StringTable.aValue(), p.Value))),
            new XElement(nameof(ToolingTime), XmlConvert.ToString(ToolingTime)));
}
