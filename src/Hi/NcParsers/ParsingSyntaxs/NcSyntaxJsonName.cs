namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcSyntaxJsonName
    {
        public static string Text => App.Localization.StringTable.CachedText307();
    }
}
