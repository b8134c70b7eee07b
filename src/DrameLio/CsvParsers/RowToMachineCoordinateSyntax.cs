/*
 * Gathers six machine-axis columns, each keyed as the configured prefix plus an axis name, into
 * one machine-coordinate segment. All six columns are removed whether or not they hold numbers.
 * Axes without a number are simply left out, so a segment may hold only some axes.
 * `RowToMotionEventSyntax` later checks for this segment.
 */
using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DrameLio.CsvParsers;

/// <summary>
/// CSV 机械坐标列语法：读取行中以机械坐标前缀开头的六轴列，写成机械坐标段并删除这些列。
/// 六轴皆无数值 ⇒ 不构建。
/// </summary>
public class RowToMachineCoordinateSyntax : ISituNcSyntax
{
    /// <summary>
    /// 将本类工厂项注册到 <paramref name="factory"/>(默认 <see cref="XFactory.Default"/>)。
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, args) => new RowToMachineCoordinateSyntax());
    }

    /// <summary>XML 根名。</summary>
    public static string XName => StringTable.CachedString2849();

    /// <summary>生成仅含根元素的 XML 源。</summary>
    public XElement? MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly) => new(XName);

    /// <inheritdoc />
    public string Name => XName;

    /// <summary>
    /// 构建：机械坐标六轴列 → 机械坐标段；删除这些列；无任何数值 ⇒ 不构建。
    /// </summary>
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        JsonObject obj = syntaxPieceNode.Value.JsonObject;
        // A row without a nested object is left untouched.
        if (JsonHelper.GetNestedObject(obj) is not JsonObject b)
            return;

        CsvRunnerConfig config = ncDependencyList?.OfType<CsvRunnerConfig>().FirstOrDefault() ?? new();
        // Column keys are plain concatenation with no separator: prefix `P` with axis `A` gives
        // column `PA`.
        string prefix = config.MachineCoordinatePrefix;
        JsonObject axisObj = new();
        bool any = false;
        foreach (string axis in AxisNames)
        {
            // Only numeric axes enter the segment, keyed by the bare axis name without the prefix.
            if (JsonHelper.TryGetDouble(b, prefix + axis, out double v))
            {
                axisObj[axis] = v;
                any = true;
            }
            // Removal sits outside the `if`, so missing or non-numeric axis columns are consumed
            // too.
            b.Remove(prefix + axis);
        }

        // `any` stays false only when all six axes lacked a number.
        if (!any)
            return;   // 无任何轴数值 ⇒ 不构建

        obj[StringTable.GetString442()] = axisObj;
    }

    /// <summary>
    /// Lists the six axis names in the order the loop visits them. The same names serve as keys
    /// inside the coordinate segment.
    /// </summary>
    internal static readonly string[] AxisNames =
    [
        StringTable.CachedText152(),
        StringTable.CachedText153(),
        StringTable.CachedText154(),
        StringTable.CachedText155(),
        StringTable.CachedText156(),
        StringTable.CachedText157()
    ];
}
