/*
 * Recognizes a block whose whole trimmed text is IF with a condition, ELSE, or ENDIF. It records
 * the operation in the nested Siemens section and clears the block text. Anything else in the
 * block, including extra text beside ELSE or ENDIF, leaves the block untouched.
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
/// Block IF: "IF condition", "ELSE" and "ENDIF" standing alone in a block (a conditional GOTO is
/// taken earlier by <see cref="SiemensGotoParsingSyntax"/>). Writes the nested Siemens section
/// (Operation, Condition) that <see cref="SiemensIfSyntax"/> reads.
/// </summary>
public class SiemensIfParsingSyntax : ISituNcSyntax
{
    /// <summary>
    /// The condition takes all the rest of the block. If this ran before the jump parsing, "IF c
    /// GOTOF L" would become a block IF with the GOTO inside its condition.
    /// </summary>
    static readonly Regex IfRegex = new($@"^(?:{SiemensKeywords.If}\s+(?<cond>.+)|(?<else>{SiemensKeywords.Else})|(?<end>{SiemensKeywords.Endif}))\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensIfParsingSyntax());
    }
    public static string XName => "Siemens.IfParsingSyntax";
    public SiemensIfParsingSyntax() { }
    public SiemensIfParsingSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>();
        if (text is null)
            return;
        var m = IfRegex.Match(text.Trim());
        if (!m.Success)
            return;
        var section = new JsonObject();
        // Exactly one alternative matched, so a block without a condition is ELSE or ENDIF.
        if (m.Groups["cond"].Success)
        {
            section[DynamicXml.Operation] = NcOperations.SiemensIf;
            section[DynamicXml.Condition] = m.Groups["cond"].Value.Trim();
        }
        else
            section[DynamicXml.Operation] = m.Groups["else"].Success ? NcOperations.SiemensElse : NcOperations.SiemensIfEnd;
        SoftNcUtil.GetOrCreateNestedObject(json)[DynamicXml.Siemens] = section;
        // The whole text has been consumed, so the block carries nothing else to parse.
        SoftNcUtil.SetAndTrimUnparsedText(json, null);
    }
}
