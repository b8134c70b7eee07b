namespace Hi.Common.CsvUtils
{
    /// <summary>Reads and writes its values as one CSV row.</summary>
    public interface ICsvRowIo
    {
        string CsvTitleText { get; }
        string CsvText { get; set; }
    }
}
