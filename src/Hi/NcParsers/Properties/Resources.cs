/*
 * Holds string constants whose values come from nameof, so each value is exactly its member's
 * identifier and follows it when the member is renamed. Every member is a compile-time const, so
 * it can be used in attributes and switch cases.
 */
namespace Hi.NcParsers.Properties
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Resources
    {
        public const string D = nameof(D);
        public const string Group_ = nameof(Group_);
        public const string GroupClose = nameof(GroupClose);
        public const string H = nameof(H);
        public const string ImpliedDecimalPlaces = nameof(ImpliedDecimalPlaces);
        public const string M = nameof(M);
        public const string N_HeidenhainMachiningCycleSyntax = nameof(N_HeidenhainMachiningCycleSyntax);
        public const string N_HeidenhainMirrorCyclSyntax = nameof(N_HeidenhainMirrorCyclSyntax);
        public const string NumberCapture = nameof(NumberCapture);
        public const string ShrinkIfNoDecimalPointSyntax = nameof(ShrinkIfNoDecimalPointSyntax);
        public const string SpaceComma = nameof(SpaceComma);
        public const string Tags = nameof(Tags);
        /// <summary>
        /// The value is the lowercase text "value", the same case as its identifier.
        /// </summary>
        public const string value = nameof(value);
        public const string Vertical = nameof(Vertical);
    }
}
