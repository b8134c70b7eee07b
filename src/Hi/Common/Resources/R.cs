namespace Hi.Common.Resources;

/// <summary>
/// Resource strings; name-derived placeholders.
/// </summary>
public static class R
{
    public static string pt_CsvNcStepGroup => nameof(pt_CsvNcStepGroup);
    public static string pt_CsvMapping => nameof(pt_CsvMapping);
    public static string pt_CommaSeparator => nameof(pt_CommaSeparator);
    public static string pt_CsvContents_58 => nameof(pt_CsvContents_58);
}
