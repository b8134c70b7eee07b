/*
 * Turns a block's unparsed text into variable declarations or assignments for the variable
 * evaluator. A whole-block DEF statement is split into items, and each item's name and initial
 * text go to the DefKey section before the block text is cleared. Otherwise the text is scanned
 * for assignments whose key is an R parameter, a preset-prefixed R word, a system variable, or a
 * name that the previous block's named-variable set already holds. Each accepted assignment's
 * right-hand text goes to the AssignKey section and is cut out of the block text.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens;

/// <summary>
/// Value statements: "DEF type NAME[=value], ..." declarations go to the nested <see cref="DefKey"/>
/// section, and assignments "Rn=expr", "$SYSVAR[..]=expr" and "NAME=expr" of a declared name go to
/// the nested <see cref="AssignKey"/> section, each as its right-hand text for the variable evaluator.
/// The reading syntaxes of the evaluation bundle store the evaluated values.
/// </summary>
public class SiemensDefStatementSyntax : ISituNcSyntax
{
    public const string DefKey = "SiemensDef";
    public const string AssignKey = "SiemensAssign";

    /// <summary>
    /// The match must cover the whole block: DEF, one of the listed types (STRING needs its
    /// bracketed length), then the item list. A DEF with any other type leaves the block untouched.
    /// </summary>
    static readonly Regex DefRegex = new(@"^DEF\s+(?:REAL|INT|BOOL|CHAR|STRING\s*\[\s*\d+\s*\]|AXIS|FRAME)\s+(?<items>.+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex ItemRegex = new(@"^\s*(?<name>[A-Za-z_]\w*)\s*(?:\[[^\]]*\])?\s*(?:=\s*(?<value>.+?))?\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex AssignRegex = new(@"(?<=^|\s)(?<key>\$[A-Za-z_]\w*(?:\[[^\]]*\])?|[A-Za-z_]\w*)\s*=(?!=)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex RParamRegex = new(@"^R\d+$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensDefStatementSyntax());
    }
    public static string XName => "Siemens.DefStatementSyntax";
    public SiemensDefStatementSyntax() { }
    public SiemensDefStatementSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>()?.Trim();
        if (string.IsNullOrEmpty(text))
            return;
        var def = DefRegex.Match(text);
        if (def.Success)
        {
            var section = new JsonObject();
            foreach (var item in SplitTopLevel(def.Groups["items"].Value))
            {
                var m = ItemRegex.Match(item);
                // A single item that does not fit aborts the whole statement, so nothing is
                // written and the text stays unparsed.
                if (!m.Success)
                    return;
                // Names are uppercased, and an item without "=" starts at "0". For "DEF REAL A=1,
                // B" the section is {A: "1", B: "0"}, and a repeated name keeps its last value.
                section[m.Groups["name"].Value.ToUpperInvariant()] = m.Groups["value"].Success ? m.Groups["value"].Value : "0";
            }
            SoftNcUtil.GetOrCreateNestedObject(json)[DefKey] = section;
            SoftNcUtil.SetAndTrimUnparsedText(json, null);
            return;
        }
        // Only names declared before this block count, and they are read from the previous node.
        // When that set is null, only R, placeholder R and $ keys are accepted.
        var declared = syntaxPieceNode.Previous?.Value.JsonObject[SiemensNamedVariableReadingSyntax.NamedVariablesKey] as JsonObject;
        JsonObject? assigns = null;
        for (int pos = 0; AssignRegex.Match(text, pos) is { Success: true } m;)
        {
            pos = m.Index + m.Length;
            var key = m.Groups["key"].Value.ToUpperInvariant();
            if (!RParamRegex.IsMatch(key) && !IsPlaceholderR(key) && key[0] != '$' && declared?.ContainsKey(key) != true)
                continue;
            var rhs = text.Substring(pos);
            // The expression parser reports how many characters form the value. A right-hand side
            // it cannot read stays in the text, and scanning moves on past its "=".
            if (!NcExpressionDialectUtil.TryParsePrefix(NcExpressionDialect.Siemens, rhs, out var consumed) || consumed <= 0)
                continue;
            (assigns ??= new JsonObject())[key] = rhs.Substring(0, consumed).Trim();
            // The key, the "=" and the consumed value are cut out. Scanning then restarts at the
            // cut so the next word, now shifted left, is not skipped. A key assigned twice keeps
            // its last value.
            text = text.Remove(m.Index, m.Length + consumed);
            pos = m.Index;
        }
        // With no accepted assignment, the block is left exactly as it was.
        if (assigns is null)
            return;
        SoftNcUtil.GetOrCreateNestedObject(json)[AssignKey] = assigns;
        SoftNcUtil.SetAndTrimUnparsedText(json, text);
    }

    /// <summary>The R word written with the variable prefix of the preset (<see cref="SiemensSyntaxUtil.Kit"/>).</summary>
    internal static bool IsPlaceholderR(string key)
    {
        var prefix = StringTable.CachedText333();
        return key.Length > prefix.Length && key.StartsWith(prefix) && int.TryParse(key.AsSpan(prefix.Length), out _);
    }

    /// <summary>
    /// Splits at commas outside parentheses and brackets, so "A=MAX(1,2), B[3]" gives "A=MAX(1,2)"
    /// and " B[3]". A trailing comma yields an empty last item, which fails ItemRegex and aborts
    /// the statement.
    /// </summary>
    static IEnumerable<string> SplitTopLevel(string s)
    {
        int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] is '(' or '[') depth++;
            else if (s[i] is ')' or ']') depth--;
            else if (s[i] == ',' && depth == 0) { yield return s[start..i]; start = i + 1; }
        }
        yield return s[start..];
    }
}
