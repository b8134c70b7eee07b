/*
 * Turns a block's tool orientation vector into degrees for the machine's rotary axes and writes
 * them into the block's machine section. Build reads the vector from the block's JSON and finds
 * the kinematics in the dependency list. It then rotates the vector by the rotation part of the
 * block's composed transform and asks the kinematics for a rotary solution within the travel
 * limits. If the vector is absent, the block is left as it is; if the kinematics or a solution is
 * missing, a diagnostic is reported and the block is also left as it is.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using DrameLio.Xyzabc;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs.Heidenhain;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Tool orientation vector of a block (the vector a straight line gives for the tool axis,
    /// <see cref="SyntaxNamesForXyz.PipVector"/>) to machine rotary positions: the vector is turned from
    /// the program frame to the table by the rotation of the block's transforms and solved by the
    /// machine kinematics within the rotary travel. Axes the block programs itself are kept.
    /// </summary>
    public class OrientationVectorResolveSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new OrientationVectorResolveSyntax());
        }

        public static string XName => nameof(OrientationVectorResolveSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            // Blocks without a valued vector are skipped. A missing component counts as 0, so a
            // vector giving only Z=1 becomes (0, 0, 1).
            if (json[SyntaxNamesForXyz.PipVector]?[NcSaxNames.Valued] is not JsonObject valued) return;
            var v = new vec3d_t(
                SoftNcUtil.GetMachineStateDouble(valued, NcSaxNames.X) ?? 0,
                SoftNcUtil.GetMachineStateDouble(valued, NcSaxNames.Y) ?? 0,
                SoftNcUtil.GetMachineStateDouble(valued, NcSaxNames.Z) ?? 0);
            // A null dependency list also ends in null here, which takes the configuration-error
            // path.
            var kinematics = ncDependencyList?.OfType<IMachineKinematics>().FirstOrDefault();
            if (kinematics == null)
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(syntaxPieceNode.Value, XName, $"The tool orientation vector ({v.X}, {v.Y}, {v.Z}) needs the machine kinematics; the rotary axes are not moved.");
                return;
            }
            // The translation is dropped because a direction must only be rotated, not shifted.
            var table = TransformationUtil.GetComposedTransform(json).NoTransMat;
            // Normalizing lets any length through, so (0, 0, 2) is solved as (0, 0, 1).
            var onTable = (v * table).GetNormalized();
            if (!kinematics.OrientationToMcAbc(onTable, StrokeLimitUtil.RotaryTravel(ncDependencyList), out vec3d_t abc_rad))
            {
                ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value, XName, $"No rotary position points the tool along ({onTable.X}, {onTable.Y}, {onTable.Z}).");
                return;
            }
            // Reuses the block's machine section or attaches a new one; the assignment expression
            // yields the new node for the cast.
            var mc = json[McAbcSyntax.McKey] as JsonObject ?? (JsonObject)(json[McAbcSyntax.McKey] = new JsonObject());
            string[] abc = [App.Localization.StringTable.CachedText155(), App.Localization.StringTable.CachedText156(), App.Localization.StringTable.CachedText157()];
            var axes = McAbcSyntax.RotaryAxes(ncDependencyList);
            // An axis is written only if the machine has it as a rotary axis, the block does not
            // already program it (programmed values win), and the solver gave a number for it.
            // Component i of the solution goes to the name at index i, converted from radians, so
            // π/2 becomes 90.
            for (int i = 0; i < 3; i++)
                if (axes.Contains(abc[i]) && mc[abc[i]] == null && !double.IsNaN(abc_rad.At(i)))
                    mc[abc[i]] = MathUtil.ToDeg(abc_rad.At(i));
        }
    }
}
