namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class AbstractSyntaxWord
    {
        public static class Constants
        {
            public const string TextTag = nameof(TextTag);
            public static string UnparsedTextConstant => App.Localization.StringTable.CachedText307();
        }
    }
}
