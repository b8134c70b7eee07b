namespace Hi.NcParsers.EvaluationSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcOperations
    {
        public const string SiemensElse = nameof(SiemensElse);
        public const string SiemensGoBack = nameof(SiemensGoBack);
        public const string SiemensGoBackFar = nameof(SiemensGoBackFar);
        public const string SiemensIf = nameof(SiemensIf);
        public const string SiemensIfEnd = nameof(SiemensIfEnd);
    }
}
