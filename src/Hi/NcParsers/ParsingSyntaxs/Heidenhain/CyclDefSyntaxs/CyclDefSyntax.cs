namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CyclDefSyntax
    {
        public const string Datum = nameof(Datum);
        public const string NameCyclNumber = nameof(NameCyclNumber);
        public const string NameTitle = nameof(NameTitle);
        public const string sA = nameof(sA);
        public const string Shift = nameof(Shift);
    }
}
