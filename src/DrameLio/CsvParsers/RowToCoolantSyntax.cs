/*
 * Turns a row's coolant column into a coolant segment. `Build` looks up the column with the tag
 * from `CsvRunnerConfig` and removes it from the row. It then reduces the text to a canonical
 * token with `ToCoolantToken` and writes the token alongside an enabled flag. Blank or
 * unrecognized values produce no segment, but the column is still consumed.
 */
using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DrameLio.CsvParsers;

/// <summary>
/// CSV 冷却列语法：读取行中的冷却列，转为冷却状态(布尔值 + 原 token)并删除该列。
/// </summary>
public class RowToCoolantSyntax : ISituNcSyntax
{
    /// <summary>
    /// 将本类工厂项注册到 <paramref name="factory"/>(默认 <see cref="XFactory.Default"/>)。
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        // The generator ignores the XML because the syntax carries no settings.
        factory.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, args) => new RowToCoolantSyntax());
    }

    /// <summary>XML 根名。</summary>
    public static string XName => StringTable.CachedString2842();

    /// <summary>生成仅含根元素的 XML 源。</summary>
    public XElement? MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly) => new(XName);

    /// <inheritdoc />
    public string Name => XName;

    /// <summary>
    /// 构建：冷却列 → 冷却状态 + 删键。无冷却列、值为空或无法识别 ⇒ 不构建。
    /// </summary>
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        JsonObject obj = syntaxPieceNode.Value.JsonObject;
        // A row without a nested object is left untouched.
        if (JsonHelper.GetNestedObject(obj) is not JsonObject b)
            return;

        // If there is no dependency list or no config in it, a default config supplies the tag
        // names.
        CsvRunnerConfig config = ncDependencyList?.OfType<CsvRunnerConfig>().FirstOrDefault() ?? new();
        string? coolant = JsonHelper.GetString(b, config.CoolantTag);
        // Removal happens before the value is checked, so even a blank or unrecognized cell is
        // taken out of the row and hidden from later syntaxes.
        b.Remove(config.CoolantTag);
        if (string.IsNullOrWhiteSpace(coolant))
            return;

        string? token = ToCoolantToken(coolant);
        if (token is null)
            return;   // 无法识别 ⇒ 不构建

        // The flag is false only for the token that `ToCoolantToken` returns for `false` or zero.
        // The other two known tokens both count as enabled.
        obj[StringTable.CachedText219()] = new JsonObject
        {
            [StringTable.CachedString2214()] = token != StringTable.CachedString759(),
            [StringTable.CachedString842()] = token
        };
    }

    /// <summary>
    /// 将冷却列文本收束为冷却 token：识别已知 token、布尔字面量与数值(非零=开, 零=关)；不可识别 ⇒ null。
    /// </summary>
    private static string? ToCoolantToken(string d)
    {
        // Trimming lets padded cells such as `" 1 "` match. The returned token is always the table
        // string, not the input's casing.
        d = d.Trim();
        if (d.Equals(StringTable.CachedString758(), StringComparison.OrdinalIgnoreCase))
            return StringTable.CachedString758();
        if (d.Equals(StringTable.CachedString757(), StringComparison.OrdinalIgnoreCase))
            return StringTable.CachedString757();
        if (d.Equals(StringTable.CachedString759(), StringComparison.OrdinalIgnoreCase))
            return StringTable.CachedString759();
        // `bool.TryParse` accepts `true` or `false` in any case.
        if (bool.TryParse(d, out bool bv))
            return bv ? StringTable.CachedString758() : StringTable.CachedString759();
        // Parsing uses invariant culture with `NumberStyles.Float`. `"2.5"` and `"1e3"` map to on;
        // `"0"`, `"0.0"` and `"-0"` map to off. `"1,5"` fails to parse and yields null.
        if (double.TryParse(d, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv))
            return dv == 0 ? StringTable.CachedString759() : StringTable.CachedString758();
        return null;
    }
}
