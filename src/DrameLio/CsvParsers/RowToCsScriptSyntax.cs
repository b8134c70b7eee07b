/*
 * Moves a row's begin and end C# script columns into a single script segment. Both columns are
 * always removed from the row. A segment is written only when at least one cell holds text, and it
 * contains only the keys whose cells are non-empty.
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
/// CSV 脚本列语法：读取行的入口/出口 C# 脚本列，写成脚本段并删除这些列。
/// 两列皆空 ⇒ 不构建。
/// </summary>
public class RowToCsScriptSyntax : ISituNcSyntax
{
    /// <summary>
    /// 将本类工厂项注册到 <paramref name="factory"/>。
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (xml, baseDirectory, relFile, progress, args) => new RowToCsScriptSyntax());
    }

    /// <summary>XML 根名。</summary>
    public static string XName => StringTable.CachedString2843();

    /// <summary>生成仅含根元素的 XML 源。</summary>
    public XElement? MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly) => new(XName);

    /// <inheritdoc />
    public string Name => XName;

    /// <summary>
    /// 构建：取入口/出口脚本列 → 脚本段；删除两列；两列皆空 ⇒ 不构建。
    /// </summary>
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        JsonObject obj = syntaxPieceNode.Value.JsonObject;
        // A row without a nested object is left untouched.
        if (JsonHelper.GetNestedObject(obj) is not JsonObject b)
            return;

        // If no config is supplied, a default one provides the two column tags.
        CsvRunnerConfig config = ncDependencyList?.OfType<CsvRunnerConfig>().FirstOrDefault() ?? new();
        string? begin = JsonHelper.GetString(b, config.LineBeginCsScriptTag);
        string? end = JsonHelper.GetString(b, config.LineEndCsScriptTag);
        // Both columns are removed before the emptiness check, so empty script cells never stay in
        // the row for later syntaxes.
        b.Remove(config.LineBeginCsScriptTag);
        b.Remove(config.LineEndCsScriptTag);

        // This uses `IsNullOrEmpty`, unlike the coolant check: a cell holding only spaces counts
        // as a script and is copied verbatim.
        bool hasBegin = !string.IsNullOrEmpty(begin);
        bool hasEnd = !string.IsNullOrEmpty(end);
        if (!hasBegin && !hasEnd)
            return;   // 无脚本 ⇒ 不构建

        // Example: with a begin script and an empty end cell, the segment holds only the begin
        // key.
        JsonObject facadeObj = new();
        if (hasBegin)
            facadeObj[StringTable.CachedString2844()] = begin!;
        if (hasEnd)
            facadeObj[StringTable.CachedString2845()] = end!;

        obj[StringTable.CachedString2846()] = facadeObj;
    }
}
