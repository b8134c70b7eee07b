namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class General
    {
        public const string IncrementalCode = nameof(IncrementalCode);
        public const string SyntaxParse = nameof(SyntaxParse);
        public const string TapCode76 = nameof(TapCode76);
        public const string TapCode81 = nameof(TapCode81);
    }
}
