namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcParserUtil
    {
        public const string DoubleSrc = nameof(DoubleSrc);
        public const string IntSrc = nameof(IntSrc);
    }
}
