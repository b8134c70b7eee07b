namespace Hi.Common.FileLines
{
    /// <summary>Text of a source line.</summary>
    public interface IFileLine
    {
        string Line { get; }
    }
}
