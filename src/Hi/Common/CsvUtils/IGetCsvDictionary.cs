namespace Hi.Common.CsvUtils
{
    /// <summary>Gives its values as a CSV row: column title to cell text.</summary>
    public interface IGetCsvDictionary
    {
        Dictionary<string, string> GetCsvDictionary();
    }
}
