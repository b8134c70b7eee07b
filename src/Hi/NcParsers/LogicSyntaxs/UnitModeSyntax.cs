/*
 * Reads unit-selection codes from each parsed program block and records the active unit on that
 * block's JSON. Reg registers a generator that builds the syntax from XML, and MakeXmlSource
 * writes the same InchCodes/MetricCodes layout back, so settings round-trip. Build runs once per
 * block: it looks for a matching code in the block's SituParams Flags, strips every unit code from
 * that array, and then records the code and its mode under SituCodeType. A block without a code
 * reuses the previous block's recorded code, so blocks must be built in order.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// G20/G21 单位模式语法（Inch/Metric）
/// 用于更新单位系统在后续程序段中的默认值
/// </summary>
public class UnitModeSyntax : ISituNcSyntax
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps any generator already registered under this name instead of replacing it.
        factory.Generators.TryAdd(XName, new XFactory.XGeneratorDelegate((src, baseDirectory, relFile, progress, ps) =>
                   new UnitModeSyntax(src)));
    }

    public static string XName =>
             NamespaceUri.AdoptTypeNamespaceUri(typeof(UnitModeSyntax));

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var xml = new XElement(XName,
            new XElement(nameof(InchCodes), InchCodes.Select(c => new XElement(nameof(String), c))),
            new XElement(nameof(MetricCodes), MetricCodes.Select(c => new XElement(nameof(String), c))));
        return xml;
    }

    public static UnitModeSyntax Default => new UnitModeSyntax();

    private static readonly string[] InchDefaults = new[] { FlagTakeUtil.G("20") };
    private static readonly string[] MetricDefault = new[] { FlagTakeUtil.G("21") };

    /// <summary>
    /// These field initializers give the parameterless constructor G20 and G21.
    /// </summary>
    private List<string> _InchCodes = new(InchDefaults);
    private List<string> _MetricCodes = new(MetricDefault);
    public UnitModeSyntax()
    {
        // 默认构造
    }

    public UnitModeSyntax(XElement src)
    {
        _InchCodes = new(InchDefaults);
        _MetricCodes = new(MetricDefault);

        // A missing InchCodes element yields the default list, while a present but empty element
        // yields an empty list.
        InchCodes = src.Element(nameof(InchCodes))?.Elements(nameof(String)).Select(e => e.Value).ToList()
            ?? new List<string>(InchDefaults);
        MetricCodes = src.Element(nameof(MetricCodes))?.Elements(nameof(String)).Select(e => e.Value).ToList()
            ?? new List<string>(MetricDefault);
    }
    public string Name => XName;

    /// <summary>
    /// Inch 代码（大小写不敏感）
    /// </summary>
    public List<string> InchCodes { get => _InchCodes; set => _InchCodes = value; }

    /// <summary>
    /// Metric 代码（大小写不敏感）
    /// </summary>
    public List<string> MetricCodes { get => _MetricCodes; set => _MetricCodes = value; }

    /// <summary>
    /// 判断指定代码是否为 Inch 模式标记。
    /// </summary>
    private bool IsInchCode(string code) =>
        InchCodes.Any(c => c.Equals(code, StringComparison.OrdinalIgnoreCase));

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var source = syntaxPieceNode.Value.JsonObject;
        var situJson = source[App.Localization.StringTable.CachedText293()]?.AsObject();
        var conflictCode = FindMixedCode(situJson);

        // Removal and the warning run only when a unit code was found; otherwise Flags is left
        // untouched.
        if (conflictCode != null)
        {
            foreach (var code in InchCodes)
                SoftNcUtil.RemoveFlagFromArray(situJson, code);
            foreach (var code in MetricCodes)
                SoftNcUtil.RemoveFlagFromArray(situJson, code);
            // Removing flags can leave empty containers, so empty entries are pruned from the
            // whole block.
            SoftNcUtil.PruneEmptyEntries(source);

            // Only inch codes raise the unsupported diagnostic; metric codes are removed silently.
            if (IsInchCode(conflictCode))
                ncDiagnosticProgress?.UnsupportedErrorFmt(
                    syntaxPieceNode.Value,
                    DiagnosticCode.Unknown,
                    $"{conflictCode}别被字解剥得只剩单个代码了");
        }

        // The fallback order is this block's code, then the previous block's code, then the first
        // configured metric code, then G21 if MetricCodes is empty.
        var unitCode = conflictCode
            ?? FindInheritedCode(syntaxPieceNode)
            ?? MetricCodes.FirstOrDefault()
            ?? MetricDefault[0];

        // The mode is decided by membership in InchCodes, so an inherited code that is no longer
        // in that list reads as Metric.
        var unitMode = IsInchCode(unitCode) ? "Inch" : "Metric";
        source["SituCodeType"] = new JsonObject
        {
            ["code"] = unitCode,
            ["ParamStyleType"] = unitMode
        };
    }

    private string? FindMixedCode(JsonObject? situJson)
    {
        // Returns null when SituParams or its Flags array is absent.
        if (situJson?[App.Localization.StringTable.CachedText306()] is not JsonArray flags)
            return null;

        string? found = null;
        // Every flag is scanned and later matches overwrite earlier ones, so flags g20 then G21
        // give G21; the configured spelling is returned, not the flag's casing.
        foreach (var node in flags)
        {
            var text = node?.GetValue<string>();
            if (text == null)
                continue;
            foreach (var code in InchCodes)
                if (text.Equals(code, StringComparison.OrdinalIgnoreCase))
                    found = code;
            foreach (var code in MetricCodes)
                if (text.Equals(code, StringComparison.OrdinalIgnoreCase))
                    found = code;
        }
        return found;
    }

    private static string? FindInheritedCode(LazyLinkedListNode<SyntaxPiece> node)
    {
        // The first block has nothing to inherit.
        if (node.Previous == null)
            return null;

        // Reads only the immediately previous block, which still holds the carried value because
        // Build always writes SituCodeType.
        var unitJson = node.Previous.Value.JsonObject["SituCodeType"]?.AsObject();
        if (unitJson == null)
            return null;

        return unitJson["code"]?.GetValue<string>();
    }
}
