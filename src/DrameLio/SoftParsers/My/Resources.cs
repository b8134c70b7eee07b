/*
 * String constants named with shared prefixes and suffixes such as Attr, Double, Flag and Symbol.
 * Because nameof gives each value, renaming a member also changes its string, so any stored or
 * parsed text keyed by the old name stops matching. As const fields, the values are copied into
 * calling code at compile time, so a change here needs those callers rebuilt.
 */
namespace DrameLio.SoftParsers.My
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Resources
    {
        /// <summary>
        /// The Attr names are separate strings: an equality test on AttrHeidenhain never matches
        /// AttrHeidenhainCyclDef, though a StartsWith test does.
        /// </summary>
        public const string AttrHeidenhain = nameof(AttrHeidenhain);
        public const string AttrHeidenhainCyclDef = nameof(AttrHeidenhainCyclDef);
        public const string AttrHeidenhainCyclDefInit = nameof(AttrHeidenhainCyclDefInit);
        public const string AttrHeidenhainCyclName = nameof(AttrHeidenhainCyclName);
        public const string AttrHeidenhainSkipped = nameof(AttrHeidenhainSkipped);
        public const string AttrIgnored = nameof(AttrIgnored);
        public const string AttrSkipped = nameof(AttrSkipped);
        public const string AttrUnManagedText = nameof(AttrUnManagedText);
        public const string CommentNonSemiSymbol = nameof(CommentNonSemiSymbol);
        public const string CommentSemiSymbol = nameof(CommentSemiSymbol);
        public const string CsScriptFlag = nameof(CsScriptFlag);
        public const string DisableFlag = nameof(DisableFlag);
        /// <summary>
        /// DoubleDisableFlag's text contains DisableFlag's text, so a substring search for
        /// DisableFlag also finds DoubleDisableFlag; only equality tells the two apart.
        /// </summary>
        public const string DoubleDisableFlag = nameof(DoubleDisableFlag);
        public const string DoubleOptionFlag = nameof(DoubleOptionFlag);
        public const string DoublePreparationFlag = nameof(DoublePreparationFlag);
        public const string DoubleSkippedHeadFlag = nameof(DoubleSkippedHeadFlag);
        public const string DoubleSkippedTailFlag = nameof(DoubleSkippedTailFlag);
        public const string DoubleUnSupportedFlag = nameof(DoubleUnSupportedFlag);
        public const string FeedNoteFlag = nameof(FeedNoteFlag);
        public const string FnParsableFlag = nameof(FnParsableFlag);
        /// <summary>
        /// HeidenhainCyclDefInit's text is the tail of AttrHeidenhainCyclDefInit's, so an EndsWith
        /// or Contains test on it matches both.
        /// </summary>
        public const string HeidenhainCyclDefInit = nameof(HeidenhainCyclDefInit);
        public const string HeidenhainFn = nameof(HeidenhainFn);
        public const string HeidenhainOptionFlag = nameof(HeidenhainOptionFlag);
        public const string HeidenhainRegexCyclDefSetNumber = nameof(HeidenhainRegexCyclDefSetNumber);
        public const string HeidenhainRegexCyclDefTail = nameof(HeidenhainRegexCyclDefTail);
        public const string HeidenhainSkippedHeadFlag = nameof(HeidenhainSkippedHeadFlag);
        public const string HeidenhainUnSupportedFlag = nameof(HeidenhainUnSupportedFlag);
        public const string ImpliedStopFlag = nameof(ImpliedStopFlag);
        public const string OptionFlag = nameof(OptionFlag);
        public const string OptionNoteSymbol = nameof(OptionNoteSymbol);
        public const string PreparationFlag = nameof(PreparationFlag);
        public const string SkippedHeadFlag = nameof(SkippedHeadFlag);
        public const string SkippedIndexNoSymbol = nameof(SkippedIndexNoSymbol);
        public const string SkippedIndexSymbol = nameof(SkippedIndexSymbol);
        public const string SkippedTailFlag = nameof(SkippedTailFlag);
        public const string UnSupportedFlag = nameof(UnSupportedFlag);
    }
}
