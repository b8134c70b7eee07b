/*
 * Reports the system variables ($ names) that are still in a block's nested object. Direct writes
 * to such variables in the assignment section are warned about and removed. Every string anywhere
 * in the remaining nested object that contains '$' then gets a warning. Nothing is computed, and
 * no value is stored for any variable.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// The system variables ($...) a block leaves after the other evaluation syntaxes: a write that no
/// syntax stored is reported and dropped; a value that still refers to a system variable (no lookup
/// answered it) is reported.
/// </summary>
public class SiemensSystemVariableSyntax : ISituNcSyntax
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensSystemVariableSyntax());
    }
    public static string XName => "Siemens.SystemVariableSyntax";
    public SiemensSystemVariableSyntax() { }
    public SiemensSystemVariableSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var nested = SoftNcUtil.GetNestedObject(json);
        // Without a nested object nothing is reported at all.
        if (nested is null)
            return;
        if (nested[SiemensDefStatementSyntax.AssignKey] is JsonObject assigns)
        {
            // Only assignment keys that begin with '$' are taken, so other assignments stay. The
            // pairs are copied first because entries are removed while looping.
            foreach (var (key, value) in assigns.Where(p => p.Key.StartsWith('$')).ToList())
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPieceNode.Value, LinearizationStatic.UnsupportedCase,
                    $"Siemens system variable {key} = {value} is not simulated; the write is ignored.");
                // One warning is issued per removed write, giving its key and value.
                assigns.Remove(key);
            }
            // Pruning can remove the assignment section, or even the nested object, once they are
            // emptied.
            SoftNcUtil.PruneEmptyEntries(json);
        }
        // The nested object is read again because pruning may have replaced it with nothing, in
        // which case there is nothing to scan. A string is reported once however many '$' it
        // holds.
        foreach (var text in Strings(SoftNcUtil.GetNestedObject(json)).Where(s => s.Contains('$')))
            ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPieceNode.Value, LinearizationStatic.UnsupportedCase,
                $"Siemens system variable in {text} has no value here.");
    }

    /// <summary>
    /// Collects string values depth-first and skips numbers and booleans, e.g.
    /// {"a":["$X",1],"b":{"c":"Y"}} gives "$X" then "Y".
    /// </summary>
    static IEnumerable<string> Strings(JsonNode? node) => node switch
    {
        JsonObject o => o.SelectMany(p => Strings(p.Value)),
        JsonArray a => a.SelectMany(Strings),
        JsonValue v when v.TryGetValue<string>(out var s) => [s],
        _ => [],
    };
}
