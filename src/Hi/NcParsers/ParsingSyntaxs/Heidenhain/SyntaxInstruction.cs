namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SyntaxInstruction
    {
        public const string Data = nameof(Data);
    }
}
