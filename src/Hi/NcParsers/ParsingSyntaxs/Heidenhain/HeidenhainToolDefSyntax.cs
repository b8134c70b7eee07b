/*
 * Parses one Heidenhain tool definition line into a parameter object on the program node, and
 * registers a generator so the factory can create this syntax. Build first requires a flag in the
 * unparsed text. It then reads a leading tool number or, failing that, a quoted tool name, plus
 * tagged values, into one JSON object. Whatever text is left is written back as unparsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

/// <summary>
/// Heidenhain TOOL DEF 構文を Build する構文クラス。
/// 範囲：● Heidenhain（TOOL DEF 構文）
/// </summary>
public class HeidenhainToolDefSyntax : ISituNcSyntax
{
    public static void Reg(XFactory factory = null)
    {
        // With no factory given, the default one is used; TryAdd leaves any generator already
        // registered under this name in place.
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(
            XName,
            (d, _, _, _, _) => new HeidenhainToolDefSyntax());
    }

    /// <summary>
    /// この構文のキー
    /// </summary>
    public const string KeyConst = "TOOL DEF";

    /// <summary>
    /// XML名
    /// </summary>
    public static string XName => nameof(HeidenhainToolDefSyntax);

    public HeidenhainToolDefSyntax()
    { }

    /// <summary>
    /// Reads nothing from src, matching MakeXmlSource, which writes only an empty element.
    /// </summary>
    public HeidenhainToolDefSyntax(XElement src)
    { }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        #region 本体

        XElement dst =
            new(XName);

        #endregion
        #region 終了

        return
            dst;

        #endregion
    }

    /// <summary>
    /// 構文の名前。
    /// </summary>
    public string Name => XName;

    /// <summary>
    /// Build（プログラム１要素Jsonオブジェクト作成）
    /// </summary>
    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject
            plainProgramJson = syntaxPieceNode.Value.JsonObject;

        #region unparsedText

        string
            unparsedText = plainProgramJson[SoftNcUtil.UnparsedTextPath]?.GetValue<string>();

        //EOBなどでnullの場合があるので、チェックとする。
        if (null == unparsedText)
            return;

        // Without the flag the method returns before writing anything back, so any change GrabFlag
        // made to the local string is dropped.
        if (!SoftNcUtil.GrabFlag(ref unparsedText, SoftNcUtil.TOrXXX_XTEMPLATE))
        {
            return;
        }

        JsonObject
            jo_ps =
                new();

        #endregion
        #region unparsedText→サイクルパラメータ

        //ツール番号
        Match
            toolNumberMatch =
            Regex.Match(unparsedText, @"^\s*(\d+)");
        // Example: for " 12 L+0.5" the pattern captures "12" at index 0 with length 3, and "
        // L+0.5" remains.
        if (toolNumberMatch.Success)
        {
            jo_ps[SoftNcUtil.SPath_n] =
                toolNumberMatch.Groups[1].Value;

            // Removing the number keeps it out of the tag grab below and out of the text written
            // back as unparsed.
            unparsedText =
                unparsedText.Remove(toolNumberMatch.Index, toolNumberMatch.Length);
        }

        // Each value found under the two tag names becomes its own entry, keyed by its tag.
        foreach (TagValue tv in
            NcSyntaxUtil.GrabTagValue(
                ref unparsedText,
                new ArraySequence<string>(new string[] { SoftNcUtil.TPath_l, SoftNcUtil.TPath_r }),
                SoftNcUtil.TPath_DL,
                false))
        {
            jo_ps[tv.Tag] =
                tv.Value;
        }
        #endregion
        #region unparsedText→サイクルパラメータ

        //ツール名
        if (!toolNumberMatch.Success)
        {
            // This is tried only when no number matched. It runs after the tag removal, so the
            // quoted name must lead the remaining text; for "\"MILL\"" it yields MILL.
            Match
                toolNameMatch =
                Regex.Match(unparsedText, @"^\s*""([^""]*)""");
            if (toolNameMatch.Success)
            {
                jo_ps[SoftNcUtil.SPath_n] =
                    toolNameMatch.Groups[1].Value;
                unparsedText =
                    unparsedText.Remove(toolNameMatch.Index, toolNameMatch.Length);
            }
        }
        #endregion
        #region syntaxesへ登録＋unparsedText

        // An empty parameter object is not attached to the node.
        if (jo_ps.Count > 0)
        {
            SoftNcUtil.GetOrCreateNestedObject(plainProgramJson)[SoftNcUtil.OPath_ps] =
                jo_ps;
        }
        SoftNcUtil
            .SetAndTrimUnparsedText(plainProgramJson, unparsedText);

        #endregion
    }
}
