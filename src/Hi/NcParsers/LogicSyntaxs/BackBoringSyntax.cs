/*
 * Turns a G87 back-boring block, already parsed onto an NC piece, into an explicit sequence of
 * spindle and motion nodes. `Reg` adds a generator for `XName` to an `XFactory`, and that
 * generator builds an instance from an XML element. `Build` reads the piece's canned-cycle object
 * and picks its first G87 entry. It then parses X, Y, Z1, Z2 and an optional ShiftX, and reports
 * unresolved or out-of-range values as validation warnings. Last, it writes eleven motion nodes
 * back onto the same JSON and clears the cycle flags for that address.
 */
using System.Xml.Linq;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using DrameLio;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs
{
    public class BackBoringSyntax : ISituNcSyntax
    {
        /// <summary>
        /// With a null factory, `XFactory.Default` is used. `TryAdd` keeps any generator already
        /// registered under the same name, so calling this again replaces nothing.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            _ = factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, res, args) => new BackBoringSyntax(src));
        }
        public static string XName => Synonyms.BackBoringSyntax;

        /// <summary>
        /// The syntax has no settings, so the bare element is enough to rebuild it; the parameters
        /// are not read.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        public BackBoringSyntax()
        {
        }

        /// <summary>
        /// The element is not read, so both constructors give the same stateless instance.
        /// </summary>
        public BackBoringSyntax(XElement src)
        {
        }

        public string Name => XName;

        /// <summary>
        /// G87 is the only cycle address this syntax builds motion for.
        /// </summary>
        private static readonly string[] s_xyJNames = [Keyword_Json.G87];

        /// <summary>
        /// Build JsonObject data for back boring.
        /// The spindle is oriented and the tool shifted off center, rapids down to Z1, returns to center,
        /// starts the spindle and feeds up to Z2; then it orients, shifts off center again and retracts to the previous Z.
        /// </summary>
        public void Build
        (
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress
        )
        {
            JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;
            JsonObject? bgJsonObject = jsonObject[Keyword_Json.CannedCycle]?.AsObject();
            // A piece without a canned-cycle object is left untouched.
            if (bgJsonObject is null) return;

            // Returns null when no G87 entry is present; otherwise it gives the matched address
            // and that entry's parameter object.
            var tuple = CycleFeedProcessor.FindFirstCycleBlock(bgJsonObject, s_xyJNames);
            if (tuple is null) return;

            (string address, JsonObject xyJ) = tuple.Value;

            SyntaxPiece carrier = syntaxPieceNode.Value;
            // A missing coordinate becomes NaN so the single check below can reject all four
            // together. ShiftX instead defaults to 0, which means no lateral shift.
            double x = SoftNcUtil.GetParsedDouble(xyJ, Keyword_Json.X, carrier, ncDiagnosticProgress) ?? double.NaN;
            double y = SoftNcUtil.GetParsedDouble(xyJ, Keyword_Json.Y, carrier, ncDiagnosticProgress) ?? double.NaN;
            double z1 = SoftNcUtil.GetParsedDouble(xyJ, Keyword_Json.Z1, carrier, ncDiagnosticProgress) ?? double.NaN;
            double z2 = SoftNcUtil.GetParsedDouble(xyJ, Keyword_Json.Z2, carrier, ncDiagnosticProgress) ?? double.NaN;
            double shiftX = SoftNcUtil.GetParsedDouble(xyJ, Keyword_Json.Auxiliary.ShiftX, carrier, ncDiagnosticProgress) ?? 0.0;

            // Any unresolved coordinate abandons the build before anything is written, so the
            // cycle flags stay on the piece.
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z1) || double.IsNaN(z2))
            {
                ncDiagnosticProgress.ValidationWarningFmt(
                    carrier, nameof(BackBoringSyntax),
                    $"Address '{address}': vars X/Y/Z1/Z2=[{x}, {y}, {z1}, {z2}] 不可解, Cannot resolve.");
                return;
            }

            // Here Z1 is the lower start level and the feed runs upward to Z2. A reversed or equal
            // pair only warns, and the motion is still built.
            if (z1 >= z2)
            {
                ncDiagnosticProgress.ValidationWarningFmt(
                    carrier, nameof(BackBoringSyntax),
                    $"Address '{address}': vars Z1=[{z1}] v.s. Z2=[{z2}] 敬法, Z1 it is excepted to be less than Z2.");
            }

            if (shiftX < 0)
            {
                ncDiagnosticProgress.ValidationWarningFmt(
                    carrier, nameof(BackBoringSyntax),
                    $"Address '{address}': vars ShiftX=[{shiftX}] 敬法, ShiftX is excepted to be positive.");
            }

            // The feed from `ApplyDwellDelay` goes into the feed node even when it is zero or
            // negative; that case only warns.
            double feed = CycleFeedProcessor.ApplyDwellDelay(xyJ, jsonObject, carrier, ncDiagnosticProgress);
            if (feed <= 0)
            {
                ncDiagnosticProgress.ValidationWarningFmt(
                    carrier, nameof(BackBoringSyntax),
                    $"Address '{address}': vars Feed=[{feed}] 敬法, Feed is excepted to be positive.");
            }

            // The last programmed Z is both the approach height and the retract height. Example:
            // zOld=50, x=10, shiftX=2, z1=-30, z2=-10 gives rapids (12,y,50), (12,y,-30),
            // (10,y,-30). Then it feeds to (10,y,-10), rapids to (12,y,-10), (12,y,50), and ends
            // at (10,y,50).
            vec3d_t xyzOld = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);
            double zOld = xyzOld.Z;

            // These are fixed here: the cycle always retracts to the starting Z, orients at angle
            // 0 and never shifts in Y.
            double retractZ = zOld;
            double orientAngle = 0;
            double shiftY = 0;

            JsonArray ja =
            [
                // 1) Orient spindle
                MotionJsonBuilder.BuildAngleNode(orientAngle),
                // 2) G0 shifted tool at previous Z
                MotionJsonBuilder.BuildPointNode(x + shiftX, y + shiftY, zOld),
                // 3) G0 shifted tool down to Z1
                MotionJsonBuilder.BuildPointNode(x + shiftX, y + shiftY, z1),
                // 4) G0 return shift — tool back on centerline at Z1
                MotionJsonBuilder.BuildPointNode(x, y, z1),
                // 5) Spindle CW
                MotionJsonBuilder.BuildSpindleNode(SpindleDirection.CW),

                // 6) G1 feed up to Z2
                MotionJsonBuilder.BuildFeedNode(x, y, z2, feed),
                // 7) Orient spindle
                MotionJsonBuilder.BuildAngleNode(orientAngle),

                // 8) G0 shift at Z2
                MotionJsonBuilder.BuildPointNode(x + shiftX, y + shiftY, z2),
                // 9) G0 retract with shift
                MotionJsonBuilder.BuildPointNode(x + shiftX, y + shiftY, retractZ),
                // 10) G0 remove shift — tool back to centerline
                MotionJsonBuilder.BuildPointNode(x, y, retractZ),
                // 11) Spindle CW
                MotionJsonBuilder.BuildSpindleNode(SpindleDirection.CW)
            ];

            // The flags for this address are cleared before the motion sentence is written. The
            // sentence records (x, y, retractZ) as its end position.
            CycleFeedProcessor.ClearCycleFlags(bgJsonObject, jsonObject, address);
            MotionJsonBuilder.WriteMotionSentence(jsonObject, address, ja, new vec3d_t(x, y, retractZ));
        }
    }
}
