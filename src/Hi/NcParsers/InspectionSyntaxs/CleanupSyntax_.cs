namespace Hi.NcParsers.InspectionSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CleanupSyntax_
    {
        public const string Key = nameof(Key);
        public const string Name = nameof(Name);
    }
}
