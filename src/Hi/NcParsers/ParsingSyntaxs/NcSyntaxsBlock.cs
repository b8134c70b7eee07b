namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcSyntaxsBlock
    {
        public const string AliasesName = nameof(AliasesName);
        public const string AliasName = nameof(AliasName);
        public const string CategoryPathName = nameof(CategoryPathName);
        public const string CodePrefixesName = nameof(CodePrefixesName);
        public const string FloatParamPrefixesName = nameof(FloatParamPrefixesName);
        public const string IntParamPrefixesName = nameof(IntParamPrefixesName);
        public const string KeyName = nameof(KeyName);
        public const string MillisecondsParamPrefixesName = nameof(MillisecondsParamPrefixesName);
        public const string NbrCTGroup = nameof(NbrCTGroup);
        public const string NbrCTTail = nameof(NbrCTTail);
        public const string ParameterizedFlagMergingPerH = nameof(ParameterizedFlagMergingPerH);
        public const string ParameterizedFlagMergingPerPar = nameof(ParameterizedFlagMergingPerPar);
        public const string ParameterizedFlagName = nameof(ParameterizedFlagName);
        public const string ParamPrefixesName = nameof(ParamPrefixesName);
        public const string RegexLocateNbrEGe = nameof(RegexLocateNbrEGe);
        public const string StringName = nameof(StringName);
        public const string SuffixGA = nameof(SuffixGA);
        public const string SuffixIC = nameof(SuffixIC);
        public const string TerminateWordsName = nameof(TerminateWordsName);
        public const string VarPrefixName = nameof(VarPrefixName);
    }
}
