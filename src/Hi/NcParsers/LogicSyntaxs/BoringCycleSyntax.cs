/*
 * Expands a G85, G86 or G89 boring block on a parsed NC piece into explicit motion nodes. `Reg`
 * registers a generator with an `XFactory`. `Build` takes the first matching cycle entry and
 * parses X, Y, Z1 and Z2, stopping if any is missing. It warns on a bad Z order, dwell or feed. It
 * then writes a rapid approach, a feed down to Z1 and an address-specific retract, and clears the
 * cycle flags.
 */
using System.Xml.Linq;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Syntaxs;
using Hi.Geom;
using DrameLio;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs
{
    public class BoringCycleSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            // `TryAdd` leaves an existing generator under this name in place; a null factory means
            // `XFactory.Default`.
            _ = factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, res, args) => new BoringCycleSyntax(src));
        }
        public static string XName => Synonyms.BoringCycleSyntax;

        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        public BoringCycleSyntax()
        {
        }

        /// <summary>
        /// The element carries no settings and is ignored.
        /// </summary>
        public BoringCycleSyntax(XElement src)
        {
        }

        public string Name => XName;

        /// <summary>
        /// Order matters only when several of these are present: `FindFirstCycleBlock` picks one of
        /// them.
        /// </summary>
        private static readonly string[] s_gwJNames = [Keyword_Json.G85, Keyword_Json.G86, Keyword_Json.G89];

        /// <summary>
        /// Build JsonObject data for G85, G86 or G89.
        /// G89 dwells at the bottom; G86 retracts at rapid between two spindle commands, the others retract at feed.
        /// </summary>
        public void Build
        (
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress
        )
        {
            JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;
            JsonObject? gwJsonObject = jsonObject[Keyword_Json.CannedCycle]?.AsObject();
            if (gwJsonObject is null) return;

            var tuple = CycleFeedProcessor.FindFirstCycleBlock(gwJsonObject, s_gwJNames);
            if (tuple is null) return;

            (string address, JsonObject gwJ) = tuple.Value;

            SyntaxPiece carrier = syntaxPieceNode.Value;
            double x = SoftNcUtil.GetParsedDouble(gwJ, Keyword_Json.X, carrier, ncDiagnosticProgress) ?? double.NaN;
            double y = SoftNcUtil.GetParsedDouble(gwJ, Keyword_Json.Y, carrier, ncDiagnosticProgress) ?? double.NaN;
            double z1 = SoftNcUtil.GetParsedDouble(gwJ, Keyword_Json.Z1, carrier, ncDiagnosticProgress) ?? double.NaN;
            double z2 = SoftNcUtil.GetParsedDouble(gwJ, Keyword_Json.Z2, carrier, ncDiagnosticProgress) ?? double.NaN;
            // Missing values become NaN, and any NaN abandons the build with nothing written.
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z1) || double.IsNaN(z2))
            {
                ncDiagnosticProgress.ValidationWarningFmt(
                    carrier, nameof(BoringCycleSyntax),
                    $"Address '{address}': vars X/Y/Z1/Z2=[{x}, {y}, {z1}, {z2}] 不可解, Cannot resolve.");
                return;
            }

            // In this cycle Z2 is the upper level reached at rapid and Z1 is the bottom reached at
            // feed. A reversed pair only warns.
            if (z1 >= z2)
            {
                ncDiagnosticProgress.ValidationWarningFmt(
                    carrier, nameof(BoringCycleSyntax),
                    $"Address '{address}': vars Z1=[{z1}] v.s. Z2=[{z2}] 敬法, Z1 it is excepted to be less than Z2.");
            }

            // The dwell is read and checked for every address, but only G89 adds it to the motion
            // below.
            double dwell = CycleFeedProcessor.GetDwellSeconds(gwJ, carrier, ncDiagnosticProgress);
            if(dwell < 0)
            {
                ncDiagnosticProgress.ValidationWarningFmt(
                    carrier, nameof(BoringCycleSyntax),
                    $"Address '{address}': vars Dwell=[{dwell}] 敬法, Dwell is excepted to be positive or zero.");
            }

            double feed = CycleFeedProcessor.ApplyDwellDelay(gwJ, jsonObject, carrier, ncDiagnosticProgress);
            if (feed <= 0)
            {
                ncDiagnosticProgress.ValidationWarningFmt(
                    carrier, nameof(BoringCycleSyntax),
                    $"Address '{address}': vars Feed=[{feed}] 敬法, Feed is excepted to be positive.");
            }

            // Despite its name, this holds the position before the cycle; its Z is the approach
            // height and the G98-style retract height.
            vec3d_t xyzNew = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);
            double zOld = xyzNew.Z;
            // Under G99 the tool returns to the Z2 level; any other mode returns to the previous
            // Z. Example: zOld=50, z2=5, z1=-20 retracts to 5 with G99 and to 50 otherwise.
            double rapidZ = CycleFeedProcessor.GetCycleModeOrDefault(jsonObject) == Keywords_G.G99 ? z2 : zOld;

            JsonArray ja =
            [
                MotionJsonBuilder.BuildPointNode(x, y, zOld),
                MotionJsonBuilder.BuildPointNode(x, y, z2),
                MotionJsonBuilder.BuildFeedNode(x, y, z1, feed),
            ];
            // G89 gets a dwell node at the bottom, and only when the dwell is positive.
            if (address == Keyword_Json.G89 && dwell > 0)
            {
                ja.Add(MotionJsonBuilder.BuildSpeedNode(dwell));
            }

            // G86 adds a CCW spindle node, then the rapid retract, then a CW spindle node.
            if (address == Keyword_Json.G86)
            {
                ja.Add(MotionJsonBuilder.BuildSpindleNode(SpindleDirection.CCW));
                ja.Add(MotionJsonBuilder.BuildPointNode(x, y, rapidZ));
                ja.Add(MotionJsonBuilder.BuildSpindleNode(SpindleDirection.CW));
            }
            else
            {
                // G85 and G89 retract at the cutting feed rather than at rapid.
                ja.Add(MotionJsonBuilder.BuildFeedNode(x, y, rapidZ, feed));
            }

            CycleFeedProcessor.ClearCycleFlags(gwJsonObject, jsonObject, address);
            // The recorded end position is the retract point (x, y, rapidZ).
            MotionJsonBuilder.WriteMotionSentence(jsonObject, address, ja, new vec3d_t(x, y, rapidZ));
        }
    }
}
