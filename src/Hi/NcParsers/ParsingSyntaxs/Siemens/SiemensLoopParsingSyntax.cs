/*
 * Recognizes a block whose whole trimmed text is one loop statement and records it for the loop
 * syntax, or records a section repetition for the repeat syntax. The loop pattern is tried first,
 * and the section-repeat pattern only when it fails. Either success clears the block text;
 * otherwise the block is left as it was.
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
/// Loop statements standing alone in a block: LOOP/ENDLOOP, WHILE condition/ENDWHILE,
/// FOR variable=start TO end/ENDFOR, REPEAT/UNTIL condition. Writes the nested
/// <see cref="LoopKey"/> section (Operation, Condition, Variable, Start, End) that
/// <see cref="SiemensLoopSyntax"/> reads. "REPEAT start [end] P=count" (a section repetition)
/// goes to the RepeatParam section that <see cref="SiemensRepeatSyntax"/> reads.
/// </summary>
public class SiemensLoopParsingSyntax : ISituNcSyntax
{
    public const string LoopKey = "SiemensLoop";
    /// <summary>
    /// Key names of the FOR fields in the loop section.
    /// </summary>
    public const string Variable = nameof(Variable), Start = nameof(Start), End = nameof(End);

    /// <summary>
    /// All three alternatives fill the same op group. A bare keyword must stand alone, so "REPEAT
    /// LBL1 P=3" fails here and falls through to the section-repeat pattern. The FOR variable may
    /// contain $, brackets and commas, and the lazy start ends at the first " TO ".
    /// </summary>
    static readonly Regex LoopRegex = new(
        $@"^(?:(?<op>{SiemensKeywords.Loop}|{SiemensKeywords.Endloop}|{SiemensKeywords.Endwhile}|{SiemensKeywords.Endfor}|{SiemensKeywords.Repeat})" +
        $@"|(?<op>{SiemensKeywords.While}|{SiemensKeywords.Until})\s+(?<cond>.+)" +
        $@"|(?<op>{SiemensKeywords.For})\s+(?<var>[$A-Za-z_][\w\[\],]*)\s*=\s*(?<start>.+?)\s+{SiemensKeywords.To}\s+(?<end>.+))\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Takes a start label, an optional end label and an optional count, with "=" after P optional.
    /// "REPEAT A B P=3" gives Name A, Interval B and Count 3.
    /// </summary>
    static readonly Regex SectionRepeatRegex = new(
        $@"^{SiemensKeywords.Repeat}\s+(?<from>[A-Za-z_]\w*)(?:\s+(?<to>[A-Za-z_]\w*))?(?:\s+P\s*=?\s*(?<count>\d+))?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensLoopParsingSyntax());
    }
    public static string XName => "Siemens.LoopParsingSyntax";
    public SiemensLoopParsingSyntax() { }
    public SiemensLoopParsingSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>()?.Trim();
        if (string.IsNullOrEmpty(text))
            return;
        var m = LoopRegex.Match(text);
        if (m.Success)
        {
            // The operation is the uppercased keyword itself, so "endwhile" is stored as
            // "ENDWHILE".
            var section = new JsonObject { [DynamicXml.Operation] = m.Groups["op"].Value.ToUpperInvariant() };
            if (m.Groups["cond"].Success) section[DynamicXml.Condition] = m.Groups["cond"].Value.Trim();
            if (m.Groups["var"].Success)
            {
                section[Variable] = new JsonArray(m.Groups["var"].Value.ToUpperInvariant()); // kept from the variable evaluator
                // "FOR R1=0 TO 10" gives Variable ["R1"], Start "0" and End "10". Start and end
                // stay as unevaluated text.
                section[Start] = m.Groups["start"].Value.Trim();
                section[End] = m.Groups["end"].Value.Trim();
            }
            SoftNcUtil.GetOrCreateNestedObject(json)[LoopKey] = section;
        }
        else if ((m = SectionRepeatRegex.Match(text)).Success)
        {
            var section = new JsonObject { [SoftNcExtensionAccessors.Name] = m.Groups["from"].Value };
            if (m.Groups["to"].Success) section[SoftNcExtensionAccessors.Interval] = m.Groups["to"].Value;
            // Without P, no Count is written.
            if (m.Groups["count"].Success) section[SoftNcExtensionAccessors.Count] = int.Parse(m.Groups["count"].Value);
            SoftNcUtil.GetOrCreateNestedObject(json)[SoftNcExtensionAccessors.RepeatParam] = section;
        }
        else
            return;
        SoftNcUtil.SetAndTrimUnparsedText(json, null);
    }
}
