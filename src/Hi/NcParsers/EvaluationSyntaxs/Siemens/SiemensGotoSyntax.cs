/*
 * Evaluates a Siemens GOTO statement by splicing source text into the running stream. Build moves
 * the piece's nested Siemens host object into a consumed record at the JSON root. It then checks
 * the condition, the label, the file path, the inline context, the per-label jump count and the
 * required dependencies. If all checks pass, it scans the resolved file for the label and replaces
 * the first layer's source with the segment that begins at the label. Any check that fails emits a
 * diagnostic and returns, leaving "Second" false; only a completed splice sets it true.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// An inline GOTO evaluator step that jumps to a named label.
/// The label name is captured from the goto operation at build time; the
/// search direction follows the operation (backward or forward) —
/// the source is segmented from the first matching
/// <see cref="SiemensLabelSyntax"/> and spliced in place of the first layer.
/// </summary>
public class SiemensGotoSyntax : ISituNcSyntax
{
    /// <summary>
    /// Accepts an optional minus sign and digits with surrounding blanks. For example, " 12 "
    /// captures "12" and "-3" captures "-3", while "L12" does not match, so MatchesLabel falls back
    /// to the name comparison alone.
    /// </summary>
    private static readonly Regex LabelNumericRegex = new(@"^\s*(-?\d+)\s*$", RegexOptions.Compiled);

    /// <summary>
    /// TryAdd keeps any generator already registered under this XName. The generator ignores
    /// relFile and args.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensGotoSyntax(src, baseDirectory, progress));
    }
    public static string XName { get => "Siemens.GotoSyntax"; }

    /// <summary>
    /// These syntaxes run over each scanned line during the label search so the match predicate
    /// sees parsed JSON. By default, tail comments and head indexes are handled first, then the
    /// label.
    /// </summary>
    public List<ISituNcSyntax> LabelProbeSyntaxes { get; set; }

    public SiemensGotoSyntax()
    {
        LabelProbeSyntaxes =
        [
            new TailCommentSyntax(StringTable.CachedText277()),
            new HeadIndexSyntax(StringTable.CachedText341()),
            new SiemensLabelSyntax(),
        ];
    }
    /// <summary>
    /// Defaults are set first, so a null src or a missing Value element keeps them. When a Value
    /// element is present, it replaces the whole list, and unloadable entries are skipped.
    /// </summary>
    public SiemensGotoSyntax(XElement? src, string baseDirectory, IProgress<IMessage>? progress)
    {
        LabelProbeSyntaxes =
        [
            new TailCommentSyntax(StringTable.CachedText277()),
            new HeadIndexSyntax(StringTable.CachedText341()),
            new SiemensLabelSyntax(),
        ];
        if (src is null)
            return;
        if (src.Element(DynamicXml.Value) is { } dynamicValue)
            LabelProbeSyntaxes = XFactory.GenListSkippingUnloadable<ISituNcSyntax>(dynamicValue.Elements(), baseDirectory, progress);
    }

    /// <summary>
    /// Writes the probe list under DynamicXml.Value, the same element the XML constructor reads
    /// back.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName, new XElement(DynamicXml.Value, LabelProbeSyntaxes?.Select(m => m?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))));
    }

    public string Name { get => XName; }

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var neucJson = SoftNcUtil.GetNestedObject(json);
        // With no Siemens host object, the piece is not a Siemens jump and is left untouched.
        var hostJson = neucJson?[nameof(Siemens)] as JsonObject;
        if (hostJson is null)
            return;

        var syntaxPiece = syntaxPieceNode.Value;
        var operation = hostJson[DynamicXml.Operation]?.GetValue<string>();
        var label = ExtractLabelName(hostJson[DynamicXml.Et], json);

        // Peel the condition fragment first; the consumed state is stored
        // in a separate object together with the operation and the label.
        var conditionRaw = hostJson[DynamicXml.Condition]?.DeepClone();
        var (conditionText, conditionOutcome) = FanucConditionReader.ReadCondition(conditionRaw);
        // neucJson is non-null here because hostJson was read from it.
        neucJson!.Remove(nameof(Siemens));
        SoftNcUtil.PruneEmptyEntries(json);

        // "Second" records whether the jump was spliced. It starts false and is set true only
        // after ReplaceSource.
        var neucConsumed = new JsonObject
        {
            [DynamicXml.Operation] = operation,
            [DynamicXml.Et] = label,
            ["Second"] = false,
        };
        // Condition is stored only when a condition fragment existed; its value stays null when
        // undecidable.
        if (conditionRaw is not null) neucConsumed["Condition"] = conditionOutcome;
        json[nameof(Siemens)] = neucConsumed;

        // A condition that cannot be decided at build time gets an
        // Unsupported warning; a *false* condition statically disables the GOTO.
        if (conditionText is not null || conditionRaw is not null && conditionOutcome is null)
        {
            if (conditionOutcome is null)
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(
                    syntaxPiece,
                    LinearizationStatic.UnsupportedCase,
                    $"Siemens GOTO 線性化失敗（條件無法於建置時判定）：condition={conditionText}, operation={operation}, label={label}",
                    null);
                return;
            }
            if (conditionOutcome is false)
            {
                return;
            }
        }

        // Checked after the condition, so a statically false conditional GOTO with an empty label
        // stays silent.
        if (string.IsNullOrEmpty(label))
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(
                syntaxPiece,
                LinearizationStatic.UnsupportedCase,
                $"Siemens GOTO 線性化失敗（label 為空）：operation={operation}",
                null);
            return;
        }

        // Only the two go-back operations search backward; any other value, including null,
        // searches forward.
        bool isBackward = operation == NcOperations.SiemensGoBack || operation == NcOperations.SiemensGoBackFar;

        var currentFilePath = syntaxPiece.Sentence?.FilePath;
        if (string.IsNullOrEmpty(currentFilePath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(
                syntaxPiece,
                LinearizationStatic.ConfigurationError,
                $"Siemens GOTO 線性化失敗（句柄未掛載檔案路徑）：operation={operation}, label={label}",
                null);
            return;
        }

        // Pieces that were themselves produced by an earlier splice are not allowed to start
        // another jump.
        if (SiemensInlineContextUtil.IsInlinedContext(json))
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(
                syntaxPiece,
                LinearizationStatic.UnsupportedCase,
                $"Siemens GOTO 線性化略過（句柄已屬於 GOTO/IF 插入內容）：operation={operation}, label={label}",
                null);
            return;
        }

        // Iteration guard: the same (file, label) jump target may not be
        // inlined more than `MaxIterationsPerLabel` times.
        var depLookup = ncDependencyList is null ? null : ncDependencyList.OfType<SiemensGotoIterationDependency>().FirstOrDefault();
        if (depLookup is not null)
        {
            // The label is uppercased so "Loop" and "LOOP" share one counter per file. The count
            // lives in the dependency across pieces. It is incremented before the limit test and
            // even if a later step fails. For example, with a limit of 3, the fourth jump to the
            // same label warns. Without this dependency, no limit applies.
            var key = (filePath: currentFilePath, liberalCompareValue: label.ToUpperInvariant());
            depLookup.CountByLabel.TryGetValue(key, out var bumpedCount);
            bumpedCount++;
            depLookup.CountByLabel[key] = bumpedCount;
            if (bumpedCount > depLookup.MaxIterationsPerLabel)
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(
                    syntaxPiece,
                    LinearizationStatic.UnsupportedCase,
                    $"Siemens GOTO 線性化失敗：operation={operation}, label={label}（檔案 {currentFilePath} 內 label「{label}」被插入次數超過上限 {depLookup.MaxIterationsPerLabel}；可透過 {nameof(SiemensGotoIterationDependency)}.{nameof(SiemensGotoIterationDependency.MaxIterationsPerLabel)} 調整）",
                    null);
                return;
            }
        }

        var segmenter = ncDependencyList is null ? null : ncDependencyList.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter;
        var itemLayers = ncDependencyList is null ? null : ncDependencyList.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;
        var fileIndexCounterDependency = ncDependencyList is null ? null : ncDependencyList.OfType<FileIndexCounterDependency>().FirstOrDefault();
        var projDep = ncDependencyList is null ? null : ncDependencyList.OfType<ProjectFolderDependency>().FirstOrDefault();
        // ProjectFolderDependency is optional; its base directory may be null when passed to path
        // resolution.
        if (segmenter is null || itemLayers is null || itemLayers.Count == 0 || fileIndexCounterDependency is null)
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(
                syntaxPiece,
                LinearizationStatic.ConfigurationError,
                $"Siemens GOTO 線性化失敗（缺少必要 Dependency）：operation={operation}, label={label}；需要 {nameof(SegmenterDependency)}、{nameof(SyntaxPieceLayerDependency)}、{nameof(FileIndexCounterDependency)}",
                null);
            return;
        }

        // Resolves the absolute path to scan from the current file path and the project base
        // directory.
        if (!LabelScanUtil.TryResolveSourcePath(ncDependencyList, currentFilePath, projDep?.BaseDirectory, syntaxPiece, ncDiagnosticProgress, out var inlineSourcePath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(
                syntaxPiece,
                LinearizationStatic.ConfigurationError,
                $"Siemens GOTO 線性化失敗（無法解析 label「{label}」所屬檔案）：operation={operation}, 當前檔={currentFilePath}, 工程目錄={projDep?.BaseDirectory}",
                null);
            return;
        }

        // The start line of the GOTO sentence serves as the scan anchor, or -1 when the position
        // is unknown.
        var projLine = syntaxPiece.Sentence?.CharIndexSegment?.Begin?.LineIndex;
        var gotoLine = projLine ?? -1;

        // A fresh file index is allocated before the scan so spliced sentences are
        // distinguishable. It is consumed even when the label is not found.
        var inlinedFileIndex = fileIndexCounterDependency.Allocate();
        // Sentence numbering continues after the last sentence already in the first layer. The
        // direction value is chosen from isBackward.
        var segmentedSource = LabelScanUtil.SegmentAndSkipUntilLabel(
            segmenter: segmenter,
            ncDependencyList: ncDependencyList,
            absPath: inlineSourcePath,
            labelPath: currentFilePath,
            fileIndex: inlinedFileIndex,
            sentenceIndexBegin: itemLayers[0].Last.Value.SentenceIndex + 1,
            probeSyntaxes: LabelProbeSyntaxes,
            match: jo => MatchesLabel(jo, label),
            anchorLineIndex: gotoLine,
            direction: isBackward ? LabelScanDirection.BackwardToAnchor : LabelScanDirection.ForwardFromAnchor,
            diag: ncDiagnosticProgress);

        if (segmentedSource is null)
        {
            ncDiagnosticProgress?.UnsupportedErrorFmt(
                syntaxPiece,
                LinearizationStatic.UnsupportedCase,
                $"Siemens GOTO 線性化失敗：找不到 label「{label}」（type={operation}, label={label}, 方向={(isBackward ? "向後" : "向前")}, 行={gotoLine + 1}, 檔案={currentFilePath}）",
                null);
            return;
        }

        // Unlike SiemensIfSyntax, the segment is spliced whole, so the matched label line is kept.
        itemLayers[0].ReplaceSource(segmentedSource);
        neucConsumed["Second"] = true;
    }

    /// <summary>
    /// 從 GOTO operation 中萃取目標 label 名稱：Et 為字串時直接使用，
    /// 否則退回讀取已記錄之 label。
    /// </summary>
    private static string? ExtractLabelName(JsonNode? etNode, JsonObject json)
    {
        // A string Et is used directly. Otherwise the label comes from Parsing.Siemens.Et, and if
        // that is absent the result is null, which leads to the empty-label warning.
        if (etNode is JsonValue jv && jv.TryGetValue<string>(out var directString))
            return directString;
        return json["Parsing"]?[nameof(Siemens)]?[DynamicXml.Et]?.GetValue<string>();
    }

    /// <summary>
    /// Example: target "10" matches a probed line whose Neuc.Et equals "10" in any case, or whose
    /// Neuc.LineIndex is 10. The name comparison ignores case, so the argument need not be
    /// uppercased.
    /// </summary>
    private static bool MatchesLabel(JsonObject predecessorJson, string uppercaseName)
    {
        // 情形 1：label 名稱大小寫無關匹配
        if (predecessorJson["Neuc"]?[DynamicXml.Et]?.GetValue<string>()?.Equals(uppercaseName, StringComparison.OrdinalIgnoreCase) == true)
            return true;

        // 情形 2：target 為整數字面值時比對 LineIndex
        var m = LabelNumericRegex.Match(uppercaseName);
        // The regex can accept digit strings too large for int; TryParse fails on those, leaving
        // only the name match.
        if (m.Success
            && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var taregetIndex)
            && predecessorJson["Neuc"]?["LineIndex"]?.GetValue<int>() == taregetIndex)
        {
            return true;
        }

        return false;
    }
}
