/*
 * Moves the start of an already built cycle path to a pre-position Z found in the block's position
 * object, and in end-point cycle mode also moves its end. Build first detaches the pre-position
 * entry, copying it to its own key when it is an object. It then reads the Z and leaves the path
 * unchanged when Z is absent, when the cycle has no path points, or when Z equals the last program
 * Z. Path points and the block's program position are edited in place.
 */
#nullable enable

using App.Localization;
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>
    /// 表示Heidenhain循环预定位语句的语法。
    /// </summary>
    public class HeidenhainCyclePrePositionSyntax : ISituNcSyntax
    {
        /// <summary>
        /// 注册到工厂。
        /// </summary>
        /// <param name="factory">工厂实例，若不指定则默认使用 XFactory.Default。</param>
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new HeidenhainCyclePrePositionSyntax());
        }

        /// <summary>
        /// XML名称。
        /// </summary>
        public static string XName => StringTable.CyclePrePositionSyntaxName();

        /// <summary>
        /// 构造函数。
        /// </summary>
        public HeidenhainCyclePrePositionSyntax()
        {
        }

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="src">包含初始化信息的XML元素</param>
        public HeidenhainCyclePrePositionSyntax(XElement src)
        {
        }

        /// <summary>
        /// 导出的XML。
        /// </summary>
        /// <param name="baseDirectory">工程目录</param>
        /// <param name="relFile">相对文件名</param>
        /// <param name="exhibitionOnly">是否仅用于演示。为true时只返回根元素，为false时根元素中包含所有子元素</param>
        /// <returns>导出的XML</returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        /// <summary>
        /// 名称，同<see cref="XName"/>。
        /// </summary>
        public string? Name => XName;

        /// <summary>
        /// 将<see cref="SyntaxPiece"/>解析为<see cref="HeidenhainCyclePrePositionSyntax"/>。
        /// </summary>
        /// <param name="syntaxPieceNode">包含<see cref="SyntaxPiece"/>的结点</param>
        /// <param name="ncDependencyList">NC依赖列表。</param>
        /// <param name="ncDiagnosticProgress">NC诊断的进度。
        /// 进度由进行中的语法树解析所报告，并由调用者处理。</param>
        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency?> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var mPosition = json[StringTable.CachedString856()] as JsonObject;
            if (mPosition is not null && mPosition.ContainsKey(StringTable.PrePositionKey()))
            {
                if (mPosition[StringTable.PrePositionKey()] is JsonObject paraqMPosJson)
                {
                    // DeepClone is needed because a System.Text.Json node can have only one
                    // parent, and the original is still attached under mPosition at this point.
                    json[StringTable.CachedText217()] = paraqMPosJson.DeepClone();
                }
                else
                {
                    // A non-object pre-position value clears any earlier copy instead of keeping
                    // it.
                    json.Remove(StringTable.CachedText217());
                }

                mPosition.Remove(StringTable.PrePositionKey());
            }

            // 预定位Z。
            double? z = mPosition?[StringTable.CachedText154()] is JsonNode zNode ? JsonUtil.GetDouble(zNode) : null;
            if (z == null)
            {
                return;
            }

            // 取固定循环的路径。
            var path = json[StringTable.CycleKey()]?.AsObject()?[StringTable.CyclePathKey()] as JsonArray;
            if (path == null || path.Count == 0)
            {
                return;
            }

            // 取参考点Z。
            var pz = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode).Z;
            // Exact equality is used, so only a Z identical to the last program Z leaves the path
            // untouched.
            if (z.Value == pz)
            {
                return;
            }

            // 设置路径起点Z。
            SetPointZ(path[0] as JsonObject, z.Value);

            // 该循环模式下还需设置路径终点Z。
            if (CycleFeedProcessor.GetCycleModeOrDefault(json) == StringTable.EndPointCycleMode())
            {
                SetPointZ(path[^1] as JsonObject, z.Value);
                var hole = json[StringTable.ProgramXyzKey()]?.AsObject();
                if (hole != null)
                {
                    hole[StringTable.CachedText154()] = z.Value;
                }
            }
        }

        /// <summary>
        /// Overwrites only the Z of the point's program position; a null point, or one without that
        /// object, is skipped silently.
        /// </summary>
        private static void SetPointZ(JsonObject? point, double z)
        {
            var pointJson = point?[StringTable.ProgramXyzKey()] as JsonObject;
            if (pointJson is not null)
            {
                pointJson[StringTable.CachedText154()] = z;
            }
        }
    }
}
