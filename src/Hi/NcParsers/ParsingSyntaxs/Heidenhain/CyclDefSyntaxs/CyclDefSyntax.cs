namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or the key its data is written under elsewhere.</summary>
    public static class CyclDefSyntax
    {
        public const string Datum = nameof(Datum);
        public const string NameCyclNumber = HeiParsingSyntaxsStaticHelper.CycleDefine;
        public const string NameTitle = JsonNames.CycleLabel;
        public const string sA = nameof(sA);
        public const string Shift = nameof(Shift);
    }
}
