/*
 * Defines string keys for polar interpolation; most values come from nameof and equal their
 * identifier.
 */
namespace Hi.NcParsers.Keywords
{
    public static class PolarInterpolation
    {
        public const string Dir = nameof(Dir);

        public const string InitRxcz = nameof(InitRxcz);

        /// <summary>
        /// The three Dir constants are explicit two-letter strings, so DirXC is "XC" and not
        /// "DirXC"; lookups must use the constant value, not the constant's name.
        /// </summary>
        public const string DirXC = "XC";

        public const string DirYA = "YA";

        public const string DirZB = "ZB";

        public const string CompensatedCentral = nameof(CompensatedCentral);

        public const string CompensatedBeginCentral = nameof(CompensatedBeginCentral);

        public const string CompensatedEndCentral = nameof(CompensatedEndCentral);

        public const string TransientBeginCentral = nameof(TransientBeginCentral);

        public const string TransientEndCentral = nameof(TransientEndCentral);
    }
}
