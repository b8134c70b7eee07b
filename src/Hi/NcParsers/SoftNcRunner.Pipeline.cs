/*
 * Together these methods form a lazy pipeline that turns NC file lines into sourced acts. Lines
 * are numbered, then segmented into sentences that become syntax pieces holding the block text in
 * JSON and a sentence index. A syntax then builds pieces in place, expands them, or both, and
 * semantics resolve each piece into act entries wrapped in line begin and end markers. Every stage
 * is an iterator, so work runs only as the consumer pulls. The stages check the cancellation token
 * between items. The carried flag set by EnumeratePieces marks where a batch starts, and
 * BuildSourcedEntries uses it to stop at the next batch when given a tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using DrameLio.Acts;

namespace Hi.NcParsers
{
    public partial class SoftNcRunner : INcRunner, IMakeXmlSource
    {
        /// <summary>
        /// 逐行读入内容，生成带文件序号与行号的<see cref="IndexedFileLine"/>，结束时报告读取的行数。
        /// </summary>
        private static IEnumerable<IndexedFileLine> IndexFileLines(
            string fileName,
            IEnumerable<string> lines,
            int fileIndex,
            NcDiagnosticProgress diagnosticProgress)
        {
            // The counter serves as the zero-based line number and then as the total, so three
            // lines get numbers 0, 1 and 2 and report 3. The report is sent only if the caller
            // enumerates to the end.
            int lineCounter = 0;
            foreach (string line in lines)
            {
                yield return new IndexedFileLine(fileIndex, fileName, lineCounter++, line);
            }
            diagnosticProgress.SystemMessageFmt(StringTable.acl(),
                FormattableStringFactory.Create(StringTable.acM(), fileName, lineCounter));
        }

        /// <summary>
        /// 从给定节点开始，对每个<see cref="SyntaxPiece"/>运行所有<see cref="INcSemantic"/>，生成带来源的Act；
        /// 有效的行会以<see cref="ActLineBegin"/>和<see cref="ActLineEnd"/>包围。
        /// </summary>
        private static IEnumerable<SourcedActEntry> BuildSourcedEntries(
            List<INcSemantic> semantics,
            LazyLinkedListNode<SyntaxPiece> syntaxNodes,
            NcDiagnosticProgress diagnostics,
            List<INcDependency> dependencies,
            CancellationToken cancellation,
            ActLineTracker tracker)
        {
            LazyLinkedListNode<SyntaxPiece>? currentNode = syntaxNodes;
            // The flag is seeded from the start node, so a run that starts on a carried piece
            // stops at the very next carried piece.
            bool lineBeginSeen = currentNode?.Value?.GetCarried() ?? false;

            while (currentNode is not null)
            {
                if (tracker != null)
                {
                    // The tracker is updated before any entry is yielded, so a consumer can see
                    // which node produced the entries it is reading.
                    tracker.CurrentNode = currentNode;
                }
                SyntaxPiece currentPiece = currentNode.Value;

                // Pieces matching IsJsonTaggedPiece produce no entries at all, not even markers.
                if (IsJsonTaggedPiece(currentPiece))
                {
                    currentNode = currentNode.Next;
                    continue;
                }

                // Only pieces with a valid source index get a begin and end pair. Other pieces
                // still emit their act entries, but without markers.
                ActLineBegin? lineBegin = HasValidSourceIndex(currentPiece) ? new ActLineBegin(currentPiece) : null;

                if (lineBegin is not null)
                {
                    yield return new SourcedActEntry(currentPiece, lineBegin);
                }

                foreach (INcSemantic semantic in semantics)
                {
                    IAct[] pendingActs;
                    try
                    {
                        // ToArray forces the semantic's lazy sequence inside the try, so errors
                        // raised while it is enumerated are caught here. A failing semantic is
                        // reported and skipped, and the remaining semantics still run.
                        pendingActs = semantic.Resolve(currentNode, dependencies, diagnostics).ToArray();
                    }
                    catch (Exception ex)
                    {
                        diagnostics.SystemErrorFmt(currentPiece, StringTable.acm(),
                            FormattableStringFactory.Create(StringTable.acN(), semantic.DisplayName, currentPiece), ex);
                        continue;
                    }

                    // A semantic that yields no acts still produces one entry with a null act.
                    // Each semantic that does not throw therefore leaves at least one entry per
                    // piece.
                    if (pendingActs.Length == 0)
                    {
                        yield return new SourcedActEntry(currentPiece, null);
                        continue;
                    }

                    foreach (IAct act in pendingActs)
                    {
                        yield return new SourcedActEntry(currentPiece, act);
                    }
                }

                if (lineBegin is not null)
                {
                    // The end marker is built from the same begin instance, which pairs the two
                    // markers.
                    yield return new SourcedActEntry(currentPiece, new ActLineEnd(lineBegin));
                }

                // Cancellation is checked only after the end marker has been yielded, so a begin
                // marker is never left without its end.
                if (cancellation.IsCancellationRequested)
                {
                    yield break;
                }

                LazyLinkedListNode<SyntaxPiece>? next = currentNode.Next;
                // Batch stopping applies only when a tracker is given. If the run starts on a
                // non-carried piece, the first carried piece is processed and the second one stops
                // the run before it is handled.
                if (tracker != null && next is not null && next.Value.GetCarried())
                {
                    if (lineBeginSeen)
                    {
                        break;
                    }
                    lineBeginSeen = true;
                }
                currentNode = next;
            }

            if (tracker != null)
            {
                // This runs after the list ends or after a batch break. It is skipped on
                // cancellation or when the consumer stops early.
                tracker.IsComplete = true;
            }
        }

        /// <summary>
        /// 使用<see cref="ISegmenter"/>对文件行进行分段，为每个Sentence生成<see cref="SyntaxPiece"/>并分配序号。
        /// </summary>
        internal static IEnumerable<SyntaxPiece> SegmentSyntaxPieces(
            ISegmenter segmenter,
            List<INcDependency> dependencies,
            IEnumerable<IndexedFileLine> fileLines,
            int sentenceIndex,
            NcDiagnosticProgress diagnostics,
            CancellationToken cancellation)
        {
            // A shared counter dependency, when present, hands out indices across calls. Without
            // one, numbering counts up locally from sentenceIndex, so a start of 10 gives 10, 11,
            // 12.
            SentenceIndexCounterDependency? indexCounter
                = dependencies?.OfType<SentenceIndexCounterDependency>().FirstOrDefault();

            LazyLinkedList<IndexedFileLine> lineList;
            bool ownsLineList;
            // A list passed in by the caller is reused and left open. Only a list created here is
            // disposed, in the finally block, which also runs when the consumer disposes the
            // iterator early.
            if (fileLines is LazyLinkedList<IndexedFileLine> existingList)
            {
                lineList = existingList;
                ownsLineList = false;
            }
            else
            {
                lineList = new LazyLinkedList<IndexedFileLine>(fileLines);
                ownsLineList = true;
            }

            try
            {
                int nextIndex = sentenceIndex;
                using IEnumerator<Sentence> sentenceEnumerator
                    = segmenter.GetSentences(lineList, dependencies, diagnostics).GetEnumerator();
                // Cancellation is tested before each MoveNext, so no further sentence is read once
                // it is requested.
                while (!cancellation.IsCancellationRequested && sentenceEnumerator.MoveNext())
                {
                    Sentence sentence = sentenceEnumerator.Current;
                    JsonObject json = new JsonObject();
                    json[StringTable.CachedText307()] = sentence.BlockText;
                    int index = indexCounter?.Allocate() ?? nextIndex++;
                    yield return new SyntaxPiece(sentence, json, index);
                }
            }
            finally
            {
                if (ownsLineList)
                {
                    lineList.Dispose();
                }
            }
        }

        /// <summary>
        /// 从给定节点开始，对每个节点运行语法的Build；可展开的语法返回展开后的片段，否则返回原片段。
        /// </summary>
        private static IEnumerable<SyntaxPiece> ApplySyntaxPieces(
            INcSyntax syntax,
            LazyLinkedListNode<SyntaxPiece> startNode,
            NcDiagnosticProgress diagnostics,
            List<INcDependency> dependencies,
            CancellationToken cancellation)
        {
            for (LazyLinkedListNode<SyntaxPiece>? node = startNode; node is not null; node = node.Next)
            {
                // An in-place build changes the node's piece directly. Its errors are reported,
                // and the piece is still yielded.
                if (syntax is ISituNcSyntax situSyntax)
                {
                    try
                    {
                        situSyntax.Build(node, dependencies, diagnostics);
                    }
                    catch (Exception ex)
                    {
                        diagnostics.SystemErrorFmt(node.Value, StringTable.acn(),
                            FormattableStringFactory.Create(StringTable.acO(), syntax.Name, node.Value), ex);
                    }

                    // A syntax that also expands yields only its expansion in place of the
                    // original piece. A syntax that neither builds in place nor expands yields
                    // nothing for the node.
                    if (syntax is not IExpandingNcSyntax)
                    {
                        yield return node.Value;
                    }
                }

                if (syntax is IExpandingNcSyntax expandingSyntax)
                {
                    foreach (SyntaxPiece expanded in expandingSyntax.Expand(node, dependencies, diagnostics))
                    {
                        yield return expanded;
                    }
                }

                // Cancellation is checked after all output for a node has been yielded.
                if (cancellation.IsCancellationRequested)
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// 依次返回片段，并把第一个片段标记为承接。
        /// </summary>
        private static IEnumerable<SyntaxPiece> EnumeratePieces(IEnumerable<SyntaxPiece> pieces)
        {
            // The flag is set on the first piece object as it is pulled, not on later pieces.
            bool isFirst = true;
            foreach (SyntaxPiece piece in pieces)
            {
                if (isFirst)
                {
                    piece.SetCarried(true);
                    isFirst = false;
                }
                yield return piece;
            }
        }
    }
}
