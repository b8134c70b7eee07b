namespace Hi.Common.FileLines
{
    public static class FileLineUtil
    {
        /// <summary>File and line index in one number, ordered as the lines are: file index in the bits above 20.</summary>
        public static int MixedIndex(IFileLineIndex fileLine) => (fileLine.FileIndex << 20) + fileLine.LineIndex;

        /// <summary>Compares by file index, then by line index.</summary>
        public static int CompareFileLine(IFileLineIndex a, IFileLineIndex b)
        {
            int c = a.FileIndex.CompareTo(b.FileIndex);
            return c != 0 ? c : a.LineIndex.CompareTo(b.LineIndex);
        }
    }
}
