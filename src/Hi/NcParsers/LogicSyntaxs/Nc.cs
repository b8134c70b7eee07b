/*
 * Key names for machine-state JSON: a few nameof constants, with the rest being properties that
 * read StringTable entries the logic syntaxes also use directly.
 */
namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class Nc
    {
        /// <summary>
        /// A, B and C use the same entries as the fallback rotary axes of McAbcSyntax.RotaryAxes.
        /// </summary>
        public static string A => App.Localization.StringTable.CachedText155();
        public static string B => App.Localization.StringTable.CachedText156();
        public static string C => App.Localization.StringTable.CachedText157();
        public const string CFor = nameof(CFor);
        public static string Forced => App.Localization.StringTable.PointFlagKey();
        public static string Machine => App.Localization.StringTable.CachedText294();
        public const string MachineState = nameof(MachineState);
        /// <summary>
        /// Mc is the same key as McAbcSyntax.McKey.
        /// </summary>
        public static string Mc => App.Localization.StringTable.EN();
        public static string NCSyntaxName => App.Localization.StringTable.MotionNameKey();
        public static string Parameters => App.Localization.StringTable.MotionKey();
        /// <summary>
        /// Through NcCommonKeywords.Program, Parsing matches the key of FlagTakeUtil.Parsing.
        /// </summary>
        public static string Parsing => NcCommonKeywords.Program;
        /// <summary>
        /// Parameters and PosParts match the motion section and its argument array, which
        /// McXyzSyntax maps through the transforms.
        /// </summary>
        public static string PosParts => App.Localization.StringTable.MotionArgsKey();
        public const string Speeds = nameof(Speeds);
        public static string Status => App.Localization.StringTable.CachedText295();
        public const string WordTurns = nameof(WordTurns);
        /// <summary>
        /// X, Y and Z match the machine XYZ keys written by McXyzSyntax and McAbcXyzFallbackSyntax.
        /// </summary>
        public static string X => App.Localization.StringTable.CachedText152();
        public const string XmlNamespace = nameof(XmlNamespace);
        public static string Xyz => App.Localization.StringTable.TargetXyzKey();
        public static string Y => App.Localization.StringTable.CachedText153();
        public static string Z => App.Localization.StringTable.CachedText154();
    }
}
