/*
 * Tracks an on/off path smoothing state across a linked chain of syntax pieces, each holding a
 * JSON object. Build reads an integer head from the piece's fv object, strips that head and
 * records the state under T. Pieces without a head inherit the previous piece's state only when it
 * is enabled, so Build must run on pieces in chain order. A static constructor registers a factory
 * under XName, so the syntax can be recreated from its empty XML element.
 */
#nullable enable
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// G05.1 路径平滑化控制语法。
    /// </summary>
    public class PathSmoothingSyntax : ISituNcSyntax, INcSyntax, IMakeXmlSource
    {
        private const string GCode = "G05.1";
        private const bool DefaultSmoothing = false;

        static PathSmoothingSyntax()
        {
            XFactory.Regs.Add(XName, (src, baseDir, relFile, prog, args) =>
                new PathSmoothingSyntax());
        }

        public static string XName => "G051PathSmoothing";

        public PathSmoothingSyntax() { }
        /// <summary>
        /// The element carries no data, so nothing is read from src.
        /// </summary>
        public PathSmoothingSyntax(XElement src) { }

        public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }

        public string Name => XName;

        public void Build(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var jo = syntaxPieceNode.Value.JsonObject;
            var topo = jo[SoftNcUtil.fv]?.AsObject();

            // 第一行：若尚无平滑化设定，则默认为关闭。
            if (syntaxPieceNode.Previous == null && ReadHeadSmoothing(topo) == null)
            {
                // A T entry already present on the first piece is kept; only a missing one is
                // filled with off.
                if (jo[SoftNcUtil.T] == null)
                    SetSmoothing(jo, false);
                return;
            }

            // 本行带有平滑化指令头：移除指令头，并按其值设定平滑化状态。
            var topoPS = ReadHeadSmoothing(topo);
            if (topoPS.HasValue)
            {
                // The head is removed before the state is written so it is not read again; for
                // example, a uP of 1 yields on and 0 yields off.
                RemoveHead(topo);
                SoftNcUtil.B(jo);
                SetSmoothing(jo, topoPS.Value);
                return;
            }

            // 上一行已开启平滑化 → 本行延续。
            var prevPS = ReadPreviousSmoothing(syntaxPieceNode);
            // Only an enabled state propagates. After an off piece, later headless pieces get no T
            // entry, so their successors find null and stay unset until a head appears.
            if (prevPS.HasValue && prevPS.Value)
            {
                SetSmoothing(jo, prevPS.Value);
            }
        }

        /// <summary>
        /// 读取 jo 中平滑化指令头的值；值不为 0 时返回 true，无指令头或无值时返回 null。
        /// </summary>
        private static bool? ReadHeadSmoothing(JsonObject? jo)
        {
            if (jo == null) return null;
            var topoHead = jo[SoftNcUtil.Vv] as JsonObject;
            if (topoHead == null) return null;
            var v = topoHead[SoftNcUtil.uP]?.GetValue<int>();
            if (v == null) return null;
            return v.Value != 0;
        }

        /// <summary>
        /// 移除 jo 中的平滑化指令头。
        /// </summary>
        private static void RemoveHead(JsonObject? jo)
            => jo?.Remove(SoftNcUtil.Vv);

        /// <summary>
        /// 写入平滑化状态：value=true 为开启，value=false 为关闭，并注明来源为平滑化指令头。
        /// </summary>
        private static void SetSmoothing(JsonObject jo, bool value)
        {
            // Replaces any existing T entry as a whole.
            jo[SoftNcUtil.T] = new JsonObject
            {
                [SoftNcUtil.um] = value,
                [SoftNcUtil.iF] = SoftNcUtil.Vv,
            };
        }

        /// <summary>
        /// 返回上一行 piece 的平滑化状态，若无则返回 null。
        /// </summary>
        private static bool? ReadPreviousSmoothing(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
        {
            var prevJo = syntaxPieceNode.Previous?.Value.JsonObject;
            var prevTopo = prevJo?[SoftNcUtil.T]?.AsObject();
            if (prevTopo == null) return null;
            // Also returns null when T exists but has no um entry.
            return prevTopo[SoftNcUtil.um]?.GetValue<bool>();
        }
    }
}
