/*
 * Values the controller's own tables do not give for the ISO canned cycles that dialects without
 * them may still meet: the peck retraction of the high-speed peck cycle.
 */
using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.Generic;

/// <summary>
/// 控制器参数表未覆盖时的后备设置。
/// </summary>
public class FallbackConfig : ICannedCycleConfig, IMakeXmlSource
{
    public const double DefaultPeckRetractionDistance_mm = 1.0;

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default)
            .Generators.TryAdd(XName, (d, _, _, _, _) => new FallbackConfig(d));

    public static string XName => nameof(FallbackConfig);

    public double PeckRetractionDistance_mm { get; set; } = DefaultPeckRetractionDistance_mm;

    public FallbackConfig() { }

    public FallbackConfig(XElement src)
    {
        if (src?.Element(nameof(PeckRetractionDistance_mm)) is { } e)
            PeckRetractionDistance_mm = XmlConvert.ToDouble(e.Value);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(nameof(PeckRetractionDistance_mm), PeckRetractionDistance_mm));
}
