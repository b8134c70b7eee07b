/*
 * Rewrites two Heidenhain M-function cases inside a sentence's Functions object. Build runs
 * _RewriteM124 and then _RewriteM140, and prunes empty entries afterwards. M124's Rel/Close flags
 * become a single boolean M124 command. M140 becomes a linear motion: it keeps the X and Y of the
 * previous MC position and moves Z to the height that ResolveZLimit computes. That height is
 * either the previous Z plus MB or the first positive Z stroke limit found among the dependencies.
 * M140 is left as is when the sentence also carries MC, P-axis, ASF, AUTO or TRANS entries, or the
 * previous sentence marked the tool retracted.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

/// <summary>
/// 海德汉 M 辅助功能句法。
/// <para>M124：删除 decorations 里的 <see cref="NcSaxNames.Deco_Rel"/> / <see cref="NcSaxNames.Deco_Close"/>，改写为 Cmd_M124 命令。</para>
/// <para>M140：沿 Z 轴抬刀——MB 为数值时抬到上一 MC 位置的 Z 加该值；否则退至 Z 轴正向行程极限。</para>
/// </summary>
public class HeidenhainMFunctionSyntax : ISituNcSyntax
{
    public const string RotaryWrapSection = "RotaryWrap";
    public const string ShortestKey = "Shortest";
    public const string HostTermKey = "HostTerm";

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (xe, baseDirectory, cultureName, progress, args)
            => new HeidenhainMFunctionSyntax());
    }
    public static string XName => NcSaxNames.HeidenhainMFunctionSyntax;
    public HeidenhainMFunctionSyntax() { }
    public HeidenhainMFunctionSyntax(XElement src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new XElement(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;
        var functionsObj = jo[NcSaxNames.Functions]?.AsObject();
        // Without a Functions object neither rewrite can apply, and no pruning happens.
        if (functionsObj is null) return;

        _RewriteM124(jo, functionsObj);
        _RewriteM140(jo, functionsObj, syntaxPieceNode, ncDependencyList, ncDiagnosticProgress);
        SoftNcUtil.PruneEmptyEntries(jo);
    }

    private static void _RewriteM124(JsonObject jo, JsonObject functions)
    {
        var hasRel = SoftNcUtil.HasFlagInArray(functions, NcSaxNames.Deco_Rel);
        var hasClose = SoftNcUtil.HasFlagInArray(functions, NcSaxNames.Deco_Close);
        // Both flags are removed whenever either is present. The command is true only for Rel
        // without Close: Rel alone gives true, Close alone or both together give false.
        if (!hasRel && !hasClose) return;

        SoftNcUtil.RemoveFlagFromArray(functions, NcSaxNames.Deco_Rel);
        SoftNcUtil.RemoveFlagFromArray(functions, NcSaxNames.Deco_Close);
        // The whole Cmd entry is replaced, so any other command already under it on this sentence
        // is dropped.
        jo[NcSaxNames.Cmd] = new JsonObject { [NcSaxNames.Cmd_M124] = hasRel && !hasClose };
    }

    private static void _RewriteM140(JsonObject jo,
        JsonObject functions,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var m140 = functions[NcSaxNames.M140]?.AsObject();
        if (m140 is null) return;

        // In any of these cases the M140 entry stays in Functions unchanged and no motion is
        // produced here.
        if (functions[SyntaxXn.Heidenhain.Mc] is not null
            || SoftNcUtil.HasFlagInArray(functions, NcSaxNames.Deco_PAxis)
            || SoftNcUtil.HasFlagInArray(functions, NcSaxNames.Deco_Asf)
            || (syntaxPieceNode.Previous?.Value.JsonObject[NcSaxNames.Base.Vars]?.AsObject()?[NcSaxNames.ToolRetracted]?.GetValue<bool>() ?? false)
            || functions[NcSaxNames.Auto] is not null
            || functions[NcSaxNames.Trans] is not null)
            return;

        // The entry is removed before Z is resolved. A failed resolution therefore still consumes
        // M140 and writes no motion.
        functions.Remove(NcSaxNames.M140);
        var syntaxPiece = syntaxPieceNode.Value;
        // With no earlier MC position the origin is used. Example: previous MC (5,7,10) with MB=50
        // gives target (5,7,60); with no MC, MB=50 gives (0,0,50).
        var previousXyz = ProgramXyzUtil.FindPreviousMc(syntaxPieceNode) ?? vec3d_t.Zero;
        var zLimit = ResolveZLimit(m140, previousXyz, ncDependencyList, syntaxPiece, ncDiagnosticProgress);
        if (zLimit is not { } z) return;

        SoftNcUtil.SetVec3d(jo, NcSaxNames.ProgramXyz, new vec3d_t(previousXyz.X, previousXyz.Y, z));

        var motionJo = new JsonObject
        {
            [NcSaxNames.Kind] = NcSaxNames.Linear,
            [NcSaxNames.RawText] = NcSaxNames.M140
        };
        // A given F is deep-cloned because a JSON node can only have one parent. Without F the
        // move is marked rapid.
        var feedNode = m140[NcSaxNames.F];
        if (feedNode is not null)
            motionJo[NcSaxNames.Feed] = feedNode.DeepClone();
        else
            motionJo[NcSaxNames.Rapid] = true;

        // FMAX is chosen over FAUTO when both flags are present. The flags are only read here, not
        // removed.
        var motionFlag = SoftNcUtil.HasFlagInArray(functions, NcSaxNames.HeidenhainMotionModeSyntax_FMAX)
            ? NcSaxNames.HeidenhainMotionModeSyntax_FMAX
            : SoftNcUtil.HasFlagInArray(functions, NcSaxNames.HeidenhainMotionModeSyntax_FAUTO)
                ? NcSaxNames.HeidenhainMotionModeSyntax_FAUTO
                : null;
        if (motionFlag is not null)
            motionJo[NcSaxNames.MotionFlag] = motionFlag;

        jo[NcSaxNames.Motion] = motionJo;
    }

    /// <summary>
    /// 求 M140 抬刀后的 Z：MB 为数值时为参考 Z 加 MB；否则取首个配置了 Z 正向行程极限的值。
    /// </summary>
    internal static double? ResolveZLimit(JsonObject m140,
        vec3d_t previousXyz,
        List<INcDependency> ncDependencyList,
        ISentenceCarrier sentence,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        if (m140[NcSaxNames.MB] is JsonValue mbValue && mbValue.TryGetValue<double>(out var mb))
            return previousXyz.Z + mb;

        // Configs are tried in list order, and the first that reports a positive Z limit wins;
        // configs returning null are skipped.
        var limit = ncDependencyList.OfType<IStrokeLimitConfig>()
            .Select(config => config.GetPositiveLimit(NcSaxNames.Z))
            .FirstOrDefault(value => value.HasValue);
        if (!limit.HasValue)
        {
            ncDiagnosticProgress?.UnsupportedWarning(sentence,
                "Heidenhain--m140-z-no-limit",
                "M140: no Z stroke limit available.",
                default);
            // Null tells the caller to write no position and no motion.
            return null;
        }
        return limit.Value;
    }
}
