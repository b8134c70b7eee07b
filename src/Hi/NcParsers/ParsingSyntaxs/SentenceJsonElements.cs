/*
 * Key names for the parts of a parsed sentence; each value equals its member name.
 */
namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SentenceJsonElements
    {
        public const string AppearanceKind = nameof(AppearanceKind);
        public const string AppearanceKindInfo = nameof(AppearanceKindInfo);
        public const string Comment = nameof(Comment);
        public const string ExhibitionCommentPart = nameof(ExhibitionCommentPart);
        public const string ScriptCode = nameof(ScriptCode);
        public const string ScriptPart = nameof(ScriptPart);
        public const string SidePart = nameof(SidePart);
        /// <summary>
        /// A compile-time name, separate from the localized UnparsedText properties of JsonNames
        /// and CommonPropertyName.
        /// </summary>
        public const string UnparsedText = nameof(UnparsedText);
        public const string VariableLayerNo = nameof(VariableLayerNo);
    }
}
