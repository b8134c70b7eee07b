/*
 * Names the controller brand a pipeline was built for. Presets pass one of the OSpecific names;
 * the NC writeback chooses its composer by it.
 */
using System.Xml.Linq;
using Hi.CncBrands;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys;

/// <summary>
/// 数控系统品牌。
/// </summary>
public class CncBrandDependency : INcDependency, IMakeXmlSource
{
    public const string Fanuc = OSpecific.Fanuc;
    public const string Siemens = OSpecific.Siemens;
    public const string Unknown = nameof(Unknown);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, b, re, pr, p) => new CncBrandDependency(d));
    }

    public static string XName => nameof(CncBrandDependency);

    /// <summary>品牌名；未知时为 <see cref="Unknown"/>。</summary>
    public string Brand { get; set; } = Unknown;

    public CncBrandDependency() { }

    public CncBrandDependency(string brand) => Brand = brand ?? Unknown;

    /// <summary>读取元素文本作为品牌名；空文本视为未知。</summary>
    public CncBrandDependency(XElement src) : this(string.IsNullOrEmpty(src?.Value) ? null : src.Value) { }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName, Brand);
}
