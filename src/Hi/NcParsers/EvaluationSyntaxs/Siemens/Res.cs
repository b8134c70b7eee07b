/*
 * Provides error names for expression and variable parsing. All are const strings copied into
 * callers at compile time.
 */
namespace Hi.NcParsers.EvaluationSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Res
    {
        /// <summary>
        /// Every value ends in "Error" because it repeats its member name, so the six values are
        /// distinct.
        /// </summary>
        public const string EmptyNcExpressionError = nameof(EmptyNcExpressionError);
        public const string EmptyVariableNameError = nameof(EmptyVariableNameError);
        public const string InvalidCharacterInExpressionError = nameof(InvalidCharacterInExpressionError);
        public const string InvalidIndexerAtPositionError = nameof(InvalidIndexerAtPositionError);
        public const string InvalidNumberFormatError = nameof(InvalidNumberFormatError);
        public const string MissingExpressionBodyError = nameof(MissingExpressionBodyError);
    }
}
