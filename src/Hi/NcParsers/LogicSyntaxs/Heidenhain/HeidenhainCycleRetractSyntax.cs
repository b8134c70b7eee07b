/*
 * Turns a Heidenhain retract request found in the block's parsed entries into a Z move to a
 * resolved limit. Build detaches the request and resolves the Z through
 * HeidenhainMFunctionSyntax.ResolveZLimit from the previous machine position. It then either
 * appends a retract point to an existing cycle path or writes a standalone retract motion with
 * machine and program positions. Rapid and linear flags on the block set the standalone move's
 * motion mode, and empty entries are pruned at the end.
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
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>
    /// 表示Heidenhain循环退刀语句的语法。
    /// </summary>
    public class HeidenhainCycleRetractSyntax : ISituNcSyntax
    {
        /// <summary>
        /// 返回Z值的名称：<c>RetractZ</c>。
        /// </summary>
        public const string RetractZKey = "RetractZ";

        /// <summary>
        /// 注册到工厂。
        /// </summary>
        /// <param name="factory">工厂实例，若不指定则默认使用 XFactory.Default。</param>
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new HeidenhainCycleRetractSyntax());
        }

        /// <summary>
        /// XML名称。
        /// </summary>
        public static string XName => StringTable.CycleRetractSyntaxName();

        /// <summary>
        /// 构造函数。
        /// </summary>
        public HeidenhainCycleRetractSyntax()
        {
        }

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="src">包含初始化信息的XML元素</param>
        public HeidenhainCycleRetractSyntax(XElement src)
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
        /// 将<see cref="SyntaxPiece"/>解析为<see cref="HeidenhainCycleRetractSyntax"/>。
        /// </summary>
        /// <param name="syntaxPieceNode">包含<see cref="SyntaxPiece"/>的结点</param>
        /// <param name="ncDependencyList">NC依赖列表。</param>
        /// <param name="ncDiagnosticProgress">NC诊断的进度。
        /// 进度由进行中的语法树解析所报告，并由调用者处理。</param>
        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency?> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var ou = json[StringTable.CachedText293()]?.AsObject();
            var at = ou?[StringTable.CachedString836()]?.AsObject();
            if (at == null)
            {
                return;
            }

            var mPosition = json[StringTable.CachedString856()] as JsonObject;
            // Outside a cycle, either blocking entry makes the block keep its retract request
            // untouched; ou cannot be null here because at was read from it.
            if (json[StringTable.CycleKey()] == null)
            {
                if (ou![StringTable.BlockingKey1()] != null || ou[StringTable.BlockingKey2()] != null)
                {
                    return;
                }
            }

            ou!.Remove(StringTable.CachedString836());

            var sentence = syntaxPieceNode.Value;
            // With no previous position the origin is used, so a standalone retract then takes X
            // and Y of 0.
            var lpnd = ProgramXyzUtil.FindPreviousMc(syntaxPieceNode) ?? vec3d_t.Zero;
            var r = HeidenhainMFunctionSyntax.ResolveZLimit(at, lpnd, ncDependencyList, sentence, ncDiagnosticProgress);
            // The request has already been removed, so a failed resolution drops it and only
            // prunes leftover empty entries.
            if (r == null)
            {
                SoftNcUtil.PruneEmptyEntries(json);
                return;         // 无法继续。
            }

            var z = r.Value;
            var transformationMatrix = TransformationUtil.GetComposedTransform(json);

            // 取固定循环的路径。
            if (json[StringTable.CycleKey()]?.AsObject()?[StringTable.CyclePathKey()] is JsonArray path)
            {
                var hole = json[StringTable.ProgramXyzKey()]?.AsObject();

                double lx, ly, lz;
                vec3d_t mc;
                vec3d_t tc;
                // Each hole coordinate falls back to the previous position on its own; a hole with
                // only X5 and a previous position of (1, 2, 3) gives (5, 2, 3).
                if (hole?[StringTable.CachedText152()] is JsonNode xNode && JsonUtil.GetDouble(xNode) is double x)
                {
                    lx = x;
                }
                else
                {
                    lx = lpnd.X;
                }

                if (hole?[StringTable.CachedText153()] is JsonNode yNode && JsonUtil.GetDouble(yNode) is double y)
                {
                    ly = y;
                }
                else
                {
                    ly = lpnd.Y;
                }

                if (hole?[StringTable.CachedText154()] is JsonNode zNode && JsonUtil.GetDouble(zNode) is double z1)
                {
                    lz = z1;
                }
                else
                {
                    lz = lpnd.Z;
                }

                // The hole is mapped through the composed transform, its Z is replaced by the
                // limit, and it is mapped back, so the limit applies in the transformed frame
                // while X and Y stay over the hole.
                mc = new vec3d_t(lx, ly, lz) * transformationMatrix;
                tc = new vec3d_t(mc.X, mc.Y, z) * transformationMatrix.GetInverse();
                var p = MotionJsonBuilder.BuildPointNode(tc.X, tc.Y, tc.Z);
                if (at[StringTable.CachedText321()] is { } p1)
                {
                    // The null-forgiving access needs BuildPointNode to produce an object under
                    // this key; the parameter is deep-cloned because the original still belongs to
                    // at.
                    p[StringTable.CachedText294()]![StringTable.CycleParameterKey()] = p1.DeepClone();
                }

                path.Add(p);
                // The block's program position and the position object's retract value both follow
                // the appended point, so the block ends at the retracted height.
                SoftNcUtil.SetVec3d(json, StringTable.ProgramXyzKey(), tc);
                if (mPosition != null)
                {
                    mPosition[StringTable.RetractZValueKey()] = tc.Z;
                }
            }
            else
            {
                // Here the previous position is treated as machine coordinates: X and Y stay and Z
                // becomes the limit, and the program position is its inverse-transformed copy. A
                // previous position of (10, 20, 30), a limit of 100 and an identity transform give
                // (10, 20, 100) for both.
                var tc = new vec3d_t(lpnd.X, lpnd.Y, z);
                SoftNcUtil.SetVec3d(json, StringTable.MachineXyzKey(), tc);
                SoftNcUtil.SetVec3d(json, StringTable.ProgramXyzKey(), tc * transformationMatrix.GetInverse());
                var ncwt = new JsonObject
                {
                    [StringTable.CachedText295()] = StringTable.RetractMotionType(),
                    [StringTable.MotionTypeKey()] = StringTable.CachedString836(),
                };
                // A missing cycle parameter is marked by an explicit flag rather than left absent.
                if (at[StringTable.CachedText321()] is { } cd)
                {
                    ncwt[StringTable.CycleParameterKey()] = cd.DeepClone();
                }
                else
                {
                    ncwt[StringTable.NoParameterFlagKey()] = true;
                }

                // Assigning here replaces any object already stored under this key.
                json[StringTable.CachedText294()] = ncwt;

                // Rapid takes priority over linear, so with both flags present the mode is rapid.
                // Both flags are removed from ou afterwards in every case, including when neither
                // was found.
                var isG00 = SoftNcUtil.HasFlagInArray(ou, StringTable.RapidFlag());
                var isG01 = isG00 ? false : SoftNcUtil.HasFlagInArray(ou, StringTable.LinearFlag());
                var flag = isG00 ? StringTable.RapidFlag() : isG01 ? StringTable.LinearFlag() : null;
                if (flag != null)
                {
                    json[StringTable.MotionModeKey()] = new JsonObject
                    {
                        [StringTable.MotionTypeKey()] = flag
                    };
                    ncwt[StringTable.CachedString837()] = flag;
                }

                SoftNcUtil.RemoveFlagFromArray(ou, StringTable.RapidFlag());
                SoftNcUtil.RemoveFlagFromArray(ou, StringTable.LinearFlag());
            }

            SoftNcUtil.PruneEmptyEntries(json);
        }
    }
}
