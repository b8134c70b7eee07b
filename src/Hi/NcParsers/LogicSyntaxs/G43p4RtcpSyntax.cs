/*
 * Turns a G43.4 H_ call into an RTCP state object on the block and carries it from block to block.
 * Build does one of three things: it makes a fresh state from the call, it stops on a cancel code
 * or a tool-height cancel edge, or it deep-copies the previous block's state. When a state is
 * present, its stored tool length becomes a tool-height matrix for the block's resolved rotary
 * position. That matrix is written as the dynamic tool-height entry of the block's transform
 * chain. The carry-over reads the previous node's JSON, so blocks must be built in program order.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using DrameLio.Xyzabc;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Fanuc;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Tool centre point control G43.4 H_: the tool length of offset H is compensated along the tool
    /// axis of the block's rotary position (a dynamic tool-height entry of the transform chain). The
    /// state carries on until G49 or a program end.
    /// </summary>
    public class G43p4RtcpSyntax : ISituNcSyntax
    {
        /// <summary>Section key of the RTCP state.</summary>
        public const string RtcpKey = "Rtcp";
        /// <summary>
        /// Word of the call that holds the offset number; the number is also stored in the state
        /// under this key.
        /// </summary>
        public const string OffsetParam = "H";
        /// <summary>
        /// State key of the tool length in mm found for H. It is 0 when H is 0, when no offset
        /// table is given, or when the lookup fails.
        /// </summary>
        public const string HeightKey = "Height_mm";

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            // TryAdd keeps any generator already registered under this name. The lambda ignores
            // its XML element, so a restored syntax has the default CancelCodes.
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new G43p4RtcpSyntax());
        }

        public static string XName => nameof(G43p4RtcpSyntax);

        /// <summary>Codes that end the RTCP (the tool height syntax may already have taken them).</summary>
        public List<string> CancelCodes { get; set; } = [FlagTakeUtil.G("49")];

        /// <summary>Whether the tool height syntax turned the compensation off on this block.</summary>
        static bool ToolHeightCancels(JsonObject json, LazyLinkedListNode<SyntaxPiece> node)
        {
            static string Term(JsonObject j) => j?[nameof(SituFlag.ToolHeightCompensation)]?[nameof(t.toolOrientation_)]?.GetValue<string>();
            // True only on the edge block, where this block's toolOrientation_ term is
            // SituFlag.IO_ and the previous block held another string. A first block, or one whose
            // previous block has no term, gives false.
            return Term(json) == SituFlag.IO_ && Term(node.Previous?.Value.JsonObject) is string prev && prev != SituFlag.IO_;
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var parsing = FlagTakeUtil.Parsing(json);
            JsonObject state = null;
            if (parsing?[FanucKeywords.G43p4] is JsonObject call)
            {
                // A missing or unreadable H counts as 0, which skips the table lookup below.
                int h = SoftNcUtil.GetParsedInt(call, OffsetParam, syntaxPieceNode.Value, ncDiagnosticProgress) ?? 0;
                var offsets = ncDependencyList?.OfType<IToolOffsetConfig>().FirstOrDefault();
                double height = h != 0 && offsets != null && offsets.TryGetToolHeightOffset_mm(h, out double mm) ? mm : 0;
                if (h != 0 && offsets == null)
                    ncDiagnosticProgress?.ConfigurationWarningFmt(syntaxPieceNode.Value, XName, $"{FanucKeywords.G43p4} {OffsetParam}{h}: no tool offset table; the tool length is 0.");
                state = new JsonObject { [StringTable.GetString447()] = FanucKeywords.G43p4, [OffsetParam] = h, [HeightKey] = height };
                // Removing the call and pruning leaves no consumed G43.4 entry in the parsing
                // section.
                parsing.Remove(FanucKeywords.G43p4);
                SoftNcUtil.PruneEmptyEntries(json);
            }
            else if (SoftNcUtil.HasFlagInArray(parsing ?? [], CancelCodes.FirstOrDefault() ?? "")
                || ToolHeightCancels(json, syntaxPieceNode))
                return;
            else if (!ProgramEndSyntax.IsResetEdge(syntaxPieceNode) && syntaxPieceNode.Previous?.Value.JsonObject[RtcpKey] is JsonObject prev)
                state = (JsonObject)prev.DeepClone();
            // Returning with no state (a cancel, a reset edge, or no RTCP before) writes no Rtcp
            // key, so the next block's carry-over finds nothing and RTCP stays off.
            if (state == null) return;
            // The carried state is a DeepClone because a JSON node can have only one parent;
            // assigning the previous block's object directly would throw.
            json[RtcpKey] = state;
            double height_mm = SoftNcUtil.GetMachineStateDouble(state, HeightKey) ?? 0;
            var kinematics = ncDependencyList?.OfType<IMachineKinematics>().FirstOrDefault();
            var abc = PivotTransformUtil.ResolveEndpointAbc(syntaxPieceNode, ncDependencyList?.OfType<IMachineAxisConfig>().FirstOrDefault());
            // Unresolved (NaN) angles count as 0; for example, (NaN, 0, 90) becomes (0, 0, 90).
            abc = new vec3d_t(double.IsNaN(abc.X) ? 0 : abc.X, double.IsNaN(abc.Y) ? 0 : abc.Y, double.IsNaN(abc.Z) ? 0 : abc.Z);
            // Without kinematics the length is a plain Z shift: Height_mm 100 gives a translation
            // of (0, 0, 100) whatever the angles.
            var mat = kinematics != null
                ? TransformationUtil.MakeToolHeightMat(kinematics, abc, height_mm)
                : new mat4d_t { Trans = vec3d_t.UnitZ * height_mm };
            // Writes a dynamic entry under ToolHeightCompensationSource, replacing any entry this
            // block already has under that source.
            TransformationUtil.AddOrReplaceTransform(json, TransformationUtil.ToolHeightCompensationSource, TransformationUtil.KindDynamic, mat);
        }
    }
}
