namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class General
    {
        public static string SyntaxParse => App.Localization.StringTable.CachedText293();
        public const string TapCode76 = nameof(TapCode76);
        public const string TapCode81 = nameof(TapCode81);
    }
}
