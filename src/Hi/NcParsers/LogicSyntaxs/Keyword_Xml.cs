namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Keyword_Xml
    {
        public const string Group01CancelsCycle = nameof(Group01CancelsCycle);
    }
}
