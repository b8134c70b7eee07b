namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcCommonKeywords
    {
        public const string Program = nameof(Program);
    }
}
