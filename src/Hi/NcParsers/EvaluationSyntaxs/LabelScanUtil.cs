/*
 * Finds a target piece in an NC source and returns that piece with every piece after it. Lines
 * come from the first NcLineSourceDependency in the dependency list when it has text for the path;
 * otherwise MacroFileResolver.ReadLines reads them from a file. SoftNcRunner.SegmentSyntaxPieces
 * then cuts the lines into pieces. Before a piece is tested against the match, every probe syntax
 * is built on it inside a fresh one-node list, so the match sees what the probes wrote. Scans can
 * target a label value, a predicate, a predicate bounded by an anchor line, or an exact begin
 * line.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.PathUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>
    /// 標籤掃描工具：讀取來源行並切分為區段，逐段以探針語法建立脈絡，再找出符合條件的區段。
    /// <para>來源行優先取自相依清單中的行來源（<see cref="NcLineSourceDependency"/>），
    /// 否則經 <see cref="MacroFileResolver.ReadLines"/> 讀取檔案。</para>
    /// </summary>
    public static class LabelScanUtil
    {
        /// <summary>
        /// 判定來源能否讀入：相依清單中的行來源涵蓋 <paramref name="labelPath"/>，
        /// 或 <paramref name="absPath"/> 可解析且解析後的檔案存在。
        /// </summary>
        public static bool CanReadSource(List<INcDependency>? ncDependencyList, string labelPath, string? absPath) =>
            IsLineSourceDependencyAble(ncDependencyList, labelPath) ||
            (absPath != null && PathPolicy.Current.TryResolve(null, absPath, PathAccess.Read, out var resolvedPath, out _) && File.Exists(resolvedPath));

        /// <summary>相依清單中的第一個行來源是否涵蓋 <paramref name="labelPath"/>。</summary>
        private static bool IsLineSourceDependencyAble(List<INcDependency>? ncDependencyList, string? labelPath) =>
            ncDependencyList?.OfType<NcLineSourceDependency>().FirstOrDefault()?.Contains(labelPath) ?? false;

        /// <summary>
        /// 判定來源是否可讀：行來源涵蓋 <paramref name="labelPath"/> 時直接成立；
        /// 否則需可解析為存在的檔案，並於 <paramref name="resolvedAbsPath"/> 回報解析後的絕對 path。
        /// </summary>
        internal static bool TryResolveSourcePath(List<INcDependency>? ncDependencyList, string? labelPath, string? absPath, ISentenceCarrier locusBasis, NcDiagnosticProgress? diag, out string? resolvedAbsPath)
        {
            // Cleared first so every false return leaves the out value null. A true return from
            // the line-source check also leaves it null, so a success does not always come with a
            // file path.
            resolvedAbsPath = null;
            if (IsLineSourceDependencyAble(ncDependencyList, labelPath)) return true; // 行來源已涵蓋
            // The line-source test above gets the path as it stands, so an empty path can still
            // pass there; only the file route rejects it.
            if (string.IsNullOrEmpty(labelPath)) return false;
            // 相對的 labelPath 缺少 absPath 作為基準時視為不可讀。
            if (!Path.IsPathRooted(labelPath) && string.IsNullOrEmpty(absPath)) return false;
            // Resolution refusals go to diag as a message sink tied to locusBasis. A path that
            // resolves but does not exist on disk fails without a message.
            if (!PathPolicy.Current.TryResolve(absPath, labelPath, PathAccess.Read, diag?.AsMessageSink(locusBasis), out var resolvedPath) || !File.Exists(resolvedPath)) return false;
            resolvedAbsPath = resolvedPath;
            return true;
        }

        /// <summary>
        /// 取得來源行：行來源可提供 <paramref name="labelPath"/> 的文字時由其逐行輸出，
        /// 否則經 <see cref="MacroFileResolver.ReadLines"/> 讀檔。
        /// </summary>
        private static IEnumerable<IndexedFileLine> ReadLinesForSource(List<INcDependency>? ncDependencyList, int fileIndex, string? absPath, string labelPath)
        {
            // Only the first line source in the list is consulted. Later ones are ignored, even if
            // they could supply the path.
            var lineSource = ncDependencyList?.OfType<NcLineSourceDependency>().FirstOrDefault();
            if (lineSource != null && lineSource.TryGetLines(labelPath, out var lines))
                return EnumerateLines(fileIndex, labelPath, lines);
            // The file route is also taken when a line source exists but has no lines for
            // labelPath.
            return MacroFileResolver.ReadLines(fileIndex, absPath, labelPath);
        }

        /// <summary>
        /// Line indexes start at 0, the same as in ReadLines, so begin-line and anchor comparisons
        /// mean the same thing for both sources.
        /// </summary>
        private static IEnumerable<IndexedFileLine> EnumerateLines(int fileIndex, string labelPath, string[] lines)
        {
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
                yield return new IndexedFileLine(fileIndex, labelPath, lineIndex, lines[lineIndex]);
        }

        /// <summary>
        /// 切分來源並逐段以探針建立脈絡，回傳自標籤值等於 <paramref name="targetN"/> 的區段起的其餘區段；
        /// 找不到時回傳 null。
        /// </summary>
        public static List<SyntaxPiece>? SegmentAndSkipUntilLabel(ISegmenter segmenter, List<INcDependency>? ncDependencyList, string? absPath, string labelPath, int fileIndex, int sentenceIndexBegin, int targetN, List<ISituNcSyntax>? probeSyntaxes, NcDiagnosticProgress? diag)
        {
            // The match reads an int nested under two StringTable keys of the piece's JsonObject.
            // A missing key gives null, which never equals targetN, so pieces without that value
            // are passed over.
            return SegmentAndSkipUntilLabel(segmenter, ncDependencyList, absPath, labelPath, fileIndex, sentenceIndexBegin, probeSyntaxes,
                match: jo => jo[StringTable.WS()]?[StringTable.Ws()]?.GetValue<int>() == targetN, diag);
        }

        /// <summary>
        /// <see cref="SegmentAndSkipUntilLabel(ISegmenter, List{INcDependency}?, string?, string, int, int, int, List{ISituNcSyntax}?, NcDiagnosticProgress?)"/>
        /// 的一般化版本 — 比對條件以 <paramref name="match"/> 呈現；回傳自第一個命中區段起的其餘區段，找不到時回傳 null。</summary>
        public static List<SyntaxPiece>? SegmentAndSkipUntilLabel(ISegmenter segmenter, List<INcDependency>? ncDependencyList, string? absPath, string labelPath, int fileIndex, int sentenceIndexBegin, List<ISituNcSyntax>? probeSyntaxes, System.Func<JsonObject, bool> match, NcDiagnosticProgress? diag)
        {
            // ToList runs the lazy read and the segmentation once, so GetRange can return a tail
            // by index.
            var pieces = SoftNcRunner.SegmentSyntaxPieces(segmenter, ncDependencyList, ReadLinesForSource(ncDependencyList, fileIndex, absPath, labelPath), sentenceIndexBegin, diag, default).ToList();
            int hit = -1;
            for (int i = 0; i < pieces.Count; i++)
            {
                var bookmark = CreateBookmark(pieces[i]);
                // Probes run before the match so anything they add to the piece's JsonObject is
                // visible to it. Null probe entries are skipped.
                if (probeSyntaxes != null) foreach (var s in probeSyntaxes) s?.Build(bookmark, null, diag);
                // Stops at the first hit. For example, with hits at indexes 3 and 7 out of 10
                // pieces, pieces 3 through 9 are returned.
                if (match?.Invoke(pieces[i].JsonObject) == true) { hit = i; break; }
            }
            if (hit < 0) return null;
            // The hit piece itself is included, so the caller resumes on the matching piece.
            return pieces.GetRange(hit, pieces.Count - hit);
        }

        /// <summary>
        /// 以 <paramref name="anchorLineIndex"/> 限縮掃描範圍的版本：
        /// <see cref="LabelScanDirection.Forward"/> 只看錨行之後的區段並取最先命中者；
        /// 其他方向只看錨行之前的區段並取最後命中者。無法判讀行號的區段略過。
        /// </summary>
        public static List<SyntaxPiece>? SegmentAndSkipUntilLabel(ISegmenter segmenter, List<INcDependency>? ncDependencyList, string? absPath, string labelPath, int fileIndex, int sentenceIndexBegin, List<ISituNcSyntax>? probeSyntaxes, System.Func<JsonObject, bool> match, int anchorLineIndex, LabelScanDirection direction, NcDiagnosticProgress? diag)
        {
            var pieces = SoftNcRunner.SegmentSyntaxPieces(segmenter, ncDependencyList, ReadLinesForSource(ncDependencyList, fileIndex, absPath, labelPath), sentenceIndexBegin, diag, default).ToList();
            int hit = -1;
            for (int i = 0; i < pieces.Count; i++)
            {
                // The piece's begin line decides whether it is in range. Pieces that lack a
                // sentence or a segment position are skipped in both directions.
                var anchorLine = pieces[i].Sentence?.CharIndexSegment?.Begin?.LineIndex;
                if (anchorLine == null) continue;
                if (direction == LabelScanDirection.Forward)
                {
                    // Forward skips pieces up to and including the anchor line and keeps scanning
                    // after them.
                    if (anchorLine.Value <= anchorLineIndex) continue;
                }
                else if (anchorLine.Value >= anchorLineIndex) break;
                var bookmark = CreateBookmark(pieces[i]);
                if (probeSyntaxes != null) foreach (var s in probeSyntaxes) s?.Build(bookmark, null, diag);
                if (match?.Invoke(pieces[i].JsonObject) == true)
                {
                    hit = i;
                    if (direction == LabelScanDirection.Forward) break; // 往後取最先命中者
                }
            }
            // Probes have already been built on every scanned piece, even when this returns null.
            if (hit < 0) return null;
            return pieces.GetRange(hit, pieces.Count - hit);
        }

        /// <summary>
        /// 切分來源後回傳自起始行為 <paramref name="beginLineIndex"/> 的區段起的其餘區段；
        /// 無法判讀行號的區段不視為命中，找不到時回傳 null。
        /// </summary>
        public static List<SyntaxPiece>? SegmentAndRewindToLine(ISegmenter segmenter, List<INcDependency>? ncDependencyList, string? absPath,
            string labelPath, int fileIndex, int sentenceIndexBegin, int beginLineIndex,
            NcDiagnosticProgress? diag)
        {
            var pieces = SoftNcRunner.SegmentSyntaxPieces(segmenter, ncDependencyList, ReadLinesForSource(ncDependencyList, fileIndex, absPath, labelPath), sentenceIndexBegin, diag, default).ToList();
            // Only a piece whose begin line equals beginLineIndex exactly counts. A line inside a
            // multi-line piece, or one that yields no piece, gives null. No probes run in this
            // scan.
            int hit = pieces.FindIndex(p => p.Sentence?.CharIndexSegment?.Begin?.LineIndex == beginLineIndex);
            if (hit < 0) return null;
            return pieces.GetRange(hit, pieces.Count - hit);
        }

        /// <summary>
        /// 把區段置入新的鏈結串列，回傳其節點供探針建立脈絡。
        /// </summary>
        private static LazyLinkedListNode<SyntaxPiece> CreateBookmark(SyntaxPiece first)
        {
            // Each piece gets its own new list, so probes see it without neighbours and the
            // scanned pieces are never linked together.
            LazyLinkedList<SyntaxPiece> retained = new();
            return retained.AddLast(first);
        }
    }
}
