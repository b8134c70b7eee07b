/*
 * Turns a syntax piece whose section entry carries one particular value name into a single instant
 * move to a machine-axis position. Resolve reads the name from the syntax JSON and stops unless it
 * equals the string-table value. It then asks ProgramXyzUtil.ReadMcXyzabc for the XYZABC position
 * and yields one ActMcXyzabcTeleport, or nothing when no position is read. The dependency list and
 * the diagnostics are never used, and the registration and XML output carry no settings.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using DrameLio.Acts;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.LogicSyntaxs;
using System.Xml.Linq;
using Progress = System.IProgress<Hi.Common.Messages.IMessage>;

namespace DrameLio.ClsfParsers
{
    /// <summary>
    /// CLSF 机床坐标瞬移的语义。
    /// 通过 ProgramXyzUtil 从语法 JSON 读取机床坐标，
    /// 产出 ActMcXyzabcTeleport 瞬移动作。
    /// </summary>
    public class ClTeleportMcMotionSemantic : INcSemantic, IMakeXmlSource
    {
        #region 静态构建函数

        /// <summary>
        /// 派生类型需要实现并在模块中调用你写好的 Reg 函数
        /// 使XFactory中有派生类的构建函数
        /// </summary>
        public static void Reg(XFactory factory = default)
        {
            // A null factory falls back to XFactory.Default, and a generator already stored under
            // XName is kept.
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName,
                static (element, @namespace, baseDirectory, progress, args)
                => new ClTeleportMcMotionSemantic());
        }

        /// <summary>
        /// 名字。
        /// </summary>
        public static string XName => StringTable.CachedString2185();

        #endregion

        #region 类型成员

        /// <summary>
        /// 转换为Xml源。详见Xml2024文档D.2.4。
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var result = new XElement(XName);
            return result;
        }

        /// <summary>
        /// 显示名称。
        /// </summary>
        public string DisplayName => XName;

        /// <summary>
        /// 语句解析器分析语句语法树后对解析器工作区的修改。详见Xml2024文档D.4.7。
        /// 解析后语法结点被标注上对应的动作因此动作可以由标注找回。
        /// 返回该结点产生的动作集合的枚举。
        /// </summary>
        /// <param name="syntaxPieceNode">语法结点。详见Xml2024文档D.8.3。</param>
        /// <param name="dependencyList">语句依赖表，可空。详见2024Xml文档D.2.5.3。</param>
        /// <param name="ncDiagnosticProgress">过程。</param>
        /// <returns>该结点产生的动作集合的枚举。</returns>
        public IEnumerable<IAct> Resolve(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> dependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var syntax = syntaxPieceNode.Value.JsonObject;
            var sectionNode = syntax[StringTable.CachedText294()]?.AsObject();
            var valueName = sectionNode?[StringTable.CachedText295()]?.GetValue<string>();
            // A missing section or name gives null, which fails this comparison, so pieces of any
            // other kind produce no act.
            if (valueName != StringTable.GetString455())
                yield break;
            var dvec = ProgramXyzUtil.ReadMcXyzabc(syntax);
            // When no position is read, the sequence ends with no act and no diagnostic.
            if (dvec is not { } xyzabc)
                yield break;
            // The act is created only when the caller enumerates this far, and each piece yields
            // at most one.
            yield return new ActMcXyzabcTeleport(xyzabc);
        }

        #endregion
    }
}
