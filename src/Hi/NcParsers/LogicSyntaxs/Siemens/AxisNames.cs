namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class AxisNames
    {
        public const string P1K = nameof(P1K);
        public const string P2K = nameof(P2K);
        public const string P3K = nameof(P3K);
    }
}
