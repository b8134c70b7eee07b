/*
 * Expands a G83 block into an explicit path of rapid and feed points. Build reads the cycle words
 * through CannedCycleUtil, rejects a peck depth that is not positive, and takes the clearance from
 * the first ICannedCycleConfig dependency or the default. It then builds the point list, clears
 * the cycle flags and writes the motion sentence, whose end point is X, Y at the return height.
 */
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
    /// Peck drilling cycle G83: after the rapid to R, every peck feeds Q deeper, retracts at rapid to R
    /// and rapids back down to the clearance above the previous depth
    /// (<see cref="ICannedCycleConfig.PeckRetractionDistance_mm"/>); the last peck ends at Z.
    /// </summary>
    public class PeckDrillingCycleSyntax : ISituNcSyntax
    {
        /// <summary>Clearance above the previous depth when no <see cref="ICannedCycleConfig"/> is given.</summary>
        public const double DefaultClearance_mm = 1.0;

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, _, _, _, _) => new PeckDrillingCycleSyntax());
        }

        public static string XName => nameof(PeckDrillingCycleSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        private static readonly string[] s_codes = [IsoKeywords.G83];

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject json = syntaxPieceNode.Value.JsonObject;
            if (!CannedCycleUtil.TryRead(syntaxPieceNode, s_codes, nameof(PeckDrillingCycleSyntax), ncDiagnosticProgress, out var c)) return;
            // Written as a negation so that a NaN Q also fails. A Q of zero would never deepen,
            // and the loop below would not end.
            if (!(c.Q > 0))
            {
                ncDiagnosticProgress?.ValidationErrorFmt(syntaxPieceNode.Value, nameof(PeckDrillingCycleSyntax), $"Address '{c.Address}': the peck depth Q={c.Q} is missing or not positive.");
                return;
            }
            double clearance = ncDependencyList?.OfType<ICannedCycleConfig>().FirstOrDefault()?.PeckRetractionDistance_mm ?? DefaultClearance_mm;
            JsonArray ja =
            [
                MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.InitialZ),
                MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.R),
            ];
            // Trace with R=2, Z=-10, Q=4, clearance 1: feed to -2, rapid to 2; rapid to -1, feed
            // to -6, rapid to 2; rapid to -5, feed to -10, rapid to 2. The loop then stops because
            // -10 is not above -10. If Z is at or above R, no peck is made.
            double depth = c.R;
            while (depth > c.Z)
            {
                // The first peck starts at R and needs no approach. Math.Min keeps the approach
                // point from rising above R.
                if (depth < c.R)
                    ja.Add(MotionJsonBuilder.BuildPointNode(c.X, c.Y, Math.Min(c.R, depth + clearance)));
                // Math.Max clips the last peck at Z, so a remainder smaller than Q is drilled as a
                // short peck.
                depth = Math.Max(c.Z, depth - c.Q);
                ja.Add(MotionJsonBuilder.BuildFeedNode(c.X, c.Y, depth, c.Feed));
                ja.Add(MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.R));
            }
            // When the return height equals R, the tool is already there after the last retract,
            // so no extra move is added.
            if (c.ReturnZ != c.R)
                ja.Add(MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.ReturnZ));
            CycleFeedProcessor.ClearCycleFlags(c.CycleObject, json, c.Address);
            MotionJsonBuilder.WriteMotionSentence(json, c.Address, ja, new vec3d_t(c.X, c.Y, c.ReturnZ));
        }
    }
}
