/*
 * Holds an immutable source line with its file path and zero-based file and line indices, and
 * derives one-based numbers and a FileLineIndex from them.
 */
namespace Hi.Common.FileLines
{
    /// <summary>
    /// One source line with its location.
    /// </summary>
    public class IndexedFileLine : IIndexedFileLine
    {
        public IndexedFileLine(int fileIndex, string filePath, int lineIndex, string line)
        {
            FileIndex = fileIndex;
            FilePath = filePath;
            LineIndex = lineIndex;
            Line = line;
        }

        /// <summary>Line of file 0 by its one-based number.</summary>
        public IndexedFileLine(string filePath, int lineNo, string line) : this(0, filePath, lineNo - 1, line) { }

        public int FileIndex { get; }
        public string FilePath { get; }
        public int LineIndex { get; }
        public string Line { get; }
        public int FileNo => FileIndex + 1;
        public int LineNo => LineIndex + 1;

        /// <summary>
        /// Returns a new FileLineIndex on each call, so setting its values does not change this
        /// line.
        /// </summary>
        public FileLineIndex GetFileLineIndex() => new FileLineIndex(FileIndex, LineIndex);
        public IIndexedFileLine GetIndexedFileLine() => this;

        /// <summary>
        /// E.g. line index 4 of a.cs prints as "a.cs(5): text".
        /// </summary>
        public override string ToString() => $"{FilePath}({LineNo}): {Line}";
    }
}
