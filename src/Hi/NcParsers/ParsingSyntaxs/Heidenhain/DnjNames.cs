namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; EmptyString is the empty text its name says (it clears a block's unparsed text).</summary>
    public static class DnjNames
    {
        public const string EmptyString = "";
    }
}
