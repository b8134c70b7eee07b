using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Completes rotary moves: rotary words resolved only by the incremental resolution (coded
    /// positions) become machine rotary positions, and a block that moves rotary axes without a
    /// machine XYZ gets one: the last program point through the block's transforms when the chain is
    /// dynamic (the point is held while the axes turn), otherwise the previous machine XYZ.
    /// </summary>
    public class McAbcXyzFallbackSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new McAbcXyzFallbackSyntax());
        }

        public static string XName => nameof(McAbcXyzFallbackSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var parsing = FlagTakeUtil.Parsing(json);
            var axes = McAbcSyntax.RotaryAxes(ncDependencyList);
            var mc = json[McAbcSyntax.McKey] as JsonObject;
            foreach (var axis in axes)
            {
                if (parsing?[axis] is not JsonValue v || v.GetDouble() is not double deg) continue;
                mc ??= (JsonObject)(json[McAbcSyntax.McKey] = new JsonObject());
                mc[axis] = deg;
                parsing.Remove(axis);
            }
            SoftNcUtil.PruneEmptyEntries(json);
            if (mc == null || !axes.Any(a => mc[a] != null)) return;
            string[] xyz = [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154()];
            if (xyz.Any(k => mc[k] != null)) return;
            Geom.vec3d_t? machine = TransformationUtil.HasDynamicEntry(json)
                ? ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode) * TransformationUtil.GetComposedTransform(json)
                : ProgramXyzUtil.FindPreviousMc(syntaxPieceNode);
            if (machine is not { } m) return;
            mc[xyz[0]] = m.X;
            mc[xyz[1]] = m.Y;
            mc[xyz[2]] = m.Z;
        }
    }
}
