namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcConfiguration
    {
        public const string Factory = nameof(Factory);
        public const string Feature = nameof(Feature);
    }
}
