namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class XmlConstNames
    {
        public const string SubProgramCallSyntax = nameof(SubProgramCallSyntax);
        public const string SubProgramReturnSyntax = nameof(SubProgramReturnSyntax);
    }
}
