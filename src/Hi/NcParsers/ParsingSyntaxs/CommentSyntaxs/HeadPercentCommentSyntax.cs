/*
 * Detects a comment pattern in a piece's unparsed text, records it as a structured comment object
 * on the piece, and shortens the unparsed text. Build reads the unparsed string, IsValid runs the
 * regex and rewrites that string by reference, and SetAndTrimUnparsedText stores the result back.
 * The syntax has no settings, so both constructors and the XML source carry nothing.
 */
using Hi.NcParsers.Syntaxs;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using System.Text.RegularExpressions;
using Hi.NcParsers.Dependencys;
using Hi.Common.XmlUtils;
using System.Collections.Generic;

namespace Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;

/// <summary>
/// 先頭パーセントコメントシンテックス
/// </summary>  


public class HeadPercentCommentSyntax : ISituNcSyntax, IMakeXmlSource
{
    public static string XName => xa.aef.Ik();

    /// <summary>
    /// 再生成用のCtor
    /// </summary>  
    public HeadPercentCommentSyntax()
    {
    }

    static HeadPercentCommentSyntax()
    {
        // Registers a parameterless factory under XName; the XML element's content is not used.
        XFactory.Regs.Add(XName, (dat, _, _, _) => new HeadPercentCommentSyntax());
    }

    /// <summary>
    /// XmlSourceからの生成用のCtor
    /// </summary>  
    public HeadPercentCommentSyntax(XElement src)
    {
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    /// <summary>
    /// このNcブロックの種類の名前
    /// </summary>  
    public string Name => xa.aef.Ik();

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;

        var up = jo[xa.aef.Bb()]?.GetValue<string>();
        // Pieces without unparsed text are skipped and gain no comment object.
        if (up == null) return;

        var isValid = IsValid(ref up, out var raw, out var comment);

        if (isValid)
        {

            // The comment object keeps the full matched text once and the text after its first
            // character in two fields.
            jo[xa.aef.Hk()] = new JsonObject
            {
                [xa.aef.HR()] = xa.aef.IL(),
                [xa.aef.Il()] = raw,
                [xa.aef.IM()] = comment,
                [xa.aef.HL()] = comment,
            };

            SoftNcUtil.SetAndTrimUnparsedText(jo, up);
        }
    }


    /// <summary>
    /// テキストとして正しいかを検証します。
    /// </summary>  
    private static bool IsValid(ref string up, out string? raw, out string? comment)
    {
        // Only the first regex match is taken, but the Replace below rewrites every occurrence of
        // that matched text in up, not only the matched position.
        var m = Regex.Match(up, xa.aef.Im());
        raw = null;
        comment = null;
        if (m.Success)
        {
            raw = m.Value;
            up = up.Replace(raw, xa.aef.BD());
            // Drops the first character of the match; for example a five-character match gives a
            // four-character comment.
            comment = raw.Substring(1);
            return true;
        }
        else
        {

            return false;
        }
    }
}
