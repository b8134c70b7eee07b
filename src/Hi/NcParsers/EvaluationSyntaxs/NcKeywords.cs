namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcKeywords
    {
        public const string CallRcd = nameof(CallRcd);
        public const string CallStk = nameof(CallStk);
        public const string CallStkIncluded = nameof(CallStkIncluded);
    }
}
