namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class SyntaxNode
    {
        public static string Flags => App.Localization.StringTable.CachedText306();
        public static string SpindleDir => App.Localization.StringTable.CachedString559();
        public static string SpindleSpeed => App.Localization.StringTable.Eo();
    }
}
