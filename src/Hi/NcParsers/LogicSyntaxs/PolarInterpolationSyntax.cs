/*
 * Keeps a polar interpolation section on every piece from the on code to the off code. Build takes
 * the last on or off code of the block. An off code writes nothing, an on code builds a fresh
 * section from the piece's plane, and no code copies the previous piece's section unless the piece
 * follows a program end. IsActive only tests whether the section is present, so that presence is
 * the whole on/off state. The plane must already be recorded on the piece, otherwise
 * GetPlaneNormalDir falls back to the Z-normal pair.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using DrameLio.Args;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Polar coordinate interpolation G12.1 (on) / G13.1 (off). While on, every piece carries the polar
    /// state: the linear/rotary pair of the working plane (XC for G17, ZB for G18, YA for G19) and the
    /// polar centre (the program origin), which the polar coordinate syntax and motions read.
    /// </summary>
    public class PolarInterpolationSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new PolarInterpolationSyntax(e));
        }

        public static string XName => nameof(PolarInterpolationSyntax);

        public List<string> OnCodes { get; set; } = [FlagTakeUtil.G("12.1")];
        public List<string> OffCodes { get; set; } = [FlagTakeUtil.G("13.1")];

        public PolarInterpolationSyntax() { }

        public PolarInterpolationSyntax(XElement src)
        {
            OnCodes = FlagTakeUtil.ReadCodes(src, nameof(OnCodes), OnCodes);
            OffCodes = FlagTakeUtil.ReadCodes(src, nameof(OffCodes), OffCodes);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, FlagTakeUtil.CodesXml(nameof(OnCodes), OnCodes), FlagTakeUtil.CodesXml(nameof(OffCodes), OffCodes));

        public string Name => XName;

        /// <summary>Whether a piece is in polar interpolation.</summary>
        public static bool IsActive(JsonObject json) => json?[StringTable.OffsetSectionKey()] is JsonObject;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            // If a block gives both an on and an off code, only the last one counts.
            var code = FlagTakeUtil.TakeLast(json, [.. OnCodes, .. OffCodes]);
            // Writing nothing leaves this piece inactive, so the pieces after it have nothing to
            // copy.
            if (code != null && OffCodes.Contains(code, StringComparer.OrdinalIgnoreCase)) return;
            if (code == null)
            {
                // A reset edge ends polar mode without an off code. A previous piece without the
                // section means polar mode was not on.
                if (ProgramEndSyntax.IsResetEdge(syntaxPieceNode) || syntaxPieceNode.Previous?.Value.JsonObject[StringTable.OffsetSectionKey()] is not JsonObject prev) return;
                // Each value is deep-cloned because a JsonNode can belong to only one parent.
                // Attaching the previous piece's nodes directly would throw.
                json[StringTable.OffsetSectionKey()] = new JsonObject
                {
                    [StringTable.GetString447()] = prev[StringTable.GetString447()]?.DeepClone(),
                    [StringTable.DirectionKey()] = prev[StringTable.DirectionKey()]?.DeepClone(),
                    [StringTable.OffsetStateKey()] = prev[StringTable.OffsetStateKey()]?.DeepClone(),
                };
                return;
            }
            // Normal axis 0 (YZ plane) gives the X-normal pair, 1 (ZX) gives the Y-normal pair,
            // and 2 or an unset plane gives the Z-normal pair.
            var pair = PlaneSelectSyntax.GetPlaneNormalDir(json) switch
            {
                0 => PolarPairDef.XNormalPair,
                1 => PolarPairDef.YNormalPair,
                _ => PolarPairDef.ZNormalPair,
            };
            var section = new JsonObject { [StringTable.GetString447()] = code, [StringTable.DirectionKey()] = pair.Dir };
            // The centre is stored as the zero vector, which is the program origin.
            SoftNcUtil.SetVec3d(section, StringTable.OffsetStateKey(), vec3d_t.Zero);
            json[StringTable.OffsetSectionKey()] = section;
        }
    }
}
