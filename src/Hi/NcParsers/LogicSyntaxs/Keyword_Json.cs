/*
 * Mixes nameof constants, whose values are their identifiers, with properties that read
 * StringTable on each access. Several of these properties share entries with keys used elsewhere.
 */
namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class Keyword_Json
    {
        public static class Auxiliary
        {
            public const string BoreDiameter = nameof(BoreDiameter);
            public const string ShiftX = nameof(ShiftX);
            public const string ShiftZ = nameof(ShiftZ);
            public const string TapPitch = nameof(TapPitch);
        }
        /// <summary>
        /// CannedCycle reads CachedText293, the same entry as FlagTakeUtil.Parsing,
        /// General.SyntaxParse and NcCommonKeywords.Program, so it names that same section.
        /// </summary>
        public static string CannedCycle => App.Localization.StringTable.CachedText293();
        public const string G85 = nameof(G85);
        public const string G86 = nameof(G86);
        public const string G87 = nameof(G87);
        public const string G89 = nameof(G89);
        public static class MacroCallModal
        {
            public const string UserRead = nameof(UserRead);
        }
        /// <summary>
        /// Q and Z2 are read back through NcAddressKeywords.Q and NcAddressKeywords.R.
        /// </summary>
        public static string Q => App.Localization.StringTable.CachedText332();
        public static string X => App.Localization.StringTable.CachedText152();
        public static string Y => App.Localization.StringTable.CachedText153();
        public static class Z08
        {
            /// <summary>
            /// Nested constants give bare names; for example, Z08.Cancelled yields Cancelled.
            /// </summary>
            public const string Aggregator89 = nameof(Aggregator89);
            public const string Cancelled = nameof(Cancelled);
            public const string ShouldBeP90 = nameof(ShouldBeP90);
        }
        public static string Z1 => App.Localization.StringTable.CachedText154();
        public static string Z2 => App.Localization.StringTable.CachedText333();
    }
}
