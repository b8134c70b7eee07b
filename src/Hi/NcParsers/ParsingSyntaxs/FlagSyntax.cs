/*
 * Finds configured flag words in a sentence's unparsed text, appends each match in text order to a
 * JSON array reached by a category path, and removes the matches from the text. The flag list,
 * category path and glued-follower switch load from and save to XML or come from the code
 * constructor. One case-insensitive regex is built from them on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs;

public class FlagSyntax : ISituNcSyntax, IMakeXmlSource
{
    public static void Reg(XFactory? factory = default)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, _, _, _, _) => new FlagSyntax(d));
    }

    public List<string> CategoryPath { get; set; }

    public List<string> FlagList { get; set; }

    public bool AllowGluedFollower { get; set; }

    /// <summary>
    /// src から、NC 文章に記録するフラグの情報を作ります。
    /// </summary>
    /// <param name="src">パーサーの XML を入力します。</param>
    public FlagSyntax(XElement src)
    {
        // Reads the String child elements in order, and a missing CategoryPath element gives an
        // empty list rather than null.
        CategoryPath = src.Element(nameof(CategoryPath))?.Elements(nameof(String))
            .Select(d => d.Value).ToList() ?? new List<string>();

        FlagList = src.Element(nameof(FlagList))?.Elements(nameof(String))
            .Select(d => d.Value).ToList() ?? new List<string>();

        // A missing or unparsable element leaves the switch false.
        AllowGluedFollower = bool.TryParse(src.Element(nameof(AllowGluedFollower))?.Value, out var v) && v;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName,
            new XElement(nameof(CategoryPath),
                CategoryPath.Select(d => new XElement(nameof(String), d))),
            new XElement(nameof(FlagList),
                FlagList.Select(d => new XElement(nameof(String), d))),
            new XElement(nameof(AllowGluedFollower), AllowGluedFollower)
        );
    }

    /// <summary>
    /// コードから直接Syntaxを生成します。
    /// </summary>
    /// <param name="categoryPath">カテゴリのパスを表すリストを、ルートが先頭となる並びで入力します。</param>
    /// <param name="flags">フラグを入力します。</param>
    public FlagSyntax(IEnumerable<string> categoryPath, IEnumerable<string> flags)
    {
        // This constructor leaves AllowGluedFollower false.
        CategoryPath = new List<string>(categoryPath);
        FlagList = new List<string>(flags);
    }

    public string Name => nameof(FlagSyntax);

    public static string XName => nameof(FlagSyntax);

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var ncJson = syntaxPieceNode.Value.JsonObject;

        if (ncJson[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() is not { } unparsedText)
            return;

        // For flags M08 and M09 this gives "(M08|M09)", and escaping keeps any regex characters in
        // a flag literal.
        var flagsRegexStr = "("
            + $"{string.Join("|", FlagList.Select(Regex.Escape))}" + ")";

        // AllowGluedFollower chooses which SoftNcUtil follower pattern ends each match.
        var allowGluedFollowerRegexStr = AllowGluedFollower
            ? SoftNcUtil.RegexFlagGluedFollower
            : SoftNcUtil.RegexFlagUnglued;

        var regex = new Regex(
            SoftNcUtil.RegexFlagPrefix + flagsRegexStr + allowGluedFollowerRegexStr,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        var ms = regex.Matches(unparsedText);
        // With no match, the JSON and the text stay unchanged and no category array is created.
        if (ms.Any() != true) return;

        var flagsNode = JsonUtil.CallJsonArrayByPath(SoftNcUtil.GetOrCreateNestedObject(ncJson), CategoryPath);
        foreach (Match m in ms)
        {
            // Each match's full text is stored as written, so "m08" stays lowercase even though
            // matching ignores case.
            flagsNode.Add(m.Value);
        }

        // Removing from the last match backwards keeps earlier indexes valid: for matches at 0 and
        // 4, cutting at 4 first leaves the match at 0 where it was.
        foreach (var m in ms.Reverse())
        {
            unparsedText = unparsedText.Remove(m.Index, m.Length);
        }

        SoftNcUtil.SetAndTrimUnparsedText(ncJson, unparsedText);
    }
}
