namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcNStyleKeywords
    {
        public const string P = nameof(P);
    }
}
