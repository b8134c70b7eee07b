/*
 * Matches a configured symbol followed by digits at the very start of a sentence's unparsed text,
 * records the symbol and the number under the appearance-kind info object, and strips both from
 * the text. The symbol loads from and saves to XML or is passed in directly.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs;

/// <summary>
/// 先頭の記号とそれに続く番号を解析する機能を提供します。
/// ここに記述する記号で始まらない場合は、何もしません。
/// 記号と番号は AppearanceKindInfo に記録されます。
/// </summary>
public class HeadIndexSyntax : ISituNcSyntax, IMakeXmlSource
{
    public static void Reg(XFactory? factory = default)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, _, _, _, _) => new HeadIndexSyntax(d));
    }

    public HeadIndexSyntax(XElement src)
    {
        // A missing element leaves HeadSymbol null.
        HeadSymbol = src.Element(nameof(HeadSymbol))?.Value;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName, new XElement(nameof(HeadSymbol), HeadSymbol));
    }

    public string? HeadSymbol { get; set; }

    public HeadIndexSyntax(string? headSymbol)
    {
        HeadSymbol = headSymbol;
    }

    public string Name => nameof(HeadIndexSyntax);

    public static string XName => nameof(HeadIndexSyntax);

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var ncJson = syntaxPieceNode.Value.JsonObject;

        if (ncJson[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() is not { } unparsedText)
            return;

        if (HeadSymbol is null)
            return;

        // Escaping makes the symbol literal: with "N" the pattern is ^N(\d+), and it is matched
        // case-sensitively.
        var regexStr = $"^{Regex.Escape(HeadSymbol!)}" + @"(\d+)";

        var m = Regex.Match(unparsedText, regexStr);
        if (!m.Success) return;

        var hNode = JsonUtil.CallJsonObjectByPath(ncJson, new[] { nameof(SentenceJsonElements.AppearanceKindInfo) });
        hNode[nameof(AppearanceKindInfoJsonElements.SpecificSymbol)] = HeadSymbol;
        // For "N120 G01" the match is "N120", the part after the symbol parses to 120, and " G01"
        // is kept as the remaining text.
        hNode[nameof(AppearanceKindInfoJsonElements.HeadIndex)] = int.Parse(m.Value.Substring(HeadSymbol!.Length));
        unparsedText = unparsedText.Substring(m.Value.Length);

        SoftNcUtil.SetAndTrimUnparsedText(ncJson, unparsedText);
    }
}
