namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or the word or key under which the value is written (G: the G73 cycle's key).</summary>
    public static class NcAddressKeywords
    {
        public static string A => App.Localization.StringTable.CachedText155();
        public static string B => App.Localization.StringTable.CachedText156();
        public static string C => App.Localization.StringTable.CachedText157();
        public static string G => Hi.NcParsers.Keywords.Generic.IsoKeywords.G73;
        public static string Q => Keyword_Json.Q;
        public static string R => Keyword_Json.Z2;
        public static string X => App.Localization.StringTable.CachedText152();
        public static string Y => App.Localization.StringTable.CachedText153();
        public static string Z => App.Localization.StringTable.CachedText154();
    }
}
