/*
 * Resolves a Siemens tool length offset for each block and records it in the block's JSON. Build
 * takes the HWord entry from Words. When a block has none, it carries forward the previous block's
 * transform state, but only if that state has Em equal to HWord. A nonzero number becomes a
 * millimetre offset: ISiemensToolOffsetConfig is asked first with the previous and active tool
 * numbers read from PlaceValue, and IToolOffsetConfig is the fallback. The result replaces the
 * block's Transform object with Em set to HWord, and the same offset goes to
 * ToolHeightOffsetSyntax.ApplyHeightCompensation.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs.Siemens;

/// <summary>
/// Siemens 機械の工具長補正言語特性。
/// </summary>
public class SiemensToolOffsetSyntax : ISituNcSyntax
{
    public const string DTerm = "D";

    /// <summary>
    /// Registers a generator under XName with TryAdd, so a generator already registered for that
    /// name is kept. The generator ignores its element and builds a settings-free instance.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd(
            XName,
            (e, ns, baseuri, progress, parallelOption) =>
                new SiemensToolOffsetSyntax());
    }

    public static string XName => XConstants.Term.SiemensToolOffset;

    /// <summary>
    /// The XML source is only an empty element named XName because the syntax has no settings; the
    /// XElement constructor likewise reads nothing from src.
    /// </summary>
    public XElement MakeXmlSource(
        string baseDirectory,
        string relFile,
        bool exhibitionOnly)
        => new(XName);

    public SiemensToolOffsetSyntax()
    { }

    public SiemensToolOffsetSyntax(XElement src)
    { }

    public string Name => XName;

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var program = syntaxPieceNode.Value.JsonObject;

        var hterm
            = program[XConstants.Term.Words]?.AsObject();
        // HWord may arrive as an int or as a numeric string; anything else counts as absent.
        int? hword = TryGetHWord(hterm?[XConstants.Term.HWord]);

        if (hword is not null)
        {
            // The consumed word is removed so it is handled once, and empty entries are then
            // pruned from the block.
            hterm!.Remove(XConstants.Term.HWord);
            SoftNcUtil.PruneEmptyEntries(program);
        }

        int currentToolNumber;

        if (hword is null)
        {
            string? lastEmM = program[XConstants.Term.TransformName]?.AsObject()?[XConstants.Term.TransformEm]?.GetValue<string>();
            // Without an HWord in this block, a transform already set on the block by another
            // syntax (Em other than HWord) wins and nothing is written.
            if (lastEmM != null && lastEmM != XConstants.Term.HWord)
            {
                return;
            }

            var toolNumberResult
                = TryGetCurrentToolNumber(syntaxPieceNode);
            // Otherwise the offset is carried forward only when the previous block's transform has
            // Em equal to HWord; e.g. previous Em=HWord, D=3 gives currentToolNumber 3 here.
            if (toolNumberResult is null
                || toolNumberResult.Value.ToolNumberName != XConstants.Term.HWord)
            {
                return;
            }

            currentToolNumber = toolNumberResult.Value.Value;
        }
        else
        {
            currentToolNumber = hword.Value;
        }

        double heightOffsetMm = 0;
        // D number 0 skips every lookup and leaves the offset at 0.
        if (currentToolNumber != 0)
        {
            var toolOffsetConfig
                = ncDependencyList.OfType<ISiemensToolOffsetConfig>()
                .FirstOrDefault();

            // Warnings are reported only for the block that carries the HWord, so carried-forward
            // blocks stay silent.
            NcDiagnosticProgress? warnProgress
                = hword is not null
                ? ncDiagnosticProgress
                : default;

            var (previousToolNumber, activeToolNumber)
                = TryGetToolNumberPair(
                    syntaxPieceNode,
                    ncDependencyList,
                    warnProgress);

            // A clamp warning arises when PlaceValue gives an active tool that differs from the
            // previous one, e.g. previous T1 and active T2.
            bool isClampWarn
                = activeToolNumber is not null
                    && activeToolNumber != previousToolNumber;

            if (isClampWarn && warnProgress is not null)
            {
                // When the Siemens config cannot give an offset for the active tool, the generic
                // lookup runs only to emit its warning; its return value is discarded.
                if (toolOffsetConfig is null
                    || !toolOffsetConfig.TryGetToolHeightOffset_mm(
                        activeToolNumber!.Value,
                        currentToolNumber,
                        out _))
                {
                    GetToolHeightOffset_mm(
                        syntaxPieceNode,
                        ncDependencyList,
                        activeToolNumber!.Value,
                        currentToolNumber,
                        warnProgress);
                }
            }

            // With no previous tool but a differing active one, the offset stays 0.
            if (previousToolNumber is null && isClampWarn)
            {
                heightOffsetMm = 0.0;
            }
            else
            {
                // A missing previous tool falls back to tool 0 for the lookup.
                int requiredPreviousToolNumber
                    = previousToolNumber.GetValueOrDefault();

                if (toolOffsetConfig is null
                    || !toolOffsetConfig.TryGetToolHeightOffset_mm(
                        requiredPreviousToolNumber,
                        currentToolNumber,
                        out heightOffsetMm))
                {
                    // The fallback warns only when no clamp warning was raised for this block, so
                    // one block never gets both.
                    heightOffsetMm = GetToolHeightOffset_mm(
                        syntaxPieceNode,
                        ncDependencyList,
                        requiredPreviousToolNumber,
                        currentToolNumber,
                        isClampWarn ? null : warnProgress);
                }
            }
        }
        // 工具長補正結果を新たな表現によって文の情報に挿入する。

        program[XConstants.Term.TransformName]
            = new JsonObject
            {
                [XConstants.Term.TransformZ] = heightOffsetMm,
                [XConstants.Term.TransformEm] = XConstants.Term.HWord,
                [XConstants.Term.TransformD] = currentToolNumber,
            };

        // Compensation is applied after Transform is written, using the same offset, which is 0
        // for D0.
        ToolHeightOffsetSyntax.ApplyHeightCompensation(
            program,
            heightOffsetMm);
    }

    /// <summary>
    /// 工具長補正量の表を引いて、その値をmmで返却する。
    /// </summary>
    private static double GetToolHeightOffset_mm(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        int previousToolNumber,
        int currentToolNumber,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        // Only previousToolNumber selects the table row; currentToolNumber appears only in the
        // messages. With no IToolOffsetConfig the offset is 0 and is reported through the normal
        // service message.
        var toolOffsetConfig
            = ncDependencyList.OfType<IToolOffsetConfig>().FirstOrDefault();

        double heightOffsetMm
            = toolOffsetConfig?.GetToolHeightOffset_mm(previousToolNumber) ?? 0;

        // NaN marks a missing or invalid row; it becomes 0 and a configuration warning is emitted.
        if (double.IsNaN(heightOffsetMm))
        {
            ncDiagnosticProgress?.ConfigurationWarningFmt(
                syntaxPieceNode.Value,
                DiagnosticMessages.ToolOffset_InvalidRow,
                $"Previous T{previousToolNumber}, current D{currentToolNumber}: tool length offset table row for T{previousToolNumber} is missing or invalid; height offset=0.",
                default);
            return 0.0;
        }
        else
        {
            ncDiagnosticProgress?.ConfigurationWarningFmt(
                syntaxPieceNode.Value,
                DiagnosticMessages.ToolOffset_Service,
                $"Previous T{previousToolNumber}, current D{currentToolNumber}: tool height offset of T{previousToolNumber}={heightOffsetMm} mm.",
                default);
            return heightOffsetMm;
        }
    }

    /// <summary>
    /// 直前・現在の工具番号の組を返す。
    /// </summary>
    private static (int? PreviousToolNumber, int? ActiveToolNumber)
        TryGetToolNumberPair(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        // PlaceValue is read from this block, or from the previous block when this one has none;
        // without either, both numbers are null.
        var placeValueJson
            = syntaxPieceNode.Value.JsonObject[XConstants.Term.PlaceValue]?.AsObject()
            ?? syntaxPieceNode.Previous?.Value.JsonObject[XConstants.Term.PlaceValue]?.AsObject();

        if (placeValueJson is null)
        {
            return (default, default);
        }

        JsonNode? toolNumberNode = placeValueJson[XConstants.Term.HU];
        // When WKput is true the previous tool is read from the same HU node, otherwise from Z.
        JsonNode? previousToolNumberNode
            = placeValueJson[XConstants.Term.WKput]?.GetValue<bool>() ?? false
            ? toolNumberNode
            : placeValueJson[XConstants.Term.Z];

        int? previousToolNumber
            = TryGetToolNumber(
                syntaxPieceNode,
                previousToolNumberNode,
                ncDependencyList,
                ncDiagnosticProgress);

        // Equal nodes reuse the parsed previous number, so a WKput block always yields previous
        // equal to active and no clamp warning, and any name lookup and its warning run only once.
        int? activeToolNumber
            = (JsonNode.DeepEquals(previousToolNumberNode, toolNumberNode))
            ? previousToolNumber
            : TryGetToolNumber(
                syntaxPieceNode,
                toolNumberNode,
                ncDependencyList,
                ncDiagnosticProgress);

        return (previousToolNumber, activeToolNumber);
    }

    /// <summary>
    /// 工具番号ノードから工具番号を返却する。整数値または工具名を受け付ける。
    /// </summary>
    private static int? TryGetToolNumber(
         LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
         JsonNode? toolNumberNode,
         List<INcDependency> ncDependencyList,
         NcDiagnosticProgress? ncDiagnosticProgress)
    {
        // JSON null, objects and arrays give null without a warning.
        if (toolNumberNode is not JsonValue toolNumberValue)
        {
            return null;
        }

        if (toolNumberValue.TryGetValue(out int number))
        {
            return number;
        }

        // A value not readable as int but readable as string is taken as a tool name and looked up
        // in the first SiemensToolOffsetTable; an unresolved name, or no table, gives a warning
        // and null.
        if (toolNumberValue.TryGetValue(out string? toolName))
        {
            int? toolNumber
                = ncDependencyList.OfType<SiemensToolOffsetTable>()
                .FirstOrDefault()
                ?.FindToolNumberByName(toolName);

            if (toolNumber is not null)
            {
                return toolNumber.Value;
            }

            ncDiagnosticProgress?.UnsupportedWarningFmt(
                syntaxPieceNode.Value,
                DiagnosticMessages.ToolOffset_ToolName,
                $"Tool name '{toolName}' could not be converted to a tool number.",
                default);
        }

        return null;
    }

    /// <summary>
    /// 直前文の transform 状態の名前と工具番号を返却する。
    /// </summary>
    private static (string ToolNumberName, int Value)? TryGetCurrentToolNumber(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        var transformJson
            = syntaxPieceNode.Previous?.Value.JsonObject[XConstants.Term.TransformName]?.AsObject();

        var emName = transformJson?[XConstants.Term.TransformEm]?.GetValue<string>();
        // No previous block, or a previous transform without Em, gives null.
        if (emName is null)
        {
            return default;
        }

        // A previous transform without D counts as tool 0.
        int value = transformJson![XConstants.Term.TransformD]?.GetValue<int>() ?? 0;

        return (emName, value);
    }

    /// <summary>
    /// JSON ノードから整数値を int 型の値として取り出す。
    /// </summary>
    private static int? TryGetHWord(JsonNode? node)
    {
        // Strings are parsed with int.TryParse, so "12" gives 12 while "1.5" or "abc" gives null.
        return node is JsonValue value
        && (value.TryGetValue(out int number) || (value.TryGetValue(out string? text) && int.TryParse(text, out number)))
        ? number
        : null;
    }
}
