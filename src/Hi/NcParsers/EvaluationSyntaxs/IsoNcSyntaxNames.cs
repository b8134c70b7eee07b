namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class IsoNcSyntaxNames
    {
        public const string FanucGotoSyntax = nameof(FanucGotoSyntax);
        public const string HeidenhainSubProgramReturnSyntax = nameof(HeidenhainSubProgramReturnSyntax);
        public const string HeidenhainVolatileQLookup = nameof(HeidenhainVolatileQLookup);
        public const string ProgramNumberHeadIndex = nameof(ProgramNumberHeadIndex);
    }
}
