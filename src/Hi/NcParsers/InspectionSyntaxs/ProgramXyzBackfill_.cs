namespace Hi.NcParsers.InspectionSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ProgramXyzBackfill_
    {
        public const string OriginKey = nameof(OriginKey);
        public const string OriginValue = nameof(OriginValue);
    }
}
