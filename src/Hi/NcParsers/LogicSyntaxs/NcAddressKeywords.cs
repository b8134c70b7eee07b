namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or the axis word under which the value is written.</summary>
    public static class NcAddressKeywords
    {
        public static string A => App.Localization.StringTable.CachedText155();
        public static string B => App.Localization.StringTable.CachedText156();
        public static string C => App.Localization.StringTable.CachedText157();
        public const string G = nameof(G);
        public const string Q = nameof(Q);
        public const string R = nameof(R);
        public static string X => App.Localization.StringTable.CachedText152();
        public static string Y => App.Localization.StringTable.CachedText153();
        public static string Z => App.Localization.StringTable.CachedText154();
    }
}
