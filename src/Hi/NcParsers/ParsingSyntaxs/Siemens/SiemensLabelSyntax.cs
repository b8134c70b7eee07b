/*
 * Records how jumps can find this block: by a leading "name:" label and, when the block has a
 * number, by that number. The label is cut off the text, and the number comes from the block's
 * appearance info. With no label, Et falls back to the number word, so a jump to "N100" can match
 * it. The section is written at the top level of the block's JSON, not in the nested object.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens;

/// <summary>
/// A jump label ("LABEL1:") at the head of a block. The name goes to <see cref="LabelKey"/>/Et, which
/// the GOTO syntaxes match; a numbered block without a label gets its number word ("N100") there,
/// and the number as LineIndex.
/// </summary>
public class SiemensLabelSyntax : ISituNcSyntax
{
    /// <summary>Section the GOTO label matching reads.</summary>
    public const string LabelKey = "Neuc";
    public const string LineIndexKey = "LineIndex";
    /// <summary>
    /// The pattern is anchored at the start, and trailing blanks are removed together with the
    /// label. The (?!=) keeps a name followed by ":=" from being read as a label.
    /// </summary>
    static readonly Regex LabelRegex = new(@"^([A-Za-z_][A-Za-z0-9_]*):(?!=)\s*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensLabelSyntax());
    }
    public static string XName => "Siemens.LabelSyntax";
    public SiemensLabelSyntax() { }
    public SiemensLabelSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>();
        var headIndex = json[SentenceJsonElements.AppearanceKindInfo]?[AppearanceKindInfoJsonElements.HeadIndex]?.GetValue<int>();
        var m = text is null ? Match.Empty : LabelRegex.Match(text);
        // A block with neither a label nor a number gets no section.
        if (!m.Success && headIndex is null)
            return;
        var section = new JsonObject();
        if (m.Success)
        {
            section[DynamicXml.Et] = m.Groups[1].Value;
            SoftNcUtil.SetAndTrimUnparsedText(json, text!.Substring(m.Length));
        }
        if (headIndex is not null)
        {
            section[LineIndexKey] = headIndex.Value;
            if (!m.Success)
                section[DynamicXml.Et] = json[SentenceJsonElements.AppearanceKindInfo]?[AppearanceKindInfoJsonElements.SpecificSymbol]?.ToString() + headIndex.Value;
        }
        json[LabelKey] = section;
    }
}
