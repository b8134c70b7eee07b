/*
 * Holds the XML element names of the parameterized-flag syntax and the regex fragments from which
 * its code and terminate patterns are concatenated. Several fragments have unbalanced parentheses
 * and only form a valid pattern once joined.
 */
namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>
    /// XML names of the parameterized-flag syntax (placeholders naming their member) and the regex
    /// pieces of its code and terminate patterns (group 1 of the code pattern is the code).
    /// </summary>
    public static class NcSyntaxsBlock
    {
        /// <summary>
        /// XML element names; each value equals its member name.
        /// </summary>
        public const string AliasesName = nameof(AliasesName);
        public const string AliasName = nameof(AliasName);
        public const string CategoryPathName = nameof(CategoryPathName);
        public const string CodePrefixesName = nameof(CodePrefixesName);
        public const string FloatParamPrefixesName = nameof(FloatParamPrefixesName);
        public const string IntParamPrefixesName = nameof(IntParamPrefixesName);
        public const string KeyName = nameof(KeyName);
        public const string MillisecondsParamPrefixesName = nameof(MillisecondsParamPrefixesName);
        /// <summary>
        /// Opens the capture group that becomes group 1, the code.
        /// </summary>
        public const string NbrCTGroup = "(";
        /// <summary>
        /// Rejects a match followed by a digit or dot, so "G1" does not match inside "G12" or
        /// "G1.5".
        /// </summary>
        public const string NbrCTTail = @"(?![\d.])";
        public const string ParameterizedFlagMergingPerH = @"\()(?:";
        /// <summary>
        /// Requires the word to start the text or follow whitespace, then opens a negative
        /// lookahead that later fragments must close.
        /// </summary>
        public const string ParameterizedFlagMergingPerPar = @"(?<=^|\s)(?!(?:";
        public const string ParameterizedFlagName = nameof(ParameterizedFlagName);
        public const string ParamPrefixesName = nameof(ParamPrefixesName);
        public const string RegexLocateNbrEGe = "";
        public const string StringName = nameof(StringName);
        public const string SuffixGA = "AC";
        public const string SuffixIC = "IC";
        public const string TerminateWordsName = nameof(TerminateWordsName);
        public const string VarPrefixName = nameof(VarPrefixName);
    }
}
