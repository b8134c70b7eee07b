namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcProgress
    {
        public const string Configuration = nameof(Configuration);
        public const string Deprecated = nameof(Deprecated);
    }
}
