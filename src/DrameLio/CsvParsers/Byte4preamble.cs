namespace DrameLio.CsvParsers
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Byte4preamble
    {
        public const string EmptyString = nameof(EmptyString);
        public const string LineFeed = nameof(LineFeed);
        public const string Tkn = nameof(Tkn);
        public const string XN = nameof(XN);
    }
}
