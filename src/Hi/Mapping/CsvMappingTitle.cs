namespace Hi.Mapping
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CsvMappingTitle
    {
        public const string ActualTimeMappingTitle = nameof(ActualTimeMappingTitle);
    }
}
