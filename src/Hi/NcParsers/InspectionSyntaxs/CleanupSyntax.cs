/*
 * Deletes a configured list of keys from the current block's JSON. The key names come from
 * constructor arguments or from Key child elements of an XML element. MakeXmlSource writes them
 * back in the same order, so a saved list reloads unchanged.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Hi.NcParsers.InspectionSyntaxs;

/// <summary>
/// 指定キー群を JsonObject から remove するシステム構文片です。
/// </summary>
public class CleanupSyntax : ISituNcSyntax
{
    public static void Reg(XFactory? factory = null)
    {
        // Registration.
        factory ??= XFactory.Default;
        // TryAdd leaves any generator already registered under this name in place, so calling Reg
        // twice has no further effect.
        factory.Generators.TryAdd(
            XName,
            static (d, baseDirectory, relFile, progress, options)
                => new CleanupSyntax(d));
    }
    public static string XName => CleanupSyntax_.Name;

    public List<string> Keys { get; set; } = [];

    public CleanupSyntax(params string[] keys)
    {
        Keys = [.. keys];
    }
    public CleanupSyntax(XElement src)
    {
        Keys = [.. src.Elements(CleanupSyntax_.Key).Select(d => d.Value)];
    }
    public XElement MakeXmlSource(
        string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName,
            Keys.Select(k => new XElement(CleanupSyntax_.Key, k)));
    }

    public string Name => XName;

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        // Keys that are absent from the block, or repeated, are not found by Remove and leave the
        // object as it is.
        foreach (var key in Keys)
        {
            json.Remove(key);
        }
    }
}
