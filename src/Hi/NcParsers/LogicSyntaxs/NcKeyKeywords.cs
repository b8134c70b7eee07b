namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcKeyKeywords
    {
        public const string IncrementalResolve = nameof(IncrementalResolve);
    }
}
