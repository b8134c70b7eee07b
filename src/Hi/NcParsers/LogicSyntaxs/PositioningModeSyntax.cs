/*
 * Resolves a positioning mode for each syntax piece and stores it on the piece's JSON object. A
 * mode flag written on the line wins. Otherwise the mode is carried over from the nearest earlier
 * piece that already holds one, and falls back to a fixed default when none does. The class
 * registers itself with XFactory and serializes as an empty element, since it holds no settings.
 */
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.NcParsers.Dependencys;
using System;
using Hi.Common.XmlUtils;
using System.Collections.Generic;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// PositioningModeSyntax
/// </summary>
public class PositioningModeSyntax : ISituNcSyntax, IMakeXmlSource
{
    public static string XName => xa.aef.Jb();

    static PositioningModeSyntax()
    {
        // Registers a factory under XName so an XML element of that name rebuilds this syntax; the
        // element's content is not read.
        XFactory.Regs.Add(XName, (dat, _, _, _) => new PositioningModeSyntax());
    }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    /// <summary>
    /// デフォルトのPositioningModeSyntaxのインスタンス
    /// </summary>
    public static PositioningModeSyntax Default => new PositioningModeSyntax();

    /// <summary>
    /// このNcブロックの種類の名前
    /// </summary>  
    public string Name => XName;

    /// <summary>
    /// PositioningModeを作成します。
    /// </summary>
    /// <param name="syntaxPieceNode">Syntaxのペイン</param>
    /// <param name="ncDependencyList">Dependencysのリスト</param>
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;

        // The flags sit in a nested object; a piece without it returns early and gets no stored
        // mode, so later pieces skip past it when inheriting.
        var data = jo[xa.aef.az()]?.AsObject();
        if (data == null) return;

        var pm = GetPositioningModeOnTheLine(data);
        if (pm != null)
        {
            // Whichever flag matched, both recognized mode flags are removed from the nested
            // object, so a line never keeps either one after its mode is taken.
            SoftNcUtil.RemoveFlagFromArray(data, xa.aef.JC());
            SoftNcUtil.RemoveFlagFromArray(data, xa.aef.bQ());
            SoftNcUtil.RemoveFlagFromArrayIfNotClearLine(jo);
        }

        if (pm == null)
        {
            // Inheritance only sees pieces whose mode is already stored, so pieces are expected to
            // be built front to back; with no earlier mode the default applies.
            pm = GetPreviousPositioningMode(syntaxPieceNode) ?? xa.aef.JC();
        }

        jo[xa.aef.bp()] = pm;
    }

    /// <summary>
    /// Returns the canonical spelling of the last recognized mode flag, matched case-insensitively;
    /// a line flagged with both values yields whichever comes later. Returns null when the array is
    /// missing or holds neither flag.
    /// </summary>
    internal static string? GetPositioningModeOnTheLine(JsonObject jo)
    {
        if (jo[xa.aef.BB()] is not JsonArray flagArray)
        {
            return null;
        }

        string? result = null;
        foreach (var item in flagArray)
        {
            var str = item?.GetValue<string>();
            if (str != null)
            {
                if (str.Equals(xa.aef.JC(), StringComparison.OrdinalIgnoreCase))
                {
                    result = xa.aef.JC();
                }
                else if (str.Equals(xa.aef.bQ(), StringComparison.OrdinalIgnoreCase))
                {
                    result = xa.aef.bQ();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Walks backward starting at the piece before this one and returns the first stored mode; null
    /// for the first piece or when no earlier piece has one.
    /// </summary>
    private static string? GetPreviousPositioningMode(LazyLinkedListNode<SyntaxPiece> piece)
    {
        var prev = piece.Previous;
        if (prev == null) return null;

        foreach (var p in prev.EnumerateBack())
        {
            var pos = p.Value.JsonObject[xa.aef.bp()]?.GetValue<string>();
            if (pos != null) return pos;
        }

        return null;
    }
}
