namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcModeKeywords
    {
        public const string AxisPositionType = nameof(AxisPositionType);
        public const string Incremental = nameof(Incremental);
        public const string IncrementalResolve = nameof(IncrementalResolve);
        public const string Mode = nameof(Mode);
        public const string Positioning = nameof(Positioning);
        public const string S = nameof(S);
    }
}
