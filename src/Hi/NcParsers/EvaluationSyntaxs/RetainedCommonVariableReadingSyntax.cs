/*
 * Seeds a RetainedCommonVariableTable from numeric values under a piece's program-result
 * local-variable object, then removes the seeded entries from the JSON and prunes emptied
 * containers. Reg registers both the table and this syntax with an XFactory. The syntax holds no
 * state, so its XML form is an empty element and the XML constructor ignores its input.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs;

/// <summary>
/// SoftNc Trigger for retained numeric common variable seeding.
/// </summary>
public class RetainedCommonVariableReadingSyntax : ISituNcSyntax
{
    public static void Reg(XFactory factory = null)
    {
        if (factory is null)
        {
            factory = XFactory.Default;
        }

        RetainedCommonVariableTable.Reg(factory);
        // TryAdd keeps an existing generator, so calling Reg again does not replace it.
        factory.Generators.TryAdd(
            XName,
            static (e, _, _, _, _) => new RetainedCommonVariableReadingSyntax(e));
    }

    public static string XName => "RetainedCommonVariableReadingSyntax";

    public RetainedCommonVariableReadingSyntax()
    {
    }

    public RetainedCommonVariableReadingSyntax(XElement src)
    {
    }

    public XElement MakeXmlSource(
        string baseDirectory,
        string relFile,
        bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string Name => XName;

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var retainedRoot = json[XmlNames.ProgramResultKey]?.AsObject()?[XmlNames.LocalVariablesKey];
        if (retainedRoot is not JsonObject retainedNode ||
            retainedNode.Count == 0)
        {
            return;
        }

        // Only the first table in the dependency list is seeded; without one the JSON is left
        // unchanged.
        var table = ncDependencyList
            .OfType<RetainedCommonVariableTable>()
            .FirstOrDefault();
        if (table is null)
        {
            return;
        }

        var seededKeys = new List<string>();
        foreach (var pair in retainedNode)
        {
            // Entries whose key does not parse to an index bounded by 500 and 999, or whose value
            // is not a number, stay in the JSON. Example: an entry parsing to index 600 with value
            // 1.5 sets variable 600 to 1.5 and is queued for removal.
            if (!ValueParser.TryParseHashIndex(pair.Key, 500, 999, out var index) ||
                !ValueParser.TryParseNumber(pair.Value, out var value))
            {
                continue;
            }

            table.SetVariable(index, value);
            seededKeys.Add(pair.Key);
        }

        // When nothing was seeded, the JSON is left exactly as it was, with no pruning.
        if (seededKeys.Count == 0)
        {
            return;
        }

        // Removal happens after the loop because changing a JsonObject while enumerating it
        // throws.
        foreach (var key in seededKeys)
        {
            retainedNode.Remove(key);
        }

        SoftNcUtil.PruneEmptyEntries(json);
    }
}
