/*
 * Builds each block's user-variable table from a copy of the previous block's table. It adds the
 * names declared in the DEF section, then applies assignments only to names already in the table.
 * DEF entries and the applied assignments are removed from the nested object. Because every block
 * copies its predecessor, blocks must be built in order, and a block that writes nothing still
 * repeats the inherited values.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// Carries the user variables (DEF) from block to block in the top-level <see cref="NamedVariablesKey"/>
/// section that <see cref="SiemensNamedVariableLookup"/> reads: the previous block's values, then this
/// block's evaluated declarations (<see cref="SiemensDefStatementSyntax.DefKey"/>) and assignments of
/// declared names.
/// </summary>
public class SiemensNamedVariableReadingSyntax : ISituNcSyntax
{
    /// <summary>
    /// The same key as the lookup, so the lookup reads what this syntax writes.
    /// </summary>
    public const string NamedVariablesKey = SiemensNamedVariableLookup.NamedVariablesKey;

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensNamedVariableReadingSyntax());
    }
    public static string XName => "Siemens.NamedVariableReadingSyntax";
    public SiemensNamedVariableReadingSyntax() { }
    public SiemensNamedVariableReadingSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        // The deep clone keeps edits on this block from changing the previous block's table.
        var variables = syntaxPieceNode.Previous?.Value.JsonObject[NamedVariablesKey]?.DeepClone() as JsonObject ?? new JsonObject();
        var nested = SoftNcUtil.GetNestedObject(json);
        if (nested?[SiemensDefStatementSyntax.DefKey] is JsonObject defs)
        {
            foreach (var (name, value) in defs)
                variables[name] = value?.GetDouble() ?? 0;
            nested.Remove(SiemensDefStatementSyntax.DefKey);
        }
        if (nested?[SiemensDefStatementSyntax.AssignKey] is JsonObject assigns)
        {
            // A list snapshot allows entries to be removed while iterating.
            foreach (var (name, value) in assigns.ToList())
            {
                // $ system variables and undeclared names, R parameters among them, stay in the
                // section for other readers.
                if (name[0] == '$' || !variables.ContainsKey(name))
                    continue;
                // A non-numeric value warns and stays in the assignment section.
                if (value?.GetDouble() is not double v)
                {
                    ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPieceNode.Value, LinearizationStatic.UnsupportedCase, $"Siemens {name} = {value} is not a number.");
                    continue;
                }
                variables[name] = v;
                assigns.Remove(name);
            }
        }
        if (nested is not null)
            SoftNcUtil.PruneEmptyEntries(json);
        if (variables.Count > 0)
            json[NamedVariablesKey] = variables;
    }
}
