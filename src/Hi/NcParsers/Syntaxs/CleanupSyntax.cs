/*
 * Deletes a configured list of keys from each syntax piece's JSON object, and round-trips that
 * list through XML as one child element per key.
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using System.Text.Json.Nodes;
using Hi.Common.Collections;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// クリーンアップシンテックス
/// 汎用的なクリーンアップ構文として、指定したキーをJsonObjectから削除するだけの処理を行います。
/// </summary>
public class CleanupSyntax : ISituNcSyntax, IMakeXmlSource
{
    public static string XName => xa.aef.Hf();

    /// <summary>
    ///     キーのリストを取得、設定します。
    ///     削除対象とするJsonObjectのキーのリストです。
    /// </summary>
    public List<string> Keys { get; set; }

    /// <summary>
    /// Keys are copied into a new list, so later changes to the passed array do not affect it;
    /// calling with no arguments gives an empty list and Build then does nothing.
    /// </summary>
    public CleanupSyntax(params string[] keys)
    {
        Keys = new(keys);
    }

    static CleanupSyntax()
    {
        // Registers a factory under XName so an element of that name is rebuilt from its data.
        XFactory.Regs.Add(XName, (dat, _, _, _) => new CleanupSyntax(dat));
    }
    public CleanupSyntax(XElement src)
    {
        // Each child element with the key name contributes its text as one key, in document order;
        // other children are ignored.
        Keys = src.Elements(xa.aef.dE()).Select(d => d.Value).ToList();
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName, Keys.Select(d => new XElement(xa.aef.dE(), d)));
    }

    /// <summary>
    /// このNcブロックの種類の名前
    /// </summary>  
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;
        foreach (var key in Keys)
        {
            // Removing a key the object lacks leaves it unchanged, so absent or repeated keys do
            // not fail.
            jo.Remove(key);
        }
    }
}
