/*
 * Keeps a per-sentence record of mirrored linear axes and attaches a matching mirror transform.
 * Build starts from the axes stored on the previous sentence. Each mirror function on this
 * sentence replaces them with its X/Y/Z terms, while rotary or other axes raise warnings. The
 * resulting list is written back onto the sentence so the next sentence inherits it. A non-empty
 * list also adds or replaces a transform whose matrix negates the diagonal entries of the mirrored
 * axes.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

/// <summary>
/// 海德汉镜像变换句法。
/// <para>跨句累积：未出现新的镜像功能时沿用上一句存留的镜像轴；出现时以其中的 X/Y/Z 轴替换。</para>
/// <para>约束：含旋转轴的镜像或非 X/Y/Z 的轴 → 报未支持警告（不记录）。</para>
/// </summary>
public class HeidenhainMirrorTransformSyntax : ISituNcSyntax
{
    public const string SectionKey = "MirrorImage";
    public const string TransformSource = "MirrorImage";
    /// <summary>
    /// Diagnostic IDs for the two cases that are reported and left out of the transform.
    /// </summary>
    public const string RotaryUnsupportedId = "HeidenhainMirror--RotaryUnsupported";
    public const string ValuedUnsupportedId = "HeidenhainMirror--ValuedUnsupported";

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (xe, baseDirectory, cultureName, progress, args)
            => new HeidenhainMirrorTransformSyntax());
    }
    public static string XName => NcSaxNames.HeidenhainMirrorTransformSyntax;
    public HeidenhainMirrorTransformSyntax() { }
    public HeidenhainMirrorTransformSyntax(XElement src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new XElement(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;
        var functions = jo[NcSaxNames.Functions]?.AsObject();
        // Null means the previous sentence had no mirror record. An empty list means one was
        // recorded with no axes, and that empty state is still passed on.
        var axisTerms = _CollectPreviousAxisTerms(syntaxPieceNode);

        if (functions?[NcSaxNames.HeidenhainMirrorTransformSyntax] is JsonArray mirrorTerms)
        {
            foreach (var item in mirrorTerms)
            {
                if (item is not JsonObject mirrorJo) continue;
                var terms = (mirrorJo[NcSaxNames.Base_Terms] as JsonArray)?
                    .Select(n => n?.GetValue<string>()).Where(n => n is not null).ToList() ?? [];
                var hasRotary = mirrorJo[NcSaxNames.RotaryWork]?.GetValue<bool>() == true;

                // A rotary entry is skipped as a whole: it does not replace the carried axes, even
                // when it also names X/Y/Z.
                if (hasRotary)
                {
                    ncDiagnosticProgress?.UnsupportedWarning(syntaxPieceNode.Value,
                        RotaryUnsupportedId,
                        "镜像含旋转轴（" + string.Join(", ", terms) + "），不生成镜像变换。",
                        default);
                    continue;
                }
                // Matching uses plain string equality against the X/Y/Z names; any other term is
                // warned about and dropped.
                var mirrorAxes = terms.Where(n => MirrorAxes.Contains(n)).ToList();
                foreach (var term in terms.Except(mirrorAxes))
                    ncDiagnosticProgress?.UnsupportedWarning(syntaxPieceNode.Value,
                        ValuedUnsupportedId,
                        "镜像轴 \"" + term + "\" 不是 X/Y/Z，镜像不参与。",
                        default);
                // Each valid entry replaces the list rather than merging with it: entries "X" then
                // "Y" leave only Y. An entry with no X/Y/Z term clears mirroring to an empty list.
                axisTerms = mirrorAxes;
            }
            functions.Remove(NcSaxNames.HeidenhainMirrorTransformSyntax);
            SoftNcUtil.PruneEmptyEntries(jo);
        }

        // When there is neither a previous record nor a mirror function here, nothing is written,
        // so sentences before the first mirror carry no record.
        if (axisTerms == null) return;

        var transforms = new JsonArray();
        foreach (var term in axisTerms) transforms.Add(term);
        jo[NcSaxNames.HeidenhainMirrorTransformSyntax] = new JsonObject
        {
            [NcSaxNames.Base_Terms] = transforms
        };
        // An empty list still writes the record but adds no transform.
        if (axisTerms.Count > 0)
            TransformationUtil.AddOrReplaceTransform(jo, NcSaxNames.HeidenhainMirrorTransformSyntax,
                TransformSource, _ComposeMirrorMatrix(axisTerms));
    }

    /// <summary>收集上一句存留的镜像轴文本（null 表示上一句无镜像记录）。</summary>
    private static List<string> _CollectPreviousAxisTerms(LazyLinkedListNode<SyntaxPiece> node)
    {
        var prevMirror = node.Previous?.Value.JsonObject[NcSaxNames.HeidenhainMirrorTransformSyntax]?.AsObject();
        if (prevMirror?[NcSaxNames.Base_Terms] is not JsonArray prevTerms) return null;
        return prevTerms
            .Select(n => n?.GetValue<string>()).Where(n => n is not null).ToList();
    }

    private static readonly string[] MirrorAxes = [NcSaxNames.X, NcSaxNames.Y, NcSaxNames.Z];

    /// <summary>计算镜像的 4×4 矩阵：被镜像轴对应的对角元素置 -1。</summary>
    private static mat4d_t _ComposeMirrorMatrix(List<string> axisTerms)
    {
        // Indices 0, 5 and 10 are the X, Y and Z diagonal positions of the 16-element matrix.
        // Example: axes X and Z set m[0] and m[10] to -1.
        var m = new mat4d_t();
        if (axisTerms.Contains(NcSaxNames.X)) m.m[ 0] = -1;
        if (axisTerms.Contains(NcSaxNames.Y)) m.m[ 5] = -1;
        if (axisTerms.Contains(NcSaxNames.Z)) m.m[10] = -1;
        return m;
    }
}
