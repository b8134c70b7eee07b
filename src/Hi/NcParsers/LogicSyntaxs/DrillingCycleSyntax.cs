using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Drilling cycles G81 (drill) and G82 (drill with a dwell at the bottom): rapid to the hole at the
    /// initial level, rapid to R (Z2), feed to Z (Z1), dwell (G82), rapid back to R (G99) or to the
    /// initial level (G98).
    /// </summary>
    public class DrillingCycleSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, _, _, _, _) => new DrillingCycleSyntax());
        }

        public static string XName => nameof(DrillingCycleSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        private static readonly string[] s_codes = [IsoKeywords.G81, IsoKeywords.G82];

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject json = syntaxPieceNode.Value.JsonObject;
            if (!CannedCycleUtil.TryRead(syntaxPieceNode, s_codes, nameof(DrillingCycleSyntax), ncDiagnosticProgress, out var c)) return;
            JsonArray ja =
            [
                MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.InitialZ),
                MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.R),
                MotionJsonBuilder.BuildFeedNode(c.X, c.Y, c.Z, c.Feed),
            ];
            if (c.Address == IsoKeywords.G82 && c.Dwell_s > 0)
                ja.Add(MotionJsonBuilder.BuildSpeedNode(c.Dwell_s));
            ja.Add(MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.ReturnZ));
            CycleFeedProcessor.ClearCycleFlags(c.CycleObject, json, c.Address);
            MotionJsonBuilder.WriteMotionSentence(json, c.Address, ja, new vec3d_t(c.X, c.Y, c.ReturnZ));
        }
    }
}
