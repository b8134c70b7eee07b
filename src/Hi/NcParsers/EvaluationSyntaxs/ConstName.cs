/*
 * String constants naming errors, warnings and keys around sub-program calls, return labels,
 * source files, call depth and dependency lookups. Each value is produced by nameof, so it equals
 * its member's name.
 */
namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ConstName
    {
        /// <summary>
        /// Values are spelled exactly as the member names, misspellings included, so any text
        /// matched against these keys must use the same spelling.
        /// </summary>
        public const string BASIC_NC_DEPENDENCY_NOT_FOUND_ERROR = nameof(BASIC_NC_DEPENDENCY_NOT_FOUND_ERROR);
        public const string CALL_NO_PROGRAM_NO_ERROR = nameof(CALL_NO_PROGRAM_NO_ERROR);
        public const string CALL_WORD = nameof(CALL_WORD);
        public const string CALLEE_INFO = nameof(CALLEE_INFO);
        public const string CALLER_INFO_NOT_EXECUTED = nameof(CALLER_INFO_NOT_EXECUTED);
        public const string CALLERFILE_NOT_EXITST_ERROR = nameof(CALLERFILE_NOT_EXITST_ERROR);
        public const string LabelProbeSyntaxes = nameof(LabelProbeSyntaxes);
        public const string MaxCallDepth = nameof(MaxCallDepth);
        public const string NOT_EXECUTED = nameof(NOT_EXECUTED);
        public const string RETURN_ITERATION_LIMIT_WARNING = nameof(RETURN_ITERATION_LIMIT_WARNING);
        public const string RETURN_LABEL = nameof(RETURN_LABEL);
        public const string RETURN_LABEL_NOT_FOUND_ERROR = nameof(RETURN_LABEL_NOT_FOUND_ERROR);
        public const string SEGMENTER_DEPENDENCY_NOT_FOUND_ERROR = nameof(SEGMENTER_DEPENDENCY_NOT_FOUND_ERROR);
        /// <summary>
        /// Because each value is its own name, renaming a member also changes the key string, and
        /// data or text holding the old key no longer matches.
        /// </summary>
        public const string SOURCE_FILE_NAME = nameof(SOURCE_FILE_NAME);
        public const string SOURCE_FILE_NOT_SPECIFIED_ERROR = nameof(SOURCE_FILE_NOT_SPECIFIED_ERROR);
        public const string SUBPROGRAM_EXT_ABSOULTE_PRIORITY_NONE_ERROR = nameof(SUBPROGRAM_EXT_ABSOULTE_PRIORITY_NONE_ERROR);
        public const string SUBPROGRAM_FILE_ABSOULTE_PREFER_BUT_EXT_FIRST_NONE_ERROR = nameof(SUBPROGRAM_FILE_ABSOULTE_PREFER_BUT_EXT_FIRST_NONE_ERROR);
        public const string SUBPROGRAM_FILE_ABSOULTE_PRIORITY_NONE_ERROR = nameof(SUBPROGRAM_FILE_ABSOULTE_PRIORITY_NONE_ERROR);
        public const string SYNTAXPIECE_LAYER_DEPENDENCY_NOT_FOUND_ERROR = nameof(SYNTAXPIECE_LAYER_DEPENDENCY_NOT_FOUND_ERROR);
        public const string TOO_DEEP_CALL_WARNING = nameof(TOO_DEEP_CALL_WARNING);
    }
}
