/*
 * Warns about parts of a parsed statement that nothing consumed. It collects leftover flags from
 * the statement's "未消耗" object, leaving out names in ExcludedFlags. It also checks the "_未解析片段"
 * string on its own. ExcludedFlags is the only state; it is read from XML and written back sorted.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;


namespace Hi.NcParsers.InspectionSyntaxs;


public class UnconsumedCheckSyntax : ISituNcSyntax
{
    // -------------------------------------------------------------------------
    #region XFactory
    public static void Reg(XFactory? factory = null)
    {
        // TryAdd keeps any generator already registered under either key, so calling Reg again, or
        // after a custom registration, changes nothing.
        factory ??= XFactory.Default;

        // 新方式: <UnconsumedCheckSyntax>...
        factory.Generators.TryAdd(XName, (d, _, _, _, _) => new UnconsumedCheckSyntax(d));
        // 旧名称: 后向兼容
        factory.Generators.TryAdd(StringTable.CachedString3915(), (d, _, _, _, _) => new UnconsumedCheckSyntax(d));
    }
    #endregion


    // -------------------------------------------------------------------------
    #region 属性
    public static string XName => nameof(UnconsumedCheckSyntax);

    /// <summary>
    /// 已知但本解释器不解释的行首符号合集。
    /// 命中时不发警告。大小写不敏感比较。
    /// </summary>
    public HashSet<string> ExcludedFlags { get; set; }
    #endregion


    // -------------------------------------------------------------------------
    #region 构造函数
    public UnconsumedCheckSyntax()
    {
        ExcludedFlags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public UnconsumedCheckSyntax(XElement src)
    {
        // Each child element named ExcludedFlags adds one entry. Entries that differ only in
        // letter case collapse into one, and a source without such children yields an empty set
        // that excludes nothing.
        ExcludedFlags = new HashSet<string>(
            src.Elements(nameof(ExcludedFlags)).Select(e => e.Value),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 序列化为 XML 元素。与 XFactory.Generators 注册表中的键 XName 等值。
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        XElement rt = new XElement(XName);
        // The case-insensitive sort makes the output independent of set order, so saving the same
        // set twice gives identical XML for the XElement constructor to read back.
        foreach (var k in ExcludedFlags.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            rt.Add(new XElement(nameof(ExcludedFlags), k));
        }
        return rt;
    }
    #endregion


    // -------------------------------------------------------------------------
    #region 实现 ISituNcSyntax

    public string Name => XName;

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        // Without a diagnostic sink there is nowhere to report, so nothing happens; the statement
        // and dependency list are never altered here.
        if (ncDiagnosticProgress is null)
        {
            return;
        }

        JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;

        // The two checks are independent, so one statement can give both warnings, one or none.
        EmitUnknownSymbolWarning(jsonObject, syntaxPieceNode, ncDiagnosticProgress);
        EmitUnparsedFragmentWarning(jsonObject, syntaxPieceNode, ncDiagnosticProgress);
    }

    private void EmitUnknownSymbolWarning(
        JsonObject jsonObject,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        NcDiagnosticProgress diagnosticProgress)
    {
        JsonObject? unconsumed = jsonObject[StringTable.CachedText293()]?.AsObject();
        if (unconsumed == null || unconsumed.Count == 0)
        {
            return;
        }

        List<string> remaining = CollectRemainingFlags(unconsumed);
        // Every leftover flag may be excluded, in which case no warning is raised.
        if (remaining.Count == 0)
        {
            return;
        }

        // Remaining names are joined with the ideographic comma in the order found, e.g.
        // "/、G.54、F".
        diagnosticProgress.UnsupportedWarningFmt(
        syntaxPieceNode.Value,
        "含未解释运行标志",
        FormattableStringFactory.Create(StringTable.CachedString3919(), string.Join("、", remaining)));
    }

    private void EmitUnparsedFragmentWarning(
        JsonObject jsonObject,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        NcDiagnosticProgress diagnosticProgress)
    {
        string? unparsed = jsonObject[StringTable.CachedText307()]?.GetValue<string>();
        // A whitespace-only fragment counts as nothing left over; any other fragment is trimmed
        // before it goes into the message.
        if (string.IsNullOrWhiteSpace(unparsed))
        {
            return;
        }

        diagnosticProgress.UnsupportedWarningFmt(
        syntaxPieceNode.Value,
        "含无法理解的指令",
        $"语句含无法理解的指令 -> \"{unparsed.Trim()}\"。请检查该指令是应当忽略还是应当新增解释。");
    }

    private List<string> CollectRemainingFlags(JsonObject unconsumed)
    {
        List<string> rt = [];
        foreach (KeyValuePair<string, JsonNode?> kvp in unconsumed)
        {
            // Three shapes are handled. The line-start symbol array adds each element's text, a
            // nested object adds parent.child paths, and any other value adds its key. Example:
            // {"_行首符号":["N","/"],"G":{"54":1},"F":1} with ExcludedFlags {"n"} yields
            // ["/","G.54","F"]; null array elements are skipped.
            if (kvp.Key == "_行首符号" && kvp.Value is JsonArray arr)
            {
                foreach (JsonNode? item in arr)
                {
                    string? s = item?.ToString();
                    if (s != null && !ExcludedFlags.Contains(s))
                    {
                        rt.Add(s);
                    }
                }
            }
            else if (kvp.Value is JsonObject subObj)
            {
                // Excluding the parent key silences all of its children, while excluding a dotted
                // path such as "G.54" silences only that child.
                if (!ExcludedFlags.Contains(kvp.Key))
                {
                    foreach (KeyValuePair<string, JsonNode?> subKvp in subObj)
                    {
                        string nested = kvp.Key + "." + subKvp.Key;
                        if (!ExcludedFlags.Contains(nested))
                        {
                            rt.Add(nested);
                        }
                    }
                }
            }
            else
            {
                // Scalars, and arrays under any key other than the line-start symbols, are
                // reported by their key alone.
                if (!ExcludedFlags.Contains(kvp.Key))
                {
                    rt.Add(kvp.Key);
                }
            }
        }
        return rt;
    }
    #endregion
}
