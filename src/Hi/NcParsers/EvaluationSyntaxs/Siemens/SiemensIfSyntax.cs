/*
 * Evaluates Siemens IF, ELSE and ENDIF blocks within one file by splicing. Build moves the host
 * object into a root consumed record, then acts by operation. ENDIF needs no jump. ELSE skips to
 * its matching ENDIF. IF continues into its body when true, warns when undecidable, and skips to
 * the matching ELSE or ENDIF when false. InlineIfBlock scans forward from the anchor line with a
 * depth-counting predicate and replaces the first layer's source with the pieces after the matched
 * line.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// IF 同一檔內之區塊線性化。
///
/// IF 條件判定為 false 時，跳至配對之 ELSE 或 ENDIF 之後繼續；
/// 執行至 ELSE 時（IF 分支已走完），跳過至配對之 ENDIF 之後。
/// 條件無法於建置時判定時發出 Unsupported 警告。
/// </summary>
public class SiemensIfSyntax : ISituNcSyntax
{
    /// <summary>
    /// The generator ignores src because the syntax has no configuration.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensIfSyntax());
    }
    public static string XName { get => "Siemens.IfSyntax"; }

    public SiemensIfSyntax()
    {
    }

    /// <summary>
    /// src is ignored; the XML form is only the element name.
    /// </summary>
    public SiemensIfSyntax(XElement? src)
    {
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }
    public string Name { get => XName; }

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var neucJson = SoftNcUtil.GetNestedObject(json);
        var hostJson = neucJson?[nameof(Siemens)] as JsonObject;
        if (hostJson is null)
            return;

        var syntaxPiece = syntaxPieceNode.Value;
        var operation = hostJson[DynamicXml.Operation]?.GetValue<string>();
        if (operation != NcOperations.SiemensIf && operation != NcOperations.SiemensElse && operation != NcOperations.SiemensIfEnd)
            return; // a conditional GOTO shares the section; SiemensGotoSyntax takes it

        // Peel the condition fragment first; the consumed state is stored
        // in a separate object together with the operation.
        var conditionRaw = hostJson[DynamicXml.Condition]?.DeepClone();
        var (conditionText, conditionOutcome) = FanucConditionReader.ReadCondition(conditionRaw);
        neucJson!.Remove(nameof(Siemens));
        SoftNcUtil.PruneEmptyEntries(json);

        var neucConsumed = new JsonObject
        {
            [DynamicXml.Operation] = operation,
        };
        // Condition is recorded only when a condition fragment existed.
        if (conditionRaw is not null) neucConsumed["Condition"] = conditionOutcome;
        json[nameof(Siemens)] = neucConsumed;

        // Reaching ENDIF means the block already ran, so consuming it is enough.
        if (operation == NcOperations.SiemensIfEnd)
            return;

        // stopAtElse is false here, so the scan matches only ENDIF at depth zero and passes over
        // any ELSE.
        if (operation == NcOperations.SiemensElse)
        {
            // 執行至 ELSE 表示 IF 分支已走完：跳過至配對之 ENDIF。
            InlineIfBlock(syntaxPieceNode, false, ncDependencyList, ncDiagnosticProgress, NcOperations.SiemensElse);
            return;
        }

        if (operation != NcOperations.SiemensIf)
            return;

        // A true condition falls into the IF body with no splice.
        if (conditionOutcome is true)
            return;

        if (conditionOutcome is null)
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(
                syntaxPiece,
                LinearizationStatic.UnsupportedCase,
                $"Siemens IF 線性化失敗（條件無法於建置時判定）：condition={conditionText}",
                null);
            return;
        }

        // A false condition passes stopAtElse true so the ELSE branch, if any, is entered. The
        // description appears only in diagnostics.
        InlineIfBlock(syntaxPieceNode, true, ncDependencyList, ncDiagnosticProgress, "IF " + conditionText);
    }

    /// <summary>
    /// 以錨點為起點，於來源檔中向前找到配對之 ENDIF（<paramref name="stopAtElse"/> 時亦接受 ELSE），
    /// 並以其後之內容取代第一層。
    /// </summary>
    static void InlineIfBlock(LazyLinkedListNode<SyntaxPiece> anchorNode, bool stopAtElse, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress, string description)
    {
        var syntaxPiece = anchorNode.Value;
        // Pieces that are already spliced content do not start another skip.
        if (SiemensInlineContextUtil.IsInlinedContext(syntaxPiece.JsonObject))
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(
                syntaxPiece,
                LinearizationStatic.UnsupportedCase,
                $"Siemens IF/ELSE 線性化略過（句柄已屬於 GOTO/IF 插入內容）：{description}",
                null);
            return;
        }

        var sourcePath = syntaxPiece.Sentence?.FilePath;
        if (string.IsNullOrEmpty(sourcePath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(
                syntaxPiece,
                LinearizationStatic.ConfigurationError,
                $"Siemens IF/ELSE 線性化失敗（句柄未掛載檔案路徑）：{description}",
                null);
            return;
        }

        var segmenter = ncDependencyList is null ? null : ncDependencyList.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter;
        var itemLayers = ncDependencyList is null ? null : ncDependencyList.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;
        var fileIndexCounterDependency = ncDependencyList is null ? null : ncDependencyList.OfType<FileIndexCounterDependency>().FirstOrDefault();
        var projDep = ncDependencyList is null ? null : ncDependencyList.OfType<ProjectFolderDependency>().FirstOrDefault();
        if (segmenter is null || itemLayers is null || itemLayers.Count == 0 || fileIndexCounterDependency is null)
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(
                syntaxPiece,
                LinearizationStatic.ConfigurationError,
                $"Siemens IF/ELSE 線性化失敗（缺少必要 Dependency）：{description}；需要 {nameof(SegmenterDependency)}、{nameof(SyntaxPieceLayerDependency)}、{nameof(FileIndexCounterDependency)}",
                null);
            return;
        }

        // The resolved absolute path is what gets scanned, while sourcePath is passed as the label
        // path.
        if (!LabelScanUtil.TryResolveSourcePath(ncDependencyList, sourcePath, projDep?.BaseDirectory, syntaxPiece, ncDiagnosticProgress, out var currentFilePath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(
                syntaxPiece,
                LinearizationStatic.ConfigurationError,
                $"Siemens IF/ELSE 線性化失敗（重建待掃描路徑）：{description}, 初始={sourcePath}, base={projDep?.BaseDirectory}",
                null);
            return;
        }

        var lineIndex = syntaxPiece.Sentence?.CharIndexSegment?.Begin?.LineIndex ?? -1;
        // A fresh file index is allocated before the scan, even if no match is found.
        var inlinedFileIndex = fileIndexCounterDependency.Allocate();

        // 巢狀 IF 深度：遇 IF 加一、遇 ENDIF 減一；深度為零之 ENDIF（或 ELSE）即為配對。
        var nestingDepth = 0;
        // nestingDepth is captured by the lambda and persists across its calls, so each
        // InlineIfBlock call gets its own counter.
        var segmentedSource = LabelScanUtil.SegmentAndSkipUntilLabel(
            segmenter: segmenter,
            ncDependencyList: ncDependencyList,
            absPath: currentFilePath,
            labelPath: sourcePath,
            fileIndex: inlinedFileIndex,
            sentenceIndexBegin: itemLayers[0].Last.Value.SentenceIndex + 1,
            probeSyntaxes: BuildProbeSyntaxes(),
            match: jo =>
            {
                // Lines without a Siemens host object never match and leave the depth unchanged.
                if (SoftNcUtil.GetNestedObject(jo)?[nameof(Siemens)] is not JsonObject probeHost)
                    return false;
                var probeOperation = probeHost[DynamicXml.Operation]?.GetValue<string>();
                // Trace from an outer IF with stopAtElse true over "IF b / ENDIF / ELSE / ENDIF":
                // IF b raises the depth to 1, the first ENDIF lowers it to 0 without matching, and
                // the ELSE at depth 0 matches.
                if (probeOperation == NcOperations.SiemensIf)
                {
                    nestingDepth++;
                    return false;
                }
                if (probeOperation == NcOperations.SiemensIfEnd)
                {
                    if (nestingDepth == 0)
                        return true;
                    nestingDepth--;
                    return false;
                }
                // An ELSE inside a nested IF (depth above 0) is passed over.
                return probeOperation == NcOperations.SiemensElse && stopAtElse && nestingDepth == 0;
            },
            anchorLineIndex: lineIndex,
            direction: LabelScanDirection.ForwardFromAnchor,
            diag: ncDiagnosticProgress);

        // An empty segment is treated like a missing match, since there would be no line to skip.
        if (segmentedSource is null || segmentedSource.Count == 0)
        {
            ncDiagnosticProgress?.UnsupportedErrorFmt(
                syntaxPiece,
                LinearizationStatic.UnsupportedCase,
                $"Siemens IF/ELSE 線性化失敗：找不到配對之 {(stopAtElse ? "ELSE/ENDIF" : NcOperations.SiemensIfEnd)}（{description}, 行={lineIndex + 1}, 檔案={sourcePath}）",
                null);
            return;
        }

        // Skip(1) drops the matched ELSE or ENDIF piece so execution resumes after it.
        itemLayers[0].ReplaceSource(segmentedSource.Skip(1).ToList());
    }

    /// <summary>
    /// A new list is built per call. The GOTO and IF parsing syntaxes are included so probed lines
    /// carry the Siemens operation that the predicate reads.
    /// </summary>
    static List<ISituNcSyntax> BuildProbeSyntaxes()
    {
        return
        [
            new TailCommentSyntax(StringTable.CachedText277()),
            new HeadIndexSyntax(StringTable.CachedText341()),
            new SiemensLabelSyntax(),
            new SiemensGotoParsingSyntax(),
            new SiemensIfParsingSyntax(),
        ];
    }
}
