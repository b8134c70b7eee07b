/*
 * Runs Fanuc WHILE...DO loops on syntax pieces whose nested frame carries either the Parsing mode,
 * for the loop head, or the Iterate mode, for the END piece that the forward scan looks for. The
 * head evaluates its condition and records the WHILE line and file in a per-label entry of a
 * WhileFrames object that pieces inherit by deep copy from earlier pieces. A true condition
 * continues into the body; a false or unknown one re-segments the file forward past the matching
 * END. The END re-segments the file from the recorded WHILE line, marks those pieces pending and
 * splices them in through a SyntaxPieceWalker or the first piece layer, subject to an optional
 * iteration limit.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Fanuc;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using static Hi.NcParsers.ParsingSyntaxs.Fanuc.FanucWhileDoParsingSyntax;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc;

public class FanucWhileDoSyntax : ISituNcSyntax
{
    /// <summary>
    /// Keys of the per-piece WhileFrames object, which has one entry per label key, each holding
    /// the WHILE line index and file path that an END jumps back to.
    /// </summary>
    public const string WhileFramesKey = "WhileFrames";
    public const string BeginLineNoKey = "BeginLineNo";
    public const string FilePathKey = "FilePath";
    private const string WhileDoTitle = "WHILE...DO";
    private const string EndTitle = "END";
    private const string WhileDoAlias = "WHILE DO";
    private const string EndAlias = "END";

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, static (X, _, _, _, _) => new FanucWhileDoSyntax());
    }

    public static string XName => Keyword;

    public FanucWhileDoSyntax()
    {
    }

    public FanucWhileDoSyntax(XElement? src)
    {}

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new(XName);
    }

    #region ISituNcSyntax
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<Dependencys.INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;

        // Pieces without a WHILE...DO frame in their nested object are left untouched, and unknown
        // mode values are ignored by the switch below.
        if (SoftNcUtil.GetNestedObject(jsonObject)?[Keyword] is not JsonObject conditionFrame) return;

        switch (conditionFrame[ParsingKey]?.GetValue<string>())
        {
            case Parsing:
                ParsOnly(syntaxPieceNode, conditionFrame, ncDependencyList, ncDiagnosticProgress);
                break;
            case Iterate:
                IterateOnly(syntaxPieceNode, conditionFrame, ncDependencyList, ncDiagnosticProgress);
                break;
            default:
                return;
        }
    }
    #endregion

    #region static Method
    /// <summary>
    /// Handles the loop head: the condition is evaluated, the nested frame is replaced by a
    /// summary, and WhileFrames is updated; true keeps or creates the iteration frame and continues
    /// into the body, while false or unevaluable drops the frame and skips past the matching END.
    /// </summary>
    private static void ParsOnly(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject conditionFrame,
        List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;
        var currentPiece = syntaxPieceNode.Value;
        // The label is expected to have been written by the parsing syntax; GetValue throws if it
        // is absent.
        int labelNo = conditionFrame[WhileLabelKey]!.GetValue<int>();
        // truthy is null when the condition cannot be evaluated; that case is handled like false
        // below but also produces a warning.
        bool? conditionValue = FanucConditionReader.ReadCondition(conditionFrame[ConditionKey]?.DeepClone()).truthy;

        // The nested frame is removed and emptied containers are pruned before a flat summary with
        // mode, label and condition result is written at top level.
        SoftNcUtil.GetNestedObject(jsonObject).Remove(Keyword);
        SoftNcUtil.PruneEmptyEntries(jsonObject);
        jsonObject[Keyword] = new JsonObject
        {
            [ParsingKey] = Parsing,
            [WhileLabelKey] = labelNo,
            [ConditionValueKey] = conditionValue,
        };

        // A piece without its own WhileFrames inherits a deep copy from the nearest earlier piece
        // that has one, so edits here never reach earlier pieces; carried pieces, and pieces with
        // no earlier frames, start empty.
        if (jsonObject[WhileFramesKey] is not JsonObject whileFramesFrame)
        {
            whileFramesFrame = GetWhileFramesFromLastSentence(syntaxPieceNode) ?? [];
            jsonObject[WhileFramesKey] = whileFramesFrame;
        }

        string labelKey = MakeLabelFrameKey(jsonObject, labelNo);

        if (conditionValue == true)
        {
            int beginLineNo = currentPiece.Sentence?.CharIndexSegment?.Begin?.LineIndex ?? -1;
            string? filePath = currentPiece.Sentence?.FilePath;

            // A matching frame on a pending piece means this WHILE was reached again by an END
            // rewind, so the frame and iteration count are kept; any other case is a fresh start
            // that rewrites the frame and resets the count for this file and label.
            if (whileFramesFrame[labelKey] is not JsonObject existingIterationFrame
                || !IsMatchingIterationFrame(existingIterationFrame, filePath, beginLineNo)
                || !currentPiece.GetPending())
            {
                whileFramesFrame[labelKey] = new JsonObject
                {
                    [BeginLineNoKey] = beginLineNo,
                    [FilePathKey] = filePath,
                };

                if (filePath != null)
                {
                    // The counter lives either in the walker or in the iteration dependency's
                    // CountByLoop, the same two places IterateOnly increments.
                    var walker = SyntaxPieceWalker.FindWalker(currentPiece);
                    if (walker != null)
                    {
                        walker.RemoveOtherIndex(filePath, labelNo);
                        return;
                    }
                    else
                    {
                        var dependency = ncDependencyList?.OfType<FanucWhileDoIterationDependency>().FirstOrDefault();
                        if (dependency is null) return;

                        dependency.CountByLoop.Remove((filePath, labelNo));
                    }
                }
            }
            return;
        }

        // Dropping the frame means a later END of this label finds no frame to jump back to.
        whileFramesFrame.Remove(labelKey);

        if (conditionValue == null)
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(currentPiece, ErrorLayer, $"Fanuc While: could not evaluate condition (label=N{labelNo}); branch will not be expanded.");
        }

        SkipToLoopEnd(syntaxPieceNode, labelNo, ncDependencyList, ncDiagnosticProgress);
    }

    /// <summary>
    /// Handles the loop end: checks the recorded frame, counts the iteration against the limit,
    /// then re-segments the source from the WHILE line and splices those pieces in, so execution
    /// returns to the loop head.
    /// </summary>
    private static void IterateOnly(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject conditionFrame,
        List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;
        var currentPiece = syntaxPieceNode.Value;
        int labelNo = conditionFrame[WhileLabelKey]!.GetValue<int>();

        SoftNcUtil.GetNestedObject(jsonObject).Remove(Keyword);
        SoftNcUtil.PruneEmptyEntries(jsonObject);
        jsonObject[Keyword] = new JsonObject
        {
            [ParsingKey] = Iterate,
            [WhileLabelKey] = labelNo,
        };

        if (jsonObject[WhileFramesKey] is not JsonObject whileFramesFrame)
        {
            whileFramesFrame = GetWhileFramesFromLastSentence(syntaxPieceNode) ?? [];
            jsonObject[WhileFramesKey] = whileFramesFrame;
        }

        string labelKey = MakeLabelFrameKey(jsonObject, labelNo);
        string? filePath = currentPiece.Sentence?.FilePath;
        // A missing frame, or one recorded in another file, only produces a warning, and execution
        // continues after the END without looping.
        if (whileFramesFrame[labelKey] is not JsonObject iterationFrame
            || !string.Equals(iterationFrame[FilePathKey]?.GetValue<string>(), filePath, System.StringComparison.Ordinal))
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(currentPiece, ErrorLayer, $"Fanuc While iterate frame is unavailable for N{labelNo} (start at N{labelNo}).");
            return;
        }

        int beginLineNo = iterationFrame[BeginLineNoKey]?.GetValue<int>() ?? -1;
        // -1 marks a WHILE piece whose line index was unknown when the frame was recorded.
        if (beginLineNo < 0)
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(currentPiece, ErrorLayer, $"Fanuc While iterate frame has no begin line for N{labelNo}.");
            return;
        }

        if (string.IsNullOrEmpty(filePath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(currentPiece, ErrorLayer, $"Fanuc While iterate sentence has no file path for N{labelNo}.");
            return;
        }

        var walker = SyntaxPieceWalker.FindWalker(currentPiece);

        // Without an iteration dependency no count is kept and no limit applies. Example without a
        // walker: the first END finds no entry, so count becomes 1 and is stored, and the third
        // END stores 3. StopsLoop is keyed by file and begin line, while the counter is keyed by
        // file and label.
        var maxIterDependency = ncDependencyList?.OfType<FanucWhileDoIterationDependency>().FirstOrDefault();
        if (maxIterDependency is not null)
        {
            var counterKey = (filePath, labelNo);
            int count;
            if (walker is not null)
            {
                count = walker.NextOtherIndex(filePath, labelNo);
            }
            else
            {
                maxIterDependency.CountByLoop.TryGetValue(counterKey, out count);
                ++count;
                maxIterDependency.CountByLoop[counterKey] = count;
            }

            if (maxIterDependency.StopsLoop((filePath, beginLineNo), count))
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(currentPiece, ErrorLayer, $"Fanuc While loop iteration limit reached at N{labelNo} in '{filePath}'. {maxIterDependency.MaxIterationsPerLoopId} iterations are expanded and the while loop is exited (EXE-6015).");
                // Returning without a rewind lets execution continue after the END, which ends the
                // loop.
                return;
            }
        }

        // Required error: segmenter, configuration, or runtime segmentation context is missing.
        var segmenter = (ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault())?.Segmenter;
        // Layers[0] is both the source that gets replaced and the sequence whose last
        // SentenceIndex plus one numbers the new pieces, so it must be non-empty.
        var singleFrameSystemVariables = (ncDependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault())?.Layers;
        var fileIndexCounter = ncDependencyList?.OfType<FileIndexCounterDependency>().FirstOrDefault();
        var projectFolder = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault();

        if (segmenter is null || singleFrameSystemVariables is null || singleFrameSystemVariables.Count == 0 || fileIndexCounter is null)
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(currentPiece, ErrorLayer, $"Fanuc While {Iterate} mode for N{labelNo} requires segmenter, single-frame variables, and file index depend on Evaluation layer.");
            return;
        }

        // Required error: while-label files must be resolvable within the configured macro boundary.
        if (!LabelScanUtil.TryResolveSourcePath(
            ncDependencyList,
            filePath,
            projectFolder?.BaseDirectory,
            currentPiece,
            ncDiagnosticProgress,
            out var resolvedFilePath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(currentPiece, ErrorLayer,
                $"Fanuc While {Iterate} mode for N{labelNo} could not resolve '{filePath}' under '{projectFolder?.BaseDirectory}'.");
            return;
        }

        // Each rewind allocates a new file index, so every re-segmentation gets its own index.
        int fileIndex = fileIndexCounter.Allocate();
        var resultSyntaxPieceList = SegmentFromBeginLine(
            segmenter,
            ncDependencyList,
            resolvedFilePath,
            filePath,
            fileIndex,
            singleFrameSystemVariables[0].Last!.Value.SentenceIndex + 1,
            beginLineNo,
            ncDiagnosticProgress);

        if (resultSyntaxPieceList == null)
        {
            ncDiagnosticProgress?.UnsupportedErrorFmt(currentPiece, ErrorLayer, $"Fanuc While iterate target was not found for N{labelNo}; loop will stop (line {beginLineNo} in '{filePath}').");
            return;
        }

        // Only the leading pieces on the WHILE line are marked pending, and the scan stops at the
        // first piece on another line; that pending flag is how ParsOnly recognises the re-entry
        // and keeps the iteration count.
        foreach (var piece in resultSyntaxPieceList)
        {
            if (piece.Sentence?.CharIndexSegment?.Begin?.LineIndex != beginLineNo)
                break;
            piece.SetPending(true);
        }

        // A walker takes the new pieces directly; otherwise they replace the first layer's source.
        if (walker is not null)
        {
            walker.SetPieces(resultSyntaxPieceList);
            return;
        }
        singleFrameSystemVariables[0].ReplaceSource(resultSyntaxPieceList);
    }

    /// <summary>
    /// Used when the WHILE condition is false or unknown: re-segments the file forward from the
    /// WHILE line until the first piece whose Iterate frame has this label.
    /// </summary>
    private static void SkipToLoopEnd(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, int labelNo,
        List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var currentPiece = syntaxPieceNode.Value;
        string? filePath = currentPiece.Sentence?.FilePath;
        if (string.IsNullOrEmpty(filePath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(currentPiece, ErrorLayer, $"Fanuc While skip sentence has no file path for N{labelNo}.");
            return;
        }

        var segmenter = (ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault())?.Segmenter;
        var singleFrameSystemVariables = (ncDependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault())?.Layers;
        var fileIndexCounter = ncDependencyList?.OfType<FileIndexCounterDependency>().FirstOrDefault();
        var projectFolder = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault();

        if (segmenter is null || singleFrameSystemVariables is null || singleFrameSystemVariables.Count == 0 || fileIndexCounter is null)
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(currentPiece, ErrorLayer, $"Fanuc While skip mode for N{labelNo} requires segmenter, single-frame variables, and file index depend on Evaluation layer.");
            return;
        }

        if (!LabelScanUtil.TryResolveSourcePath(
            ncDependencyList,
            filePath,
            projectFolder?.BaseDirectory,
            currentPiece,
            ncDiagnosticProgress,
            out var resolvedFilePath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(currentPiece, ErrorLayer,
                $"Fanuc While skip mode for N{labelNo} could not resolve '{filePath}' under '{projectFolder?.BaseDirectory}'.");
            return;
        }

        int fileIndex = fileIndexCounter.Allocate();
        // A minimal syntax set, covering quote comments, the head index and WHILE...DO parsing, so
        // that IsIterateOfLabel can recognise the END piece during the scan.
        var syntaxs = new List<ISituNcSyntax>
            {
                new QuoteCommentSyntax(),
                new HeadIndexSyntax(MacroSystemOptionCode),
                new FanucWhileDoParsingSyntax(),
            };

        int beginLineNoForScan = currentPiece.Sentence?.CharIndexSegment?.Begin?.LineIndex ?? -1;
        var resultSyntaxPieceList = LabelScanUtil.SegmentAndSkipUntilLabel(
            segmenter,
            ncDependencyList,
            resolvedFilePath,
            filePath,
            fileIndex,
            singleFrameSystemVariables[0].Last!.Value.SentenceIndex + 1,
            syntaxs,
            json => IsIterateOfLabel(json, labelNo),
            beginLineNoForScan,
            LabelScanDirection.ForwardFromAnchor,
            ncDiagnosticProgress);

        if (resultSyntaxPieceList == null || resultSyntaxPieceList.Count == 0)
        {
            ncDiagnosticProgress?.UnsupportedErrorFmt(currentPiece, ErrorLayer, $"Fanuc While end target was not found for N{labelNo}; loop will stop (line {labelNo}) in '{filePath}'.");
            return;
        }

        // Skip(1) drops the first returned piece before splicing; if only one piece came back, an
        // empty list is spliced in.
        var segmented = resultSyntaxPieceList.Skip(1).ToList();
        var walker = SyntaxPieceWalker.FindWalker(currentPiece);
        if (walker is not null)
        {
            walker.SetPieces(segmented);
            return;
        }
        singleFrameSystemVariables[0].ReplaceSource(segmented);
    }

    /// <summary>
    /// Label keys carry the call depth so that equal labels in nested macro calls do not collide;
    /// for example, label 1 at depth 0 gives '1', and at depth 2 it gives '2:1'.
    /// </summary>
    private static string MakeLabelFrameKey(JsonObject jsonObject, int labelNo)
    {
        int depth = (jsonObject[MetaFrameKey]?[CallStackKey] as JsonArray)?.Count ?? 0;
        string label = labelNo.ToString(CultureInfo.InvariantCulture);
        return depth == 0 ? label : $"{depth}:{label}";
    }

    /// <summary>
    /// Both begin line and file path must match, and a missing line reads as -1, so a frame with no
    /// recorded line matches only a WHILE whose line is also unknown.
    /// </summary>
    private static bool IsMatchingIterationFrame(JsonObject iterationFrame, string? filePath, int beginLineNo)
    {
        return (iterationFrame[BeginLineNoKey]?.GetValue<int>() ?? -1) == beginLineNo
            && string.Equals(iterationFrame[FilePathKey]?.GetValue<string>(), filePath, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Predicate for the forward scan: true only for a piece whose nested frame is in Iterate mode
    /// with the given label.
    /// </summary>
    private static bool IsIterateOfLabel(JsonObject jsonObject, int labelNo)
    {
        if (SoftNcUtil.GetNestedObject(jsonObject)?[Keyword] is not JsonObject frame) return false;
        if (frame[ParsingKey]?.GetValue<string>() != Iterate) return false;
        return frame[WhileLabelKey]?.GetValue<int>() == labelNo;
    }

    /// <summary>
    /// The backward walk passes over pieces without WhileFrames, so the nearest recorded state is
    /// found however far back it is; a null result becomes an empty object in the callers.
    /// </summary>
    private static JsonObject? GetWhileFramesFromLastSentence(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        if (syntaxPieceNode.Value.GetCarried()) return null;
        for (var node = syntaxPieceNode.Previous; node != null; node = node.Previous)
            if (node.Value.JsonObject[WhileFramesKey] is JsonObject previousFrames) return (JsonObject)previousFrames.DeepClone();
        return null;
    }

    /// <summary>
    /// Thin wrapper; the rewind to beginLineNo is done by LabelScanUtil.
    /// </summary>
    private static List<SyntaxPiece>? SegmentFromBeginLine(ISegmenter segmenter, List<INcDependency>? ncDependencyList,
        string resolvedFilePath, string filePath, int fileIndex, int sentenceIndex, int beginLineNo,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        return LabelScanUtil.SegmentAndRewindToLine(segmenter, ncDependencyList, resolvedFilePath, filePath, fileIndex, sentenceIndex, beginLineNo, ncDiagnosticProgress);
    }

    #endregion
}
