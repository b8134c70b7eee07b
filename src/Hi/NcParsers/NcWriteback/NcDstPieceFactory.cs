/*
 * Builds destination syntax pieces from block text. Each block is placed on the next consecutive
 * lines of one destination file and gets a sentence index from a supplied allocator.
 * CreateFallback takes the file index and the starting sentence index from existing source pieces,
 * so new pieces are numbered after them.
 */
using System.Text.Json.Nodes;
using Hi.Common.FileLines;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback
{
    public class NcDstPieceFactory
    {
        /// <summary>
        /// The next free zero-based line in the destination file. Each Create call advances it, so
        /// blocks must be created in output order.
        /// </summary>
        private int nextLineIndex;
        public string? DstFilePath { get; init; }
        public int DstFileIndex { get; init; }
        public required Func<int> AllocateSentenceIndex
        {
            get;
            init;
        }
        public SyntaxPiece Create(string? blockText)
        {
            // A null block becomes empty text, which still takes up one line.
            blockText ??= string.Empty;
            var lineCount = 1;
            var lastLineBegin = 0;
            for (var i = 0; i < blockText.Length; i++)
            {
                if (blockText[i] != '\n')
                    continue;
                lineCount++;
                lastLineBegin = i + 1;
            }
            var lineBegin = nextLineIndex;
            nextLineIndex += lineCount;
            var segment = new FileLineCharIndexSegment(
                FileLineCharIndex.AtLineBegin(
                    DstFileIndex,
                    lineBegin),
                new FileLineCharIndex(
                    DstFileIndex,
                    lineBegin + lineCount - 1,
                    blockText.Length - lastLineBegin));
            var sentence = new Sentence(
                blockText,
                segment,
                DstFilePath);
            return new(
                sentence,
                new JsonObject(),
                AllocateSentenceIndex());
        }
        public static NcDstPieceFactory CreateFallback(
            IReadOnlyCollection<SyntaxPiece?>? srcPieces,
            string? dstFilePath = null)
        {
            // Both values start at -1, so with no usable sources the file index is 0 and the first
            // sentence index is 0.
            var sentenceIndex = -1;
            var fileIndex = -1;
            if (srcPieces != null)
            {
                foreach (var srcPiece in srcPieces)
                {
                    if (srcPiece == null)
                        continue;
                    sentenceIndex = Math.Max(
                        sentenceIndex,
                        srcPiece.SentenceIndex);
                    var position = srcPiece.Sentence?.CharIndexSegment?.Begin;
                    if (position != null)
                        fileIndex = Math.Max(
                            fileIndex,
                            position.FileIndex);
                }
            }
            return new()
            {
                DstFilePath = dstFilePath,
                DstFileIndex = fileIndex + 1,
                AllocateSentenceIndex = () => ++sentenceIndex,
            };
        }
    }
}
