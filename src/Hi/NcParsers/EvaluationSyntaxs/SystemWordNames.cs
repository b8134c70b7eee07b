namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SystemWordNames
    {
        public const string CALLED_TIMES = nameof(CALLED_TIMES);
        public const string PROGRAM_NO = nameof(PROGRAM_NO);
    }
}
