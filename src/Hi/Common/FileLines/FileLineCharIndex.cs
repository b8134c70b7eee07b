/*
 * Holds an immutable zero-based position in source text; ToString shows the file and line
 * one-based but the character zero-based.
 */
namespace Hi.Common.FileLines
{
    /// <summary>
    /// Zero-based file, line and character index of a source position.
    /// </summary>
    public class FileLineCharIndex : IFileLineIndex
    {
        public FileLineCharIndex(int fileIndex, int lineIndex, int charIndex)
        {
            FileIndex = fileIndex;
            LineIndex = lineIndex;
            CharIndex = charIndex;
        }

        public static FileLineCharIndex AtLineBegin(int fileIndex, int lineIndex) => new(fileIndex, lineIndex, 0);

        public int FileIndex { get; }
        public int LineIndex { get; }
        public int CharIndex { get; }

        public override string ToString() => $"{FileIndex + 1}:{LineIndex + 1}:{CharIndex}";
    }
}
