namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class NcKeywords
    {
        public const string CallRcd = nameof(CallRcd);
        public const string CallStk = nameof(CallStk);
        public static string CallStkIncluded => App.Localization.StringTable.ScopeKey();
    }
}
