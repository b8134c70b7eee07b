/*
 * Evaluates a Fanuc-style goto held in a syntax piece's nested JSON. It reads the serial,
 * destination and optional condition, swaps the goto entry for a result record on the piece's
 * top-level object, and, when the jump is taken, re-segments the same program file from the target
 * label and splices those pieces back into the parsing stream. Dependencies are found by type in
 * the dependency list: an iteration counter caps repeated jumps, and a segmenter, the piece layers
 * and a file-index counter are needed for the re-read. Every refused jump except a false condition
 * reports a diagnostic, and only a completed splice marks the record resolved.
 */
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.Messages.MessageContainers;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    public class FanucGotoSyntax : ISituNcSyntax, IMakeXmlSource
    {
        /// <summary>
        /// Registers under XName in the given or default factory. TryAdd keeps any generator
        /// already registered for that name, and the lambda passes its first, second and fourth
        /// arguments as source element, base directory and progress.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new FanucGotoSyntax(d, e, g));
        }

        public static string XName => IsoNcSyntaxNames.FanucGotoSyntax;

        /// <summary>
        /// Syntaxes handed to LabelScanUtil.SegmentAndSkipUntilLabel to recognise the target label
        /// while the file is re-read.
        /// </summary>
        public List<ISituNcSyntax> LabelProbeSyntaxes { get; set; }

        public FanucGotoSyntax()
        {
            // Default label probes: quoted comments and the head index that marks the jump target
            LabelProbeSyntaxes =
            [
                new QuoteCommentSyntax(),
                new HeadIndexSyntax(IsoNcSyntaxNames.ProgramNumberHeadIndex)
            ];
        }

        /// <summary>
        /// Keeps the default probes when src is null or has no LabelProbeSyntaxes child. When that
        /// child is present, the list loaded from its elements replaces the defaults entirely.
        /// </summary>
        public FanucGotoSyntax(XElement src, string baseDirectory, IProgress<IMessage> progress)
        {
            // Default label probes: quoted comments and the head index that marks the jump target
            LabelProbeSyntaxes =
            [
                new QuoteCommentSyntax(),
                new HeadIndexSyntax(IsoNcSyntaxNames.ProgramNumberHeadIndex)
            ];
            if (src == null)
                return;

            XElement labelProbesX = src.Element(FanucGotoSyntaxNames.LabelProbeSyntaxes);
            if (labelProbesX != null)
                LabelProbeSyntaxes = XFactory.GenListSkippingUnloadable<ISituNcSyntax>(labelProbesX.Elements(), baseDirectory, progress, true, null);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // Only the label probes are serialised. A null list or null entries add null content,
            // which LINQ to XML ignores, so the result is an empty child element.
            return new XElement(XName,
                new XElement(FanucGotoSyntaxNames.LabelProbeSyntaxes, LabelProbeSyntaxes?.Select(e => e?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))));
        }

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            // The goto entry is read from the nested object, but the result record is written onto
            // the top-level object d.
            var d = syntaxPieceNode.Value.JsonObject;
            var e = SoftNcUtil.GetNestedObject(d);
            JsonObject gotoJo = e?[NcSyntaxNames.Goto] as JsonObject;
            if (gotoJo == null)
                return;

            var piece = syntaxPieceNode.Value;

            string serial = gotoJo[NcSyntaxNames.Serial]?.GetValue<string>();

            (string jumpTargetQ, int? targetNumber) = ResolveJumpTarget(gotoJo[NcSyntaxNames.Destination]);

            // Cloned so the condition stays usable independently of the goto object, which is
            // removed below.
            JsonNode conditionNode = gotoJo[NcSyntaxNames.Condition]?.DeepClone();
            (string conditionText, bool? conditionTruthy) = FanucConditionReader.ReadCondition(conditionNode);

            // The goto syntax is replaced by a record of its evaluation, marked unresolved until the jump is taken
            e.Remove(NcSyntaxNames.Goto);
            SoftNcUtil.PruneEmptyEntries(d);
            // ResolutionState starts false and is set true only after the new pieces are spliced
            // in at the end of Build.
            JsonObject resultJo = new JsonObject
            {
                [NcSyntaxNames.Serial] = serial,
                [NcSyntaxNames.Destination] = jumpTargetQ,
                [NcSyntaxNames.ResolutionState] = false
            };
            // Written only when a condition existed. It is null when the condition could not be
            // evaluated, for example a string value or a NaN number.
            if (conditionNode != null)
                resultJo[NcSyntaxNames.ConditionResult] = conditionTruthy;
            d[NcSyntaxNames.Goto] = resultJo;

            // A condition that cannot be evaluated stops the jump; a false condition skips it silently
            if (conditionNode != null)
            {
                // A null truthy value covers string conditions and non-finite numbers. The record
                // keeps ConditionResult null and the jump is not followed.
                if (!conditionTruthy.HasValue)
                {
                    ncDiagnosticProgress?.UnsupportedWarningFmt(piece,
                        DiagnosticIndexes.GotoConditionUnevaluable,
                        $"The condition \"{conditionText ?? conditionNode.ToJsonString()}\" of the goto to {jumpTargetQ} cannot be evaluated; the jump is not followed.",
                        null);
                    return;
                }
                if (conditionTruthy == false)
                    return;
            }

            // The number is null when the destination is missing, is a string that does not parse
            // as an integer, or is a non-finite double.
            if (!targetNumber.HasValue)
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(piece,
                    DiagnosticIndexes.GotoTargetUnresolved,
                    $"The goto target \"{jumpTargetQ}\" is not a sequence number; the jump is not followed.",
                    null);
                return;
            }
            int target = targetNumber.Value;

            // The sentence's file path names the file to re-read and is also half of the iteration
            // key.
            string fromProgram = piece.Sentence?.FilePath;
            if (string.IsNullOrEmpty(fromProgram))
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(piece,
                    DiagnosticIndexes.GotoProgramPathMissing,
                    $"The goto to {target} cannot be followed because the program has no file path.",
                    null);
                return;
            }

            // When a walker is found, it supplies the iteration count and receives the new pieces.
            // Otherwise the dependency's dictionary counts the jumps and layer 0's source is
            // replaced.
            SyntaxPieceWalker walker = SyntaxPieceWalker.FindWalker(piece);

            // Count the jumps to the same target and stop once the iteration cap is reached
            FanucGotoIterationDependency loopDependency = ncDependencyList?
                .OfType<FanucGotoIterationDependency>()
                .FirstOrDefault();
            // Without an iteration dependency, no cap is applied to repeated jumps.
            if (loopDependency != null)
            {
                var jumpKey = (fromProgram, target);
                int count;
                if (walker != null)
                {
                    // The walker keeps its own count per program and target, so the dictionary is
                    // not touched on this path.
                    count = walker.NextIndex(fromProgram, target);
                }
                else
                {
                    // An absent key leaves count at 0, so the first jump stores 1, the second 2,
                    // and so on. Keys pair the path with the target, so equal targets in different
                    // files count separately.
                    loopDependency.CountByTarget.TryGetValue(jumpKey, out count);
                    count++;
                    loopDependency.CountByTarget[jumpKey] = count;
                }
                // StopsJump decides from the key and the new count. The message cites
                // MaxIterationsPerTarget as the limit.
                if (loopDependency.StopsJump(jumpKey, count))
                {
                    ncDiagnosticProgress?.UnsupportedWarningFmt(piece,
                        DiagnosticIndexes.GotoIterationCapExceeded,
                        $"The goto to {target} of program {fromProgram} is not followed because {loopDependency.MaxIterationsPerTarget} iterations of the targeted loop were already expanded - increase \"{FanucEvaluationSettingNames.LabelJumpMaxIterationsPerLabel}\"({IoParametersSettingNames.Planform}) if the loop runs longer.",
                        null);
                    return;
                }
            }

            ISegmenter segmenter = ncDependencyList?
                .OfType<SegmenterDependency>()
                .FirstOrDefault()?.Segmenter;

            List<LazyLinkedList<SyntaxPiece>> layers = ncDependencyList?
                .OfType<SyntaxPieceLayerDependency>()
                .FirstOrDefault()?.Layers;

            FileIndexCounterDependency fileIndexCounterDependency = ncDependencyList?
                .OfType<FileIndexCounterDependency>()
                .FirstOrDefault();

            ProjectFolderDependency folderDependency = ncDependencyList?
                .OfType<ProjectFolderDependency>()
                .FirstOrDefault();

            // The segmenter, at least one layer and the file-index counter are required. The
            // folder dependency is optional, and its base directory may be passed on as null.
            if (segmenter == null || layers == null || layers.Count == 0 || fileIndexCounterDependency == null)
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(piece,
                    DiagnosticIndexes.GotoSegmentationConfigError,
                    $"The goto to {target} cannot be followed because the dependencies required for program resolution are missing ({nameof(SegmenterDependency)}, {nameof(SyntaxPieceLayerDependency)}, {nameof(FileIndexCounterDependency)}).",
                    null);
                return;
            }

            // TryResolveSourcePath receives the progress itself. This error is reported in
            // addition to anything it reports.
            if (!LabelScanUtil.TryResolveSourcePath(ncDependencyList, fromProgram, folderDependency?.BaseDirectory,
                piece, ncDiagnosticProgress, out string absolutePath))
            {
                ncDiagnosticProgress?.ConfigurationErrorFmt(piece,
                    DiagnosticIndexes.GotoSourcePathUnresolved,
                    $"The goto to {target} cannot be followed because the source of program {fromProgram} cannot be resolved under \"{folderDependency?.BaseDirectory}\".",
                    null);
                return;
            }

            // Re-read the program after the current pieces and skip up to the target label
            int fileIndex = fileIndexCounterDependency.Allocate();
            // Each jump gets a freshly allocated file index. Sentence numbering continues after
            // the last piece of layer 0, so if that piece has SentenceIndex 41, the re-read starts
            // at 42.
            List<SyntaxPiece> pieces = LabelScanUtil.SegmentAndSkipUntilLabel(segmenter, ncDependencyList,
                absolutePath, fromProgram, fileIndex, layers[0].Last.Value.SentenceIndex + 1, target,
                LabelProbeSyntaxes, ncDiagnosticProgress);
            // Null means the target label was not found in the re-read file.
            if (pieces == null)
            {
                ncDiagnosticProgress?.UnsupportedErrorFmt(piece,
                    DiagnosticIndexes.GotoSourceMatchFailure,
                    $"The target {target} of the goto to {target} was not found in program {fromProgram}.",
                    null);
                return;
            }

            if (walker != null)
                walker.SetPieces(pieces);
            else
                layers[0].ReplaceSource(pieces);

            // Reached only after the pieces were handed to the walker or to layer 0.
            resultJo[NcSyntaxNames.ResolutionState] = true;
        }

        /// <summary>
        /// Returns the destination as text for messages and as an integer for the label search. A
        /// long is cast to int, and a finite double is truncated toward zero, so 12.7 becomes 12. A
        /// string is parsed with NumberStyles.Integer, so " +15" gives 15 and a non-numeric string
        /// gives a null number.
        /// </summary>
        private static (string text, int? number) ResolveJumpTarget(JsonNode node)
        {
            if (node is not JsonValue v)
                return (null, null);

            if (v.TryGetValue(out int i))
                return (i.ToString(CultureInfo.InvariantCulture), i);

            if (v.TryGetValue(out long l))
                return (l.ToString(CultureInfo.InvariantCulture), (int)l);

            if (v.TryGetValue(out double d))
                return (d.ToString(CultureInfo.InvariantCulture), double.IsFinite(d) ? (int)d : null);

            if (v.TryGetValue(out string s))
            {
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    return (s, n);
                return (s, null);
            }

            return (null, null);
        }
    }
}
