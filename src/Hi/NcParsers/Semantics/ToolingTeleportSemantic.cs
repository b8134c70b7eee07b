/*
 * Turns an initialized tool entry with an integer tool number into a teleport act that carries
 * only that number, with no tooling time. Reg registers the same generator under its own XName and
 * under the Siemens tool-change name, so either XML element yields this class. MakeXmlSource
 * always writes its own XName.
 */
namespace Hi.NcParsers.Semantics;

public class ToolingTeleportSemantic : INcSemantic, Hi.Common.XmlUtils.IMakeXmlSource {
    public static void Reg( Hi.Common.XmlUtils.XFactory? factory = null ) {
        factory ??= Hi.Common.XmlUtils.XFactory.Default;
        factory.Generators.TryAdd( XName, (
    (node, baseDirectory, relFile, messenger, parameters) => {
        return new ToolingTeleportSemantic();
    }) );

        // Siemens
        factory.Generators.TryAdd( Siemens.ToolChangeSemantic.XName, (
    (node, baseDirectory, relFile, messenger, parameters) => {
        return new ToolingTeleportSemantic();
    }) );
    }

    public static string XName => NcAddress.E._ToolingSemantic.ToString();

    public System.Xml.Linq.XElement MakeXmlSource(
string baseDirectory,
string relFile,
bool exhibitionOnly ) {

        return new System.Xml.Linq.XElement( XName );
    }

    public string DisplayName => XName;

    public System.Collections.Generic.IEnumerable<Numerical.Acts.IAct> Resolve(
        Hi.Common.Collections.LazyLinkedListNode<Hi.NcParsers.Syntaxs.SyntaxPiece> syntaxPieceNode,
        System.Collections.Generic.List<Dependencys.INcDependency> dependencyList,
        NcDiagnosticProgress ncDiagnosticProgress ) {

        var jo_Tool = syntaxPieceNode.Value.JsonObject[
            NcAddress.E._Tool.ToString() ]?.AsObject();
        if ( jo_Tool is null ) {
            yield break;
        }

        if ( jo_Tool[ NcAddress.E.IsInitialized.ToString() ]
            ?.GetValue<bool>() is not true ) {

            yield break;
        }

        var tn_node = jo_Tool[ NcAddress.E.Tool.ToString() ];
        if ( tn_node is null )
            yield break;
        // Only an integer value passes. A string tool name is dropped without a diagnostic, unlike
        // the name lookup in ToolChangeSemantic.
        if ( tn_node is not System.Text.Json.Nodes.JsonValue tn_value
            || !tn_value.TryGetValue<int>( out var toolNumber ) )
            yield break;

        yield return new Numerical.Acts.ActToolingTeleport(
            toolNumber );

    }
}
