/*
 * Hands the session's syntax-piece layers to the syntaxes that splice re-read program text into
 * layer 0 (GOTO, loops, sub-program calls). The runner sets the provider when a session starts;
 * the XML element is empty.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;

using Common.Collections;
using Common.XmlUtils;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

/// <summary>
/// 会话的语法片层（第 0 层为分段结果，末层供语义解析）。
/// </summary>
public class SyntaxPieceLayerDependency : INcDependency, IMakeXmlSource
{
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new SyntaxPieceLayerDependency());
    }

    public static string XName => nameof(SyntaxPieceLayerDependency);

    public Func<List<LazyLinkedList<SyntaxPiece>>> LayersProvider { get; set; }

    /// <summary>每次读取都调用提供者；未设置时为 null。</summary>
    public List<LazyLinkedList<SyntaxPiece>> Layers => LayersProvider?.Invoke();

    /// <summary>设置提供者（运行器使用的名称）。</summary>
    public void A(Func<List<LazyLinkedList<SyntaxPiece>>> provider) => LayersProvider = provider;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new XElement(XName);
}
