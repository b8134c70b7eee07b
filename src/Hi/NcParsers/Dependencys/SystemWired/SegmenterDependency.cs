/*
 * Hands the session's segmenter to the syntaxes that re-read a program (GOTO, loops, sub-program
 * calls). The runner sets the provider when a session starts; the XML element is empty.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;

using Common.XmlUtils;
using Hi.NcParsers.Segmenters;
using System;
using System.Xml.Linq;

/// <summary>
/// 会话所用的分段器。
/// </summary>
public class SegmenterDependency : INcDependency, IMakeXmlSource
{
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new SegmenterDependency());
    }

    public static string XName => nameof(SegmenterDependency);

    public Func<ISegmenter> SegmenterProvider { get; set; }

    /// <summary>每次读取都调用提供者；未设置时为 null。</summary>
    public ISegmenter Segmenter => SegmenterProvider?.Invoke();

    /// <summary>设置提供者（运行器使用的名称）。</summary>
    public void A(Func<ISegmenter> provider) => SegmenterProvider = provider;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new XElement(XName);
}
