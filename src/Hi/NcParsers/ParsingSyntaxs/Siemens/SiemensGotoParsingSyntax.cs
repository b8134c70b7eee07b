/*
 * Recognizes one jump in a block's text, optionally preceded by an IF condition, and records it in
 * the nested Siemens section for the jump syntax. The operator is uppercased and GOTOB is replaced
 * by the backward-search operation, while the label keeps its written case. Only the matched span
 * is removed, so text before or after the jump stays unparsed for later syntaxes.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Siemens;
using Hi.NcParsers.Keywords.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens;

/// <summary>
/// A jump "[IF condition] GOTOF|GOTOB|GOTOC|GOTO target". Writes the nested Siemens section
/// (Operation, Et = target label, Condition = condition text) that <see cref="SiemensGotoSyntax"/> reads;
/// GOTOB searches backward (<see cref="NcOperations.SiemensGoBack"/>), the others forward.
/// A block-number target ("N100") matches the block of that number (<see cref="SiemensLabelSyntax"/>).
/// </summary>
public class SiemensGotoParsingSyntax : ISituNcSyntax
{
    const string Goto = "GOTO", Gotoc = "GOTOC";
    /// <summary>
    /// The condition is lazy, so it ends at the first jump keyword: "IF R1&gt;5 GOTOF LBL1" gives
    /// condition "R1&gt;5", operator GOTOF and label LBL1. GOTO is the last alternative, and the
    /// \s+ that must follow it keeps it from matching the head of GOTOF.
    /// </summary>
    static readonly Regex GotoRegex = new(
        $@"(?<=^|\s)(?:{SiemensKeywords.If}\s+(?<cond>.+?)\s+)?(?<op>{SiemensKeywords.Gotof}|{SiemensKeywords.Gotob}|{Gotoc}|{Goto})\s+(?<label>[A-Za-z_0-9]+)(?=\s|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensGotoParsingSyntax());
    }
    public static string XName => "Siemens.GotoParsingSyntax";
    public SiemensGotoParsingSyntax() { }
    public SiemensGotoParsingSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>();
        if (text is null)
            return;
        var m = GotoRegex.Match(text);
        if (!m.Success)
            return;
        var op = m.Groups["op"].Value.ToUpperInvariant();
        var label = m.Groups["label"].Value;
        var section = new JsonObject
        {
            [DynamicXml.Operation] = op == SiemensKeywords.Gotob ? NcOperations.SiemensGoBack : op,
            [DynamicXml.Et] = label,
        };
        // A jump without IF gets no Condition key at all.
        if (m.Groups["cond"].Success)
            section[DynamicXml.Condition] = m.Groups["cond"].Value.Trim();
        SoftNcUtil.GetOrCreateNestedObject(json)[DynamicXml.Siemens] = section;
        SoftNcUtil.SetAndTrimUnparsedText(json, text.Remove(m.Index, m.Length));
    }
}
