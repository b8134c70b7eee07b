namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcWordSyntax
    {
        public const string VIndex = nameof(VIndex);
    }
}
