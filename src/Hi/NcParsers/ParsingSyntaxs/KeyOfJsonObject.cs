namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, except the empty text.</summary>
    public static class KeyOfJsonObject
    {
        public const string empty = "";
        public static string unparsedText => App.Localization.StringTable.CachedText307();
    }
}
