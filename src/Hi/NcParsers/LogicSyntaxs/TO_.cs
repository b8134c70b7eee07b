namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Dd_: the H word of G43/G44, as the word syntaxes record it.</summary>
    public static class TO_
    {
        public static string Dd_ => App.Localization.StringTable.CachedText319();
    }
}
