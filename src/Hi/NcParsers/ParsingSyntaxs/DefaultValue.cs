namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class DefaultValue
    {
        public const string False = nameof(False);
    }
}
