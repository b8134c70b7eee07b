/*
 * Turns a Heidenhain arc block, already marked in its parsed JSON, into a circular motion around
 * the selected plane normal. Build leaves the block alone when it is a cycle, when it already
 * holds a motion event, or when it has no arc mark. Otherwise it strips the arc mark, arc type and
 * direction entries and takes the start from the last program position. The in-plane end point is
 * read axis by axis, falling back to the start, and the block is then written through
 * CircularMotionMath with a clockwise or counterclockwise code.
 */
#nullable enable

using App.Localization;
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>
    /// 表示绕面法线方向的圆弧运动语法。
    /// </summary>
    public class HeidenhainCircularMotionSyntax : ISituNcSyntax
    {
        /// <summary>
        /// 判断圆弧一端点是否与其中心重合的容差：1e-7（mm）。
        /// </summary>
        internal const double Tolerance = 1e-7;

        /// <summary>
        /// 注册到工厂。
        /// </summary>
        /// <param name="factory">工厂实例，若不指定则默认使用 XFactory.Default。</param>
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            // Plane selection is registered first because Build reads the plane normal through
            // PlaneSelectSyntax; TryAdd keeps any generator already stored under the same name.
            PlaneSelectSyntax.Reg(factory);
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new HeidenhainCircularMotionSyntax());
        }

        /// <summary>
        /// XML名称。
        /// </summary>
        public static string XName => StringTable.HeidenhainCircularMotionSyntaxName();

        /// <summary>
        /// 构造函数。
        /// </summary>
        public HeidenhainCircularMotionSyntax()
        {
        }

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="src">包含初始化信息的XML元素</param>
        public HeidenhainCircularMotionSyntax(XElement src)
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
        /// 将<see cref="SyntaxPiece"/>解析为<see cref="HeidenhainCircularMotionSyntax"/>。
        /// </summary>
        /// <param name="syntaxPieceNode">包含<see cref="SyntaxPiece"/>的结点</param>
        /// <param name="ncDependencyList">NC依赖列表。</param>
        /// <param name="ncDiagnosticProgress">NC诊断的进度。
        /// 进度由进行中的语法树解析所报告，并由调用者处理。</param>
        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency?> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            if (json[StringTable.CycleKey()] != null)
            {
                return;      // 已经被解析为特定循环语法。
            }
            if (SoftNcUtil.GetOccupiedMotionEventForm(json) != null)
            {
                return;
            }

            var outm = json[StringTable.CachedText293()]?.AsObject();
            if (outm?[StringTable.ArcMarkKey()] == null)
            {
                return;
            }

            var sentence = syntaxPieceNode.Value;
            // The arc entries are removed before the arc type is checked, so a block with a
            // missing type still loses its arc mark and direction, and the mark check above will
            // skip it afterwards.
            outm.Remove(StringTable.ArcMarkKey());
            var arcTypeName = outm[StringTable.ArcTypeKey()]?.GetValue<string>();
            outm.Remove(StringTable.ArcTypeKey());
            // Only the exact string "+" selects counterclockwise; a missing or any other direction
            // value yields clockwise.
            var isCcw = outm[HeidenhainCSyntax.DrKey]?.GetValue<string>() == "+";
            outm.Remove(HeidenhainCSyntax.DrKey);
            SoftNcUtil.PruneEmptyEntries(json);

            if (arcTypeName == null)
            {
                ncDiagnosticProgress?.ValidationWarning(sentence, StringTable.ArcTypeMissingId(), StringTable.ArcTypeMissingMessage(), null);
                return;
            }

            var pnd = PlaneSelectSyntax.GetPlaneNormalDir(json);
            var lpnd = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);

            var c = SoftNcUtil.GetVec3d(json, StringTable.TargetXyzKey(), lpnd, sentence, ncDiagnosticProgress);
            // When the block has no target entry, c, read with the last position as default, is
            // written back as the target and, multiplied by the composed transform, as the
            // machining position.
            if (json[StringTable.TargetXyzKey()] == null)
            {
                SoftNcUtil.SetVec3d(json, StringTable.TargetXyzKey(), c);
                SoftNcUtil.SetVec3d(json, StringTable.MachiningXyzKey(), c * TransformationUtil.GetComposedTransform(json));
            }

            var tcout = json[StringTable.akg()]?.AsObject();

            // isXyz stays true only when both in-plane axis keys are present in tcout; a missing
            // one means that coordinate is taken from the start point.
            var isXyz = true;
            for (var dir = 0; dir < 3; dir++)
            {
                if (dir != pnd)
                {
                    if (tcout?[AxisKeys[dir]] == null)
                    {
                        isXyz = false;
                    }
                }
            }
            double[] abc =
            [
                SoftNcUtil.GetParsedDouble(tcout, StringTable.CachedText152(), sentence, ncDiagnosticProgress) ?? lpnd.X,
                SoftNcUtil.GetParsedDouble(tcout, StringTable.CachedText153(), sentence, ncDiagnosticProgress) ?? lpnd.Y,
                SoftNcUtil.GetParsedDouble(tcout, StringTable.CachedText154(), sentence, ncDiagnosticProgress) ?? lpnd.Z,
            ];
            // The normal-axis coordinate is always replaced by the start's, so the arc lies in the
            // plane through the start; with pnd 2 and start (10, 0, 5), a Z of 8 in the block is
            // ignored and e.Z is 5.
            abc[pnd] = pnd switch
            {
                0 => lpnd.X,
                1 => lpnd.Y,
                _ => lpnd.Z
            };

            var e = new vec3d_t(abc[0], abc[1], abc[2]);
            // Only in-plane components are compared: with pnd 2, start (10, 0, 5) and only X10
            // given, e is (10, 0, 5), the distance is 0 and a zero-arc warning ends the build.
            if ((e.GetVec2dByPlaneDir(pnd) - lpnd.GetVec2dByPlaneDir(pnd)).Length < Tolerance)
            {
                ncDiagnosticProgress?.ValidationWarning(sentence, StringTable.ZeroArcId(), StringTable.ZeroArcMessage(), null);
                return;
            }

            // The 1 or 0 passed on is whether the start and c agree on every axis except the
            // normal one, within 1e-6.
            var isNarr = CircularMotionMath.IsSameExceptAxis(lpnd, c, pnd, 1e-6);
            CircularMotionMath.WriteMotionBlock(json, isCcw ? StringTable.CounterClockwiseCode() : StringTable.ClockwiseCode(), e, isCcw, isNarr ? 1 : 0);

            // The null-forgiving access requires an object under this key after WriteMotionBlock;
            // the stored value records whether both in-plane end coordinates were given.
            json[StringTable.CachedText294()]![StringTable.CachedString843()] = isXyz ? StringTable.CachedString925() : StringTable.CachedString844();
        }

        /// <summary>
        /// Per-axis keys in the same order as the X, Y and Z fallbacks used for abc, so
        /// AxisKeys[dir] pairs with abc[dir].
        /// </summary>
        private static readonly string[] AxisKeys = new string[] { StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154() };
    }
}
