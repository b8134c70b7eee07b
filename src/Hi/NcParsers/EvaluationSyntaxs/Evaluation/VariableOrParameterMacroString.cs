namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class VariableOrParameterMacroString
    {
        public const string P1 = nameof(P1);
    }
}
