/*
 * Recognizes a sub-program call that fills a whole block and records its name and optional repeat
 * count in a nested section for the evaluation syntax to read. Build trims the unparsed text,
 * matches it against one anchored pattern and, on success, writes the section and passes null as
 * the new unparsed text, because the match spans the entire text.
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
/// An explicit sub-program call: "CALL name" / "PCALL name" / "EXTCALL "name"", "Lnnn [P count]"
/// or "name P=count". Writes the nested <see cref="CallKey"/> section (Name, Count) that
/// <see cref="SiemensSubProgramCallSyntax"/> reads; a bare name alone in a block is resolved there.
/// </summary>
public class SiemensCallStatementSyntax : ISituNcSyntax
{
    public const string CallKey = "SiemensCall";
    public const string CallName = "Name", Count = "Count";

    /// <summary>
    /// Alternatives, tried in order: a call keyword with an optionally quoted name, an "L" number,
    /// or an identifier of two or more word characters followed by P. Examples: "L123 P3" gives
    /// Name L123, Count 3; "CALL SUB1" gives Name SUB1 and no Count; "MYSUB P=2" gives MYSUB and 2;
    /// a bare "MYSUB" does not match.
    /// </summary>
    static readonly Regex CallRegex = new(
        @"^(?:(?:CALL|PCALL|EXTCALL)\s+""?(?<name>[^""\s]+)""?|(?<name>L\d+)|(?<name>[A-Za-z_]\w+)(?=\s+P))(?:\s+P\s*=?\s*(?<count>\d+))?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensCallStatementSyntax());
    }
    public static string XName => "Siemens.CallStatementSyntax";
    public SiemensCallStatementSyntax() { }
    /// <summary>
    /// The XML element carries no settings, so it is ignored.
    /// </summary>
    public SiemensCallStatementSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        // Trimming first lets the start and end anchors match despite surrounding spaces; null or
        // empty text ends the method.
        var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>()?.Trim();
        if (string.IsNullOrEmpty(text))
            return;
        var m = CallRegex.Match(text);
        if (!m.Success)
            return;
        // The name is kept as written, since IgnoreCase only affects matching.
        var section = new JsonObject { [CallName] = m.Groups["name"].Value };
        // Count is written only when a P clause was present; the digits-only group keeps the parse
        // from seeing a sign or a dot.
        if (m.Groups["count"].Success)
            section[Count] = int.Parse(m.Groups["count"].Value, System.Globalization.CultureInfo.InvariantCulture);
        SoftNcUtil.GetOrCreateNestedObject(json)[CallKey] = section;
        SoftNcUtil.SetAndTrimUnparsedText(json, null);
    }
}
