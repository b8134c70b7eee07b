/*
 * Pairs two character positions as a span of source text; built from a line, it spans from
 * character 0 to the line's length, or to 0 when the text is null.
 */
namespace Hi.Common.FileLines
{
    /// <summary>
    /// Source text from <see cref="Begin"/> to <see cref="End"/>.
    /// </summary>
    public class FileLineCharIndexSegment
    {
        public FileLineCharIndexSegment(FileLineCharIndex begin, FileLineCharIndex end)
        {
            Begin = begin;
            End = end;
        }

        /// <summary>The whole line.</summary>
        public FileLineCharIndexSegment(IndexedFileLine fileLine)
            : this(FileLineCharIndex.AtLineBegin(fileLine.FileIndex, fileLine.LineIndex),
                  new FileLineCharIndex(fileLine.FileIndex, fileLine.LineIndex, fileLine.Line?.Length ?? 0)) { }

        public FileLineCharIndex Begin { get; }
        public FileLineCharIndex End { get; }

        /// <summary>
        /// Joins both ends with a dash, e.g. "1:2:0-1:2:10" for a ten-character second line of the
        /// first file.
        /// </summary>
        public override string ToString() => $"{Begin}-{End}";
    }
}
