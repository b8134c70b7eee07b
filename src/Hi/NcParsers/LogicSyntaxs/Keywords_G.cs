namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Keywords_G
    {
        public const string G8LmNothing = nameof(G8LmNothing);
        public const string G98 = nameof(G98);
        public const string G99 = nameof(G99);
    }
}
