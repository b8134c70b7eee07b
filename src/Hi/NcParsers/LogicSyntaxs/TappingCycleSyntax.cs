/*
 * Expands a tapping-cycle block into an explicit motion sequence: rapid moves to the initial and R
 * heights, a feed down to hole depth, a spindle reversal, a feed back out, and a restore of the
 * spindle direction. Build takes the first block matching a supported code, reads the hole centre,
 * depth and R height, and stops with a warning if any of them is missing. The start height comes
 * from the last program position, and the retract height comes from the cycle mode. After the
 * cycle flags are cleared, the motion array is written along with the final tool position.
 */
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>태핑 사이클 블록을 위치 이동·절삭 이송·주축 반전 동작 시퀀스로 전개한다.</summary>
    public class TappingCycleSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            if (factory == null)
            {
                factory = XFactory.Default;
            }
            factory.Generators.TryAdd(XName, (element, baseDir, reference, progress, objs) => { return new TappingCycleSyntax(element); });
        }
        public static string XName => nameof(TappingCycleSyntax);
        // 기본 지원 태핑 사이클 코드. 첫 코드는 정회전 태핑.
        private static readonly string[] s_defaultCodes = { General.TapCode76, General.TapCode81 };
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Each code is written as a "p" element, because nameof(p) yields "p", which matches
            // what the XML constructor reads back.
            return new XElement(XName,
                new XElement(nameof(SupportedCodes), SupportedCodes.Select(p => new XElement(nameof(p), p))));
        }
        private List<string> m_SupportedCodes = new List<string>(s_defaultCodes);
        public TappingCycleSyntax() { }
        public TappingCycleSyntax(XElement src)
        {
            m_SupportedCodes = new List<string>(s_defaultCodes);
            // A missing SupportedCodes element restores the defaults, but an element with no "p"
            // children gives an empty list, and then Build never finds a cycle.
            SupportedCodes = src.Element(nameof(SupportedCodes))?.
                Elements("p").Select(p => p.Value).ToList() ?? new List<string>(s_defaultCodes);
        }
        public string Name => XName;
        public List<string> SupportedCodes { get => m_SupportedCodes; set { m_SupportedCodes = value; } }
        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, 
            List<Dependencys.INcDependency> ncDependencyList,NcDiagnosticProgress ncDiagnosticProgress)
        {
            var jsonObject = syntaxPieceNode.Value.JsonObject;
            var parsing = jsonObject[General.SyntaxParse]?.AsObject();
            if (parsing == null)
            {
                return;
            }
            // Only the first block matching a supported code is expanded.
            var cycle = CycleFeedProcessor.FindFirstCycleBlock(parsing, SupportedCodes.ToArray());
            if (cycle == null)
            {
                return;
            }
            string code = cycle.Value.Item1;
            var cyc = cycle.Value.Item2;
            var piece = syntaxPieceNode.Value;
            // 구멍 중심(X,Y) · 깊이 Z · R 점
            double cx = SoftNcUtil.GetParsedDouble(cyc, NutSyntax.NodeXHole, piece, ncDiagnosticProgress) ?? double.NaN;
            double cy = SoftNcUtil.GetParsedDouble(cyc, NutSyntax.NodeYHole, piece, ncDiagnosticProgress) ?? double.NaN;
            double z = SoftNcUtil.GetParsedDouble(cyc, NutSyntax.NodeZHole, piece, ncDiagnosticProgress) ?? double.NaN;
            double r = SoftNcUtil.GetParsedDouble(cyc, NutSyntax.NodeQHole, piece, ncDiagnosticProgress) ?? double.NaN;
            // If any coordinate could not be read, the method warns and returns without adding
            // motion.
            if (double.IsNaN(cx) || double.IsNaN(cy) || double.IsNaN(z) || double.IsNaN(r))
            {
                ncDiagnosticProgress.ValidationWarningFmt(piece,
                    nameof(TappingCycleSyntax),
                    $"{code} 블록에 구멍중심·깊이·스프링패스 정보가 불충분해서 태핑 사이클을 만들 수 없습니다. ({cx}, {cy}, {z}, {r})", null);
                return;
            }
            // A depth at or above R only raises a warning, and the motion is still generated.
            if (z >= r)
            {
                ncDiagnosticProgress.ValidationWarningFmt(piece,
                    nameof(TappingCycleSyntax),
                    $"{code} 사이클의 깊이 Z({z})가 R({r})보다 낮지 않습니다.", null);
            }
            // 사이클 이송속도
            double feed = CycleFeedProcessor.ApplyDwellDelay(cyc, jsonObject, piece, ncDiagnosticProgress);
            // A non-positive feed also raises only a warning, and that value is used for both feed
            // moves.
            if (feed <= 0)
            {
                ncDiagnosticProgress.ValidationWarningFmt(piece,
                    nameof(TappingCycleSyntax),
                    $"{code} 사이클의 초기점 R을 정상적으로 읽어올 수 없습니다.({feed})", null);
            }
            // 사이클 직전의 프로그램 좌표 = 초기점
            vec3d_t start = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);
            double initialZ = start.Z;
            // 사이클 모드에 따라 R 점 또는 초기점 높이로 복귀
            double returnZ = CycleFeedProcessor.GetCycleModeOrDefault(jsonObject) == Keywords_G.G99 ? r : initialZ;
            // For TapCode76 the reversal sets CCW and the restore sets CW; for any other supported
            // code both directions swap.
            bool clockwise = code == General.TapCode76;
            SpindleDirection cw = clockwise ? SpindleDirection.CW : SpindleDirection.CCW;
            SpindleDirection ccw = clockwise ? SpindleDirection.CCW : SpindleDirection.CW;

            // With start Z 50, R 5 and Z -20, the sequence runs 50, then 5, a feed to -20, the
            // reversal, a feed back to the retract height, and the restore.
            var jsonArray = new JsonArray();
            jsonArray.Add(MotionJsonBuilder.BuildPointNode(cx, cy, initialZ));        // 1 초기점
            jsonArray.Add(MotionJsonBuilder.BuildPointNode(cx, cy, r));               // 2 R 점
            jsonArray.Add(MotionJsonBuilder.BuildFeedNode(cx, cy, z, feed));          // 3 구멍 깊이까지 절삭 이송
            jsonArray.Add(MotionJsonBuilder.BuildSpindleNode(ccw));                   // 4 주축 역회전
            jsonArray.Add(MotionJsonBuilder.BuildFeedNode(cx, cy, returnZ, feed));    // 5 역회전 중 복귀
            jsonArray.Add(MotionJsonBuilder.BuildSpindleNode(cw));                    // 6 정회전 재개
            CycleFeedProcessor.ClearCycleFlags(parsing, jsonObject, code);
            // The position recorded for the following blocks is the hole centre at the retract
            // height, not the hole bottom.
            MotionJsonBuilder.WriteMotionSentence(jsonObject, code, jsonArray, new vec3d_t(cx, cy, returnZ));
        }
    }
}
