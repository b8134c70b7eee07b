namespace Hi.Mapping
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CsvNcStepMappingTitle
    {
        public const string ActualDateTimeMappingTitle = nameof(ActualDateTimeMappingTitle);
        public const string ActualTimecodeMappingTitle = nameof(ActualTimecodeMappingTitle);
        public const string McXyzabcMappingPrefix = nameof(McXyzabcMappingPrefix);
    }
}
