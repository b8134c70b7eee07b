namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class GCode
    {
        public const string G00 = nameof(G00);
        public const string G01 = nameof(G01);
        public const string G02 = nameof(G02);
        public const string G03 = nameof(G03);
        public const string G05 = nameof(G05);
        public const string G05_2 = nameof(G05_2);
        public const string G69 = nameof(G69);
    }
}
