/*
 * Groups string constants named after Siemens comparisons, coordinate modes, axis names, functions
 * and keywords. Each is const, so callers embed the text when they compile.
 */
namespace Hi.NcParsers.EvaluationSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcStdNameKeyWords
    {
        public const string CodeKey = nameof(CodeKey);
        public const string CosFunctionName = nameof(CosFunctionName);
        public const string DecodedNcSourceExtendedAttributesKey = nameof(DecodedNcSourceExtendedAttributesKey);
        public const string FunctionCos1 = nameof(FunctionCos1);
        public const string FunctionSin1 = nameof(FunctionSin1);
        /// <summary>
        /// NcAxisNameCA, NcAxisNameCB and NcAxisNameCC share the prefix "NcAxisNameC", and each is
        /// longer than the single-letter axis names below it.
        /// </summary>
        public const string NcAxisNameCA = nameof(NcAxisNameCA);
        public const string NcAxisNameCB = nameof(NcAxisNameCB);
        public const string NcAxisNameCC = nameof(NcAxisNameCC);
        public const string NcAxisNameX = nameof(NcAxisNameX);
        public const string NcAxisNameY = nameof(NcAxisNameY);
        public const string NcAxisNameZ = nameof(NcAxisNameZ);
        public const string NcDecoderSpecialParamP = nameof(NcDecoderSpecialParamP);
        public const string NcDecoderSpecialParamQ = nameof(NcDecoderSpecialParamQ);
        public const string NcDecoderSpecialParamR = nameof(NcDecoderSpecialParamR);
        public const string NcEmbeddedAxisNamePattern = nameof(NcEmbeddedAxisNamePattern);
        /// <summary>
        /// Several values are prefixes of others: SiemensComparisonGreater of
        /// SiemensComparisonGreaterEqual, and SiemensComparisonLess of SiemensComparisonLessEqual.
        /// Any prefix test over these values must try the longer ones first.
        /// </summary>
        public const string SiemensComparisonEqual = nameof(SiemensComparisonEqual);
        public const string SiemensComparisonGreater = nameof(SiemensComparisonGreater);
        public const string SiemensComparisonGreaterEqual = nameof(SiemensComparisonGreaterEqual);
        public const string SiemensComparisonLess = nameof(SiemensComparisonLess);
        public const string SiemensComparisonLessEqual = nameof(SiemensComparisonLessEqual);
        public const string SiemensComparisonNotEqual = nameof(SiemensComparisonNotEqual);
        /// <summary>
        /// SiemensCoordModeAC is a prefix of both SiemensCoordModeACN and SiemensCoordModeACP, so a
        /// prefix match must check those two before it.
        /// </summary>
        public const string SiemensCoordModeAC = nameof(SiemensCoordModeAC);
        public const string SiemensCoordModeACN = nameof(SiemensCoordModeACN);
        public const string SiemensCoordModeACP = nameof(SiemensCoordModeACP);
        /// <summary>
        /// SiemensCoordModeCAC is likewise a prefix of SiemensCoordModeCACP, so the longer value
        /// must be tried first.
        /// </summary>
        public const string SiemensCoordModeCAC = nameof(SiemensCoordModeCAC);
        public const string SiemensCoordModeCACP = nameof(SiemensCoordModeCACP);
        public const string SiemensCoordModeCDC = nameof(SiemensCoordModeCDC);
        public const string SiemensCoordModeCIC = nameof(SiemensCoordModeCIC);
        public const string SiemensCoordModeDC = nameof(SiemensCoordModeDC);
        public const string SiemensCoordModeIC = nameof(SiemensCoordModeIC);
        public const string SiemensIndexBegin = nameof(SiemensIndexBegin);
        public const string SiemensIndexEmpty = nameof(SiemensIndexEmpty);
        public const string SiemensKeywordAnd = nameof(SiemensKeywordAnd);
        public const string SiemensKeywordMod = nameof(SiemensKeywordMod);
        public const string SiemensKeywordOr = nameof(SiemensKeywordOr);
        public const string SiemensKeywordXor = nameof(SiemensKeywordXor);
        public const string SiemensVariableExt = nameof(SiemensVariableExt);
        public const string SiemensVariablePositionKeyWord = nameof(SiemensVariablePositionKeyWord);
        public const string SinFunctionName = nameof(SinFunctionName);
    }
}
