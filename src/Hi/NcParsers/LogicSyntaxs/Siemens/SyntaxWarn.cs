/*
 * Holds warning names as string constants, each the text of its own identifier through nameof.
 */
namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SyntaxWarn
    {
        /// <summary>
        /// The names in each series differ only in their final digit, which is kept in each string.
        /// </summary>
        public const string CcCutCompMode1 = nameof(CcCutCompMode1);
        public const string CcCutCompMode2 = nameof(CcCutCompMode2);
        public const string CcCycle800Tilt1 = nameof(CcCycle800Tilt1);
        public const string CcCycle800Tilt2 = nameof(CcCycle800Tilt2);
        public const string CcCycle800Tilt3 = nameof(CcCycle800Tilt3);
        public const string CcCycle800Tilt4 = nameof(CcCycle800Tilt4);
        public const string CcCycle800Tilt5 = nameof(CcCycle800Tilt5);
        public const string CcCycle800Tilt6 = nameof(CcCycle800Tilt6);
    }
}
