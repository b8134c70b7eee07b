namespace Hi.Common.FileLines
{
    /// <summary>A source line with its file path and location.</summary>
    public interface IIndexedFileLine : IFileLine, IFileLineIndex, IGetFileLineIndex, IGetIndexedFileLine
    {
        string FilePath { get; }
    }
}
