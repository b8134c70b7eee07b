/*
 * Builds the motion of a G76 fine boring hole from the values CannedCycleUtil.TryRead resolves.
 * Nothing is written if reading fails. The path rapids to the initial level and to R, feeds to Z,
 * and dwells if a positive dwell is given. It then orients the spindle, shifts by |Q| in +X,
 * rapids to the return level, shifts back and restarts the spindle clockwise. The cycle flags are
 * then cleared and the motion sentence is written, ending at X, Y and the return level.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Motion;
using DrameLio;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Fine boring cycle G76: rapid to R, feed to Z, dwell, oriented spindle stop, shift the tool off
    /// the wall by Q (in +X), rapid out to R (G99) or the initial level (G98), shift back and restart
    /// the spindle.
    /// </summary>
    public class FineBoringSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, _, _, _, _) => new FineBoringSyntax());
        }

        public static string XName => nameof(FineBoringSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        /// <summary>
        /// TryRead only looks for G76 among the cycle blocks.
        /// </summary>
        private static readonly string[] s_codes = [IsoKeywords.G76];

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            JsonObject json = syntaxPieceNode.Value.JsonObject;
            // A false result, with no cycle or with X/Y/Z/R unresolved, leaves the block without
            // motion.
            if (!CannedCycleUtil.TryRead(syntaxPieceNode, s_codes, nameof(FineBoringSyntax), ncDiagnosticProgress, out var c)) return;
            // A missing Q gives NaN and so no shift, and the sign is dropped: Q-0.5 and Q0.5 both
            // shift by +0.5.
            double shift = double.IsNaN(c.Q) ? 0 : Math.Abs(c.Q);
            JsonArray ja =
            [
                MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.InitialZ),
                MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.R),
                MotionJsonBuilder.BuildFeedNode(c.X, c.Y, c.Z, c.Feed),
            ];
            // A dwell of zero or less adds no dwell step.
            if (c.Dwell_s > 0)
                ja.Add(MotionJsonBuilder.BuildSpeedNode(c.Dwell_s));
            // Angle 0 is the oriented stop, placed before the shift so the shift happens with the
            // spindle stopped.
            ja.Add(MotionJsonBuilder.BuildAngleNode(0));
            // The shift is made at the bottom, before retracting: with X=10 and Q=0.5 the tool
            // moves to X 10.5 at Z.
            ja.Add(MotionJsonBuilder.BuildPointNode(c.X + shift, c.Y, c.Z));
            ja.Add(MotionJsonBuilder.BuildPointNode(c.X + shift, c.Y, c.ReturnZ));
            // The tool shifts back at the return level, so the end point matches the X and Y of
            // the hole.
            ja.Add(MotionJsonBuilder.BuildPointNode(c.X, c.Y, c.ReturnZ));
            ja.Add(MotionJsonBuilder.BuildSpindleNode(SpindleDirection.CW));
            // The cycle flags are cleared before the motion sentence is written.
            CycleFeedProcessor.ClearCycleFlags(c.CycleObject, json, c.Address);
            MotionJsonBuilder.WriteMotionSentence(json, c.Address, ja, new vec3d_t(c.X, c.Y, c.ReturnZ));
        }
    }
}
