/*
 * Groups string constants into two nested classes, Term and Value; each value is its identifier's
 * own text through nameof. The nesting only organises the names and never appears in the strings.
 */
namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class XConstants
    {
        /// <summary>
        /// Term.Words is just "Words"; the enclosing class names add nothing to the text.
        /// </summary>
        public static class Term
        {
            public const string HU = nameof(HU);
            public const string HWord = nameof(HWord);
            public const string PlaceValue = nameof(PlaceValue);
            public const string PriorTerm = nameof(PriorTerm);
            public const string SiemensToolOffset = nameof(SiemensToolOffset);
            public const string SiemensTraori = nameof(SiemensTraori);
            public const string TransformD = nameof(TransformD);
            public const string TransformEm = nameof(TransformEm);
            public const string TransformName = nameof(TransformName);
            public const string TransformZ = nameof(TransformZ);
            public const string TraoriAbcChangeTransform = nameof(TraoriAbcChangeTransform);
            public const string TraoriTransform = nameof(TraoriTransform);
            public const string WKput = nameof(WKput);
            public const string Words = nameof(Words);
            /// <summary>
            /// Term.Z has the text "Z", the same string as Identifiers.Z, so the two are
            /// interchangeable wherever only the string is compared.
            /// </summary>
            public const string Z = nameof(Z);
        }
        public static class Value
        {
            public const string G154Flag = nameof(G154Flag);
            public const string G96Flag = nameof(G96Flag);
        }
    }
}
