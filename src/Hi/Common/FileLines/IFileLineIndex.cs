namespace Hi.Common.FileLines
{
    /// <summary>Zero-based file and line index of a source line.</summary>
    public interface IFileLineIndex
    {
        int FileIndex { get; }
        int LineIndex { get; }
        /// <summary>One-based file number.</summary>
        int FileNo => FileIndex + 1;
        /// <summary>One-based line number.</summary>
        int LineNo => LineIndex + 1;
    }
}
