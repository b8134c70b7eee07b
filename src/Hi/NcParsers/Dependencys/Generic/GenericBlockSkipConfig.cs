/*
 * The block-skip switches ("/" and "/n") of the operator panel: a block marked with an enabled
 * level is skipped. All levels are off by default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Generic;

/// <summary>
/// 程序段跳过开关。
/// </summary>
public class GenericBlockSkipConfig : IBlockSkipConfig, IMakeXmlSource
{
    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new GenericBlockSkipConfig(d));

    public static string XName => nameof(GenericBlockSkipConfig);

    /// <summary>已启用的跳过层级。</summary>
    public SortedSet<int> EnabledLayers { get; set; } = new();

    public bool IsLayerEnabled(int layer) => EnabledLayers.Contains(layer);

    public void SetLayerEnabled(int layer, bool enabled)
    {
        if (enabled) EnabledLayers.Add(layer);
        else EnabledLayers.Remove(layer);
    }

    public GenericBlockSkipConfig() { }

    public GenericBlockSkipConfig(XElement src)
    {
        foreach (var e in src.Elements(nameof(EnabledLayers)))
            EnabledLayers.Add(XmlConvert.ToInt32(e.Value));
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, EnabledLayers.Select(layer => new XElement(nameof(EnabledLayers), layer)));
}
