namespace Hi.NcParsers.Semantics
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written.</summary>
    public static class LogicSyntaxContract
    {
        public static string TransformSemantic => App.Localization.StringTable.CachedText294();
        public static string Type => App.Localization.StringTable.CachedText295();
    }
}
