namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class Keywords_G
    {
        public static string G8LmNothing => App.Localization.StringTable.CachedText506();
        public static string G98 => App.Localization.StringTable.CachedText513();
        public static string G99 => App.Localization.StringTable.CachedText514();
    }
}
