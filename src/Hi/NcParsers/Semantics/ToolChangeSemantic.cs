/*
 * Turns an initialized tool entry of a syntax piece into a tooling step act carrying a tool number
 * and a tool change time. The number comes from ResolveToolNumber, which takes an integer directly
 * or looks a name up in the first SiemensToolOffsetTable dependency. The time comes from the first
 * IToolingMcConfig, or zero without one. A string name that cannot be resolved raises warning E6
 * and yields no act.
 */
using Hi.Common.Collections;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Siemens;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Semantics;

public class ToolChangeSemantic : INcSemantic, Hi.Common.XmlUtils.IMakeXmlSource {
    public static void Reg( Hi.Common.XmlUtils.XFactory? factory = null ) {
        factory ??= Hi.Common.XmlUtils.XFactory.Default;
        factory.Generators.TryAdd( XName, (
(node, baseDirectory, relFile, messenger, parameters) => {
    return new ToolChangeSemantic();
    }) );
    }

    public static string XName => NcAddress.E._ToolChangeSemantic.ToString();

    public System.Xml.Linq.XElement MakeXmlSource(
string baseDirectory,
string relFile,
bool exhibitionOnly ) {

        return new System.Xml.Linq.XElement( XName );
    }

    public string DisplayName => XName;

    public System.Collections.Generic.IEnumerable<Numerical.Acts.IAct> Resolve(
        LazyLinkedListNode<Syntaxs.SyntaxPiece> syntaxPieceNode,
        List<INcDependency> dependencyList,
        NcDiagnosticProgress ncDiagnosticProgress ) {

        // The tool entry is read from the piece object itself, not from the phrase entries.
        var jo_Tool = syntaxPieceNode.Value.JsonObject[
            NcAddress.E._Tool.ToString() ]?.AsObject();
        if ( jo_Tool is null ) {
            yield break;
        }

        // Only an entry whose IsInitialized flag is true goes on; a missing or false flag emits
        // nothing.
        if ( jo_Tool[ NcAddress.E.IsInitialized.ToString() ]
            ?.GetValue<bool>() is not true ) {

            yield break;
        }

        var toolNode = jo_Tool[ NcAddress.E.Tool.ToString() ];

        var toolNumber = ResolveToolNumber( toolNode, dependencyList?
            .OfType<SiemensToolOffsetTable>()
            .FirstOrDefault() );
        if ( toolNumber is null ) {
            // A node that is neither resolvable nor a string yields nothing, without a warning.
            if ( toolNode is JsonValue jv
                && jv.TryGetValue<string>( out var nameStr ) ) {
                ncDiagnosticProgress?.UnsupportedWarningFmt(
                    syntaxPieceNode.Value,
                    "E6",
                    $"Tool name '{nameStr}' not found in tool offset table",
                    null );
            }
            yield break;
        }

        var toolingConfig = dependencyList?
            .OfType<IToolingMcConfig>()
            .FirstOrDefault();
        // A missing config, or a null dependency list, gives a zero tooling time instead of
        // stopping the act.
        var toolingTime = toolingConfig?.ToolingTime ?? TimeSpan.Zero;

        yield return new Numerical.Acts.ActToolingStep(
            toolNumber.Value,
            toolingTime );
    }

    internal static int? ResolveToolNumber(
        JsonNode? toolNode, SiemensToolOffsetTable? toolOffsetTable ) {
        if ( toolNode is not JsonValue jv ) {
            return null;
        }

        // 1. Try integer value
        var intVal = Hi.Common.JsonUtil.GetInt( jv );
        if ( intVal.HasValue ) {
            return intVal.Value;
        }

        // 2. Try string: look up in ToolOffsetTable
        if ( jv.TryGetValue<string>( out var name ) ) {
            // Without a table a string name cannot be resolved, which leads the caller to warn E6.
            if ( toolOffsetTable is null ) {
                return null;
            }
            return toolOffsetTable.FindToolNumberByName( name );
        }

        return null;
    }
}
