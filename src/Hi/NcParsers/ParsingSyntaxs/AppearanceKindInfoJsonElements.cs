namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class AppearanceKindInfoJsonElements
    {
        public const string HeadIndex = nameof(HeadIndex);
        public const string SpecificSymbol = nameof(SpecificSymbol);
    }
}
