namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class KeyOfJsonObject
    {
        public const string empty = nameof(empty);
        public static string unparsedText => App.Localization.StringTable.CachedText307();
    }
}
