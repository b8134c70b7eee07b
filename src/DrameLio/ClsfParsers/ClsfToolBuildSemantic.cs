/*
 * Handles a tool-definition syntax piece by reading a tool number and a required flag from its
 * parameters and looking up the ToolHouse of the first ToolHouseDependency in the dependency list.
 * When the number already exists and either the runner config prefers the tool house or the tool
 * is not required, the stored tool is kept. In that case it is only compared with the parsed
 * definition, and a warning is reported on any mismatch. Otherwise, for a required tool, a
 * MillingTool with a GeneralApt profile built from ToolBuildData replaces any entry under that
 * number, and a system message reports it. Resolve works only through these side effects and never
 * yields an act; because it is an iterator, nothing runs until the result is enumerated.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using NormeTo;
using DrameLio.Acts;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Progress = System.IProgress<Hi.Common.Messages.IMessage>;

namespace DrameLio.ClsfParsers
{
    /// <summary>
    /// CLSF 刀具构建语义：解析刀具语法的 JSON，
    /// 按刀号在 ToolHouseDependency 的刀库中建立铣刀或校验已有刀具。
    /// </summary>
    public class ClsfToolBuildSemantic : INcSemantic, IMakeXmlSource
    {
        #region 静态构建函数

        /// <summary>
        /// 派生类型需要实现并在模块中调用你写好的 Reg 函数
        /// 使XFactory中有派生类的构建函数
        /// </summary>
        public static void Reg(XFactory factory = default)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName,
                static (element, @namespace, baseDirectory, progress, args)
                => new ClsfToolBuildSemantic());
        }

        /// <summary>
        /// 名字。
        /// </summary>
        public static string XName => StringTable.CachedString2182();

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
            var paras = syntax[StringTable.CachedString793()]?.AsObject();
            var toolNumberNode = paras?[StringTable.CachedString820()];
            // A piece without a tool number is ignored with no diagnostic.
            if (toolNumberNode is null)
                yield break;
            var toolNumber = toolNumberNode.GetValue<int>();
            // A missing required flag counts as false.
            var required = paras[StringTable.CachedString794()]?.GetValue<bool>() ?? false;
            var toolHouse =
                dependencyList?.OfType<ToolHouseDependency>().FirstOrDefault()?.ToolHouse;
            // With no tool house, a required tool gives a configuration warning and an optional
            // tool is skipped silently.
            if (toolHouse is null)
            {
                if (required)
                    ncDiagnosticProgress.ConfigurationWarningFmt(
                        syntaxPieceNode.Value,
                        StringTable.CachedString2892(),
                        FormattableStringFactory.Create(StringTable.CachedString2893(), toolNumber));
                yield break;
            }
            // A new default ClsfRunnerConfig stands in when the list holds none.
            var runnerConfig =
                dependencyList?.OfType<ClsfRunnerConfig>().FirstOrDefault()
                ?? new ClsfRunnerConfig();
            var toolDefNode = syntax[StringTable.CachedText215()]?.AsObject();
            // An existing tool is kept and only checked when PreferToolHouse is set or the tool is
            // not required; a required tool with PreferToolHouse off falls through and is rebuilt
            // over the existing entry.
            if (toolHouse.TryGetValue(toolNumber, out var existingTool))
            {
                if (runnerConfig.PreferToolHouse || !required)
                {
                    if (toolDefNode is not null)
                        CheckToolDataConsistency(
                            syntaxPieceNode.Value, toolNumber, existingTool,
                            new ToolBuildData(toolDefNode), ncDiagnosticProgress);
                    yield break;
                }
            }
            // Optional tools are never created, only checked.
            if (!required)
                yield break;
            if (toolDefNode is null)
            {
                // The error is raised only when the number is absent; on the override path an
                // existing tool with no definition is left as it is.
                if (!toolHouse.ContainsKey(toolNumber))
                    ncDiagnosticProgress.ConfigurationErrorFmt(
                        syntaxPieceNode.Value,
                        StringTable.CachedString2894(),
                        FormattableStringFactory.Create(StringTable.CachedString2895(), toolNumber));
                yield break;
            }
            var site = new ToolBuildData(toolDefNode);
            // Assigning by index replaces any existing entry. The APT takes the recomputed
            // EffectiveDiameter, while the message below reports the raw Diameter, so the two
            // values can differ.
            toolHouse[toolNumber] = new MillingTool
            {
                Cutter = new MillingCutter
                {
                    ShaperProfile = new AptProfile
                    {
                        Apt = new GeneralApt(
                            site.EffectiveDiameter, site.CornerRadius, site.RingRadius,
                            site.Rz, site.AlphaRad,
                            site.BetaRad, site.FluteHeight)
                    }
                },
                ExposedCutterHeight_mm = site.FluteHeight,
            };
            ncDiagnosticProgress.SystemMessageFmt(
                syntaxPieceNode.Value,
                StringTable.CachedString2896(),
                FormattableStringFactory.Create(StringTable.CachedString2897(),
                    toolNumber, site.Diameter, site.CornerRadius, site.FluteHeight));
        }

        /// <summary>
        /// 按刀定义数值换算得到的关键几何参数。
        /// </summary>
        private readonly struct ToolBuildData
        {
            public double Diameter { get; }
            public double EffectiveDiameter { get; }
            public double CornerRadius { get; }
            public double RingRadius { get; }
            public double Rz { get; }
            public double AlphaRad { get; }
            public double BetaRad { get; }
            public double FluteHeight { get; }

            /// <summary>
            /// 从刀定义 JSON 读取并换算几何参数。
            /// </summary>
            public ToolBuildData(JsonObject toolDefinition)
            {
                // Missing lengths and angles default to 0; angles are read in degrees and kept in
                // radians.
                Diameter = toolDefinition[StringTable.CachedText327()]?.GetValue<double>() ?? 0d;
                CornerRadius = toolDefinition[StringTable.CachedString2887()]?.GetValue<double>() ?? 0d;
                FluteHeight = toolDefinition[StringTable.CachedText319()]?.GetValue<double>() ?? 0d;
                AlphaRad = MathUtil.ToRad(
                    toolDefinition[StringTable.CachedString2888()]?.GetValue<double>() ?? 0d);
                BetaRad = MathUtil.ToRad(
                    toolDefinition[StringTable.CachedString2889()]?.GetValue<double>() ?? 0d);
                // A missing ring radius is derived from the diameter; for example, diameter 10 and
                // corner radius 2 give 10 / 2 - 2 = 3.
                RingRadius = toolDefinition[StringTable.CachedString2890()]?.GetValue<double>()
                    ?? Diameter / 2 - CornerRadius;
                Rz = toolDefinition[StringTable.CachedString2891()]?.GetValue<double>()
                    ?? GeneralApt.SelfAgreeingRz_mm(RingRadius, CornerRadius, AlphaRad);
                // EffectiveDiameter is always recomputed from the ring radius, the corner radius
                // and both angles, even when a diameter is given.
                EffectiveDiameter = GeneralApt.SelfAgreeingDiameter_mm(RingRadius, CornerRadius, AlphaRad, BetaRad);
            }
        }

        /// <summary>
        /// 校验解析得到的刀具数据是否与已存在的刀具数据吻合。
        /// </summary>
        private static void CheckToolDataConsistency(
            SyntaxPiece syntaxPiece, int toolNumber, IMachiningTool existingTool,
            ToolBuildData actual, NcDiagnosticProgress progress)
        {
            // Any tool that is not a MillingTool with a MillingCutter and an AptProfile yielding a
            // GeneralApt is skipped without a warning.
            if (existingTool is not MillingTool millingTool)
                return;
            if (millingTool.Cutter is not MillingCutter millingCutter)
                return;
            if (millingCutter.ShaperProfile is not AptProfile aptProfile)
                return;
            var apt = ((IGetGeneralApt)aptProfile.Apt)?.GetGeneralApt();
            if (apt is null)
                return;
            // The stored tool's diameter is recomputed the same way as EffectiveDiameter, so both
            // sides go through the same formula before they are compared.
            var logicDiameter_mm = GeneralApt.SelfAgreeingDiameter_mm(
                apt.Rr_mm, apt.Rc_mm, apt.Alpha_rad, apt.Beta_rad);
            var beta_deg = MathUtil.ToDeg(actual.BetaRad);
            var alpha_deg = MathUtil.ToDeg(actual.AlphaRad);
            var exposedHeight_mm = millingTool.ExposedCutterHeight_mm;
            // Diameter and corner radius are compared within 0.001 mm, and both angles are
            // compared in degrees within 0.01.
            var diameterMismatch = NearlyNotEqual(
                actual.EffectiveDiameter, logicDiameter_mm, TlDataLengthTolerance_mm)
                || NearlyNotEqual(actual.CornerRadius, apt.Rc_mm, TlDataLengthTolerance_mm);
            var anglesMismatch = NearlyNotEqual(
                beta_deg, apt.Beta_deg, TlDataAngleTolerance_deg)
                || NearlyNotEqual(alpha_deg, apt.Alpha_deg, TlDataAngleTolerance_deg);
            // Flute height counts as a mismatch only when it is off by more than the tolerance and
            // also lies below the exposed height minus the tolerance; with a stored flute height
            // of 20 and an exposed height of 30, a parsed 25 is a mismatch but a parsed 31 is
            // accepted.
            var heightMismatch = NearlyNotEqual(
                actual.FluteHeight, apt.FluteHeight_mm, TlDataLengthTolerance_mm)
                && !(actual.FluteHeight >= exposedHeight_mm - TlDataLengthTolerance_mm);
            if (!diameterMismatch && !anglesMismatch && !heightMismatch)
                return;
            // A single warning lists all parsed values followed by the stored ones, whichever
            // check failed.
            progress.ConfigurationWarningFmt(
                syntaxPiece, StringTable.CachedString2183(),
                FormattableStringFactory.Create(StringTable.CachedString2184(),
                    toolNumber, actual.EffectiveDiameter, actual.CornerRadius, beta_deg, alpha_deg, actual.FluteHeight,
                    logicDiameter_mm, apt.Rc_mm, apt.Beta_deg, apt.Alpha_deg, apt.FluteHeight_mm, exposedHeight_mm));
        }

        /// <summary>
        /// 逻辑值与期望值超出容差时视为不吻合，两者均为缺省（NaN）视为吻合。
        /// </summary>
        private static bool NearlyNotEqual(double value, double expected, double tolerance)
        {
            // Two NaN values count as equal.
            if (double.IsNaN(value) && double.IsNaN(expected))
                return false;
            // Because the test is a negated <=, a NaN on only one side, where every comparison is
            // false, counts as a mismatch; for example, value NaN and expected 2 give true.
            return !(Math.Abs(value - expected) <= tolerance);
        }

        /// <summary>
        /// The consistency check uses these tolerances, in millimetres for lengths and in degrees
        /// for angles.
        /// </summary>
        public const double TlDataLengthTolerance_mm = 1E-3;
        public const double TlDataAngleTolerance_deg = 1E-2;

        #endregion
    }
}
