namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class NcCommonKeywords
    {
        public static string Program => App.Localization.StringTable.CachedText293();
    }
}
