namespace Hi.NcParsers.InspectionSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SnapshotSyntax_
    {
        public const string EmptySectionNameException = nameof(EmptySectionNameException);
        public const string IsEnabled = nameof(IsEnabled);
        public const string Name = nameof(SnapshotSyntax);
        public const string SectionName = nameof(SectionName);
    }
}
