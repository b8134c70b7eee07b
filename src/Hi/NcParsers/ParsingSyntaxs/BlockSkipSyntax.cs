/*
 * Recognizes a leading slash with an optional level number in a sentence's unparsed text and
 * records it as a side-part object that holds that level. If the first block-skip configuration in
 * the dependency list enables that level, the rest of the line becomes the side part's comment and
 * no text is left for later syntaxes. Otherwise the text after the marker stays unparsed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs;

/// <summary>
/// ブロックスキップの構文解析を行います。
/// 文頭の / を認識し、スキップ設定と比較して JSON の SidePart に記録します。
/// </summary>
public class BlockSkipSyntax : ISituNcSyntax, IMakeXmlSource
{
    /// <summary>
    /// TryAdd leaves an existing generator under the same name in place, so calling this twice
    /// keeps the first registration.
    /// </summary>
    public static void Reg(XFactory? factory = default)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, _, _, _, _) => new BlockSkipSyntax());
    }

    public BlockSkipSyntax()
    {
    }

    /// <summary>
    /// The XML form carries no settings, so the source element is not read.
    /// </summary>
    public BlockSkipSyntax(XElement src)
    {
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public static string XName => nameof(BlockSkipSyntax);

    public string Name => nameof(BlockSkipSyntax);

    /// <summary>
    /// Group 1 can match an empty digit run, so a lone "/" still succeeds.
    /// </summary>
    private static readonly Regex s_regexBlockSkip = new(@"^/(\d*)");

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var syntaxPiece = syntaxPieceNode.Value;
        var ncJson = syntaxPiece.JsonObject;

        if (ncJson[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() is not { } unparsedText)
            return;

        var m = s_regexBlockSkip.Match(unparsedText);
        if (!m.Success)
            return;

        // "/3 G01" gives level 3, while "/ G01" has an empty group and falls back to level 1.
        var level = m.Groups[1].Success && m.Groups[1].Length > 0
            ? int.Parse(m.Groups[1].Value)
            : 1;

        var obj = new JsonObject
        {
            [nameof(SentenceJsonElements.AppearanceKind)] = nameof(AppearanceKind.SidePart),
            [nameof(SentenceJsonElements.VariableLayerNo)] = level
        };
        // Drops the "/n" marker so that only the text after it is kept or moved into the comment.
        unparsedText = unparsedText.Substring(m.Length);

        var skipConfig = ncDependencyList?.OfType<IBlockSkipConfig>().FirstOrDefault();
        // With no configuration or a disabled level, the side part is still recorded, but the text
        // remains for later syntaxes.
        if (skipConfig != null && skipConfig.IsLayerEnabled(level))
        {
            obj[nameof(SentenceJsonElements.Comment)] = unparsedText.Trim();
            unparsedText = string.Empty;

            ncDiagnosticProgress?.ConfigurationMessageFmt(
                syntaxPiece, nameof(BlockSkipSyntax),
                $"ブロックスキップ（/{level}）はスキップ設定で有効にされました");
        }

        ncJson[nameof(SentenceJsonElements.SidePart)] = obj;

        SoftNcUtil.SetAndTrimUnparsedText(ncJson, unparsedText);
    }
}
