namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcSyntaxJsonName
    {
        public const string Text = nameof(Text);
    }
}
