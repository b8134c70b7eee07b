namespace Hi.NcParsers.Syntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class G05p1Decoder
    {
        public const string CommandLetter = nameof(CommandLetter);
    }
}
