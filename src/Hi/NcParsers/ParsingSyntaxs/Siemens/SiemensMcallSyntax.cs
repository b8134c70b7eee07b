using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Siemens;
using Hi.NcParsers.LogicSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens;

/// <summary>
/// Modal call MCALL. "MCALL CYCLEnn(...)" leaves the cycle call to <see cref="SiemensCycleCallSyntax"/>
/// and marks it modal (<see cref="ModalKey"/>); "MCALL name(values)" of a programming-assistant cycle
/// and a bare "MCALL" (which ends the modal call) write the ProgrammingAssistant section (PaType, PaVals)
/// that <see cref="SiemensModalCycleSyntax"/> reads.
/// </summary>
public class SiemensMcallSyntax : ISituNcSyntax
{
    /// <summary>Top-level key of a block whose cycle call is modal; <see cref="SiemensCycleCallSyntax"/> sets it to the cycle's ISO words.</summary>
    public const string ModalKey = "SiemensMcall";
    static readonly Regex McallRegex = new($@"(?<=^|\s){SiemensKeywords.Mcall}(?=\s|$)\s*(?:(?<name>[A-Za-z_]\w*)\s*\((?<vals>[^()]*)\))?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensMcallSyntax());
    }
    public static string XName => "Siemens.McallSyntax";
    public SiemensMcallSyntax() { }
    public SiemensMcallSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>();
        if (text is null)
            return;
        var m = McallRegex.Match(text);
        if (!m.Success)
            return;
        var name = m.Groups["name"].Value;
        if (SiemensCycleCallSyntax.IsCycleName(name))
        {
            json[ModalKey] = true;
            SoftNcUtil.SetAndTrimUnparsedText(json, text.Remove(m.Index, m.Groups["name"].Index - m.Index));
            return;
        }
        var section = new JsonObject { [Identifiers.PaType] = m.Groups["name"].Success ? name : null };
        if (m.Groups["vals"].Success)
            section[Identifiers.PaVals] = new JsonArray(m.Groups["vals"].Value.Split(',').Select(v => (JsonNode?)JsonValue.Create(v.Trim())).ToArray());
        SoftNcUtil.GetOrCreateNestedObject(json)[Identifiers.ProgrammingAssistant] = section;
        SoftNcUtil.SetAndTrimUnparsedText(json, text.Remove(m.Index, m.Length));
    }
}
