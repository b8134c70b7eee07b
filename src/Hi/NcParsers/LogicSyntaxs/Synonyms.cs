namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Synonyms
    {
        public const string BackBoringSyntax = nameof(BackBoringSyntax);
        public const string BoringCycleSyntax = nameof(BoringCycleSyntax);
        public const string CannedCycleResolveSyntax = nameof(CannedCycleResolveSyntax);
    }
}
