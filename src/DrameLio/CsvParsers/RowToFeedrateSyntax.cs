/*
 * Converts a row's feed-rate column, named in mm/min by its config tag, into a feed segment. The
 * segment holds the number, its unit and a flag. The column is always removed from the row, and a
 * missing or non-numeric value leaves no segment.
 */
using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DrameLio.CsvParsers;

/// <summary>
/// CSV 进给列语法：读取行的进给率列(mm/min)，写成进给段并删除该列。
/// 无该列或无数值 ⇒ 不构建。
/// </summary>
public class RowToFeedrateSyntax : ISituNcSyntax
{
    /// <summary>
    /// 将本类工厂项注册到 <paramref name="factory"/>(默认 <see cref="XFactory.Default"/>)。
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, args) => new RowToFeedrateSyntax());
    }

    /// <summary>XML 根名。</summary>
    public static string XName => StringTable.CachedString2847();

    /// <summary>生成仅含根元素的 XML 源。</summary>
    public XElement? MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly) => new(XName);

    /// <inheritdoc />
    public string Name => XName;

    /// <summary>
    /// 构建：进给列 → 进给段；无键或无数值 ⇒ 不构建。
    /// </summary>
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        JsonObject obj = syntaxPieceNode.Value.JsonObject;
        // A row without a nested object is left untouched.
        if (JsonHelper.GetNestedObject(obj) is not JsonObject b)
            return;

        // If no config is supplied, a default one provides the column tag.
        CsvRunnerConfig config = ncDependencyList?.OfType<CsvRunnerConfig>().FirstOrDefault() ?? new();
        // The parse result is captured before removal, so a non-numeric cell is dropped silently
        // rather than kept.
        bool hasFeedrate = JsonHelper.TryGetDouble(b, config.FeedrateTag_mmdmin, out double v);
        b.Remove(config.FeedrateTag_mmdmin);
        if (!hasFeedrate)
            return;

        // The value is stored as parsed, with no unit conversion. The unit string and
        // `Feedrate.GetUnit` of that same string are written together, and the flag is always
        // true.
        obj[StringTable.CachedText217()] = new JsonObject
        {
            [StringTable.GetString446()] = v,
            [StringTable.GetString447()] = StringTable.GetString508(),
            [StringTable.CachedString2848()] = Feedrate.GetUnit(StringTable.GetString508()),
            [StringTable.CachedString2315()] = true
        };
    }
}
