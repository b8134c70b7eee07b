namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class IsoNcSyntaxNames
    {
        public const string FanucGotoSyntax = nameof(FanucGotoSyntax);
        public const string HeidenhainSubProgramReturnSyntax = nameof(HeidenhainSubProgramReturnSyntax);
        public const string HeidenhainVolatileQLookup = nameof(HeidenhainVolatileQLookup);
        public static string ProgramNumberHeadIndex => App.Localization.StringTable.CachedText341();
    }
}
