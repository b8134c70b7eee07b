using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Program XYZ to machine XYZ: the program point of the block is mapped through the composed
    /// transform chain of the block (work offsets, tool length, rotations, pivot). A block whose
    /// machine XYZ is already set (G53, reference return, tool change) is left as it is.
    /// </summary>
    public class McXyzSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new McXyzSyntax());
        }

        public static string XName => nameof(McXyzSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            foreach (var arg in (json[StringTable.MotionKey()]?[StringTable.MotionArgsKey()] as JsonArray ?? []).OfType<JsonObject>())
                if (SoftNcUtil.GetMachineStateVec3d(arg, StringTable.Fq()) is { } p)
                    SoftNcUtil.SetVec3d(arg, McAbcSyntax.McKey, p * TransformationUtil.GetComposedTransform(json));
            if (SoftNcUtil.GetMachineStateVec3d(json, StringTable.Fq()) is not { } program) return;
            var mc = json[McAbcSyntax.McKey] as JsonObject;
            if (mc?[StringTable.CachedText152()] != null || mc?[StringTable.CachedText153()] != null || mc?[StringTable.CachedText154()] != null) return;
            var machine = program * TransformationUtil.GetComposedTransform(json);
            mc ??= (JsonObject)(json[McAbcSyntax.McKey] = new JsonObject());
            mc[StringTable.CachedText152()] = machine.X;
            mc[StringTable.CachedText153()] = machine.Y;
            mc[StringTable.CachedText154()] = machine.Z;
        }
    }
}
