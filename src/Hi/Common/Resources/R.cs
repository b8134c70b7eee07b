namespace Hi.Common.Resources
{
    /// <summary>Resource texts; each value is a placeholder naming its member.</summary>
    public static class R
    {
        public const string pt_CommaSeparator = nameof(pt_CommaSeparator);
        public const string pt_CsvContents_58 = nameof(pt_CsvContents_58);
        public const string pt_CsvMapping = nameof(pt_CsvMapping);
        public const string pt_CsvNcStepGroup = nameof(pt_CsvNcStepGroup);
    }
}
