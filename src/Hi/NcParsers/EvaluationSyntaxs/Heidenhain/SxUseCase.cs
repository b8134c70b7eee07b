namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SxUseCase
    {
        public const string EvaluationsName = nameof(EvaluationsName);
        public const string EvaluationSyntaxsName = nameof(EvaluationSyntaxsName);
        public const string QVolatilePrefix = nameof(QVolatilePrefix);
    }
}
