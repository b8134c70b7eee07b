/*
 * Nested groups of key names for CL records, arcs, frames, timing, tooling and XSI types. Most
 * values are properties that look up StringTable on every read rather than constants. EDefTimeKey
 * and XNames hold compile-time nameof constants equal to their member names, and the tooling keys
 * and the Tooling scope give the names of NcAddress.E members as text.
 */
namespace DrameLio
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class C
    {
        public static class Cr
        {
            public static class EClMcArcKey
            {
                /// <summary>
                /// Each read calls the table, so the value follows whatever the table holds at that
                /// moment.
                /// </summary>
                public static string CenterX => App.Localization.StringTable.WI();
                public static string CenterY => App.Localization.StringTable.Wi();
                public static string CenterZ => App.Localization.StringTable.WJ();
                public static string Direction => App.Localization.StringTable.WL();
                public static string NormalX => App.Localization.StringTable.Wj();
                public static string NormalY => App.Localization.StringTable.WK();
                public static string NormalZ => App.Localization.StringTable.Wk();
            }
            public static class EClXyzoKey
            {
                public static string XAxisNormalX => App.Localization.StringTable.CachedText329();
                public static string XAxisNormalY => App.Localization.StringTable.CachedText330();
                public static string XAxisNormalZ => App.Localization.StringTable.CachedText331();
                /// <summary>
                /// These three read the same table entries as axis names used in the host's
                /// built-in machine chain.
                /// </summary>
                public static string XAxisPoint => App.Localization.StringTable.CachedText152();
                public static string YAxisPoint => App.Localization.StringTable.CachedText153();
                public static string ZAxisPoint => App.Localization.StringTable.CachedText154();
            }
            public static class EDefTimeKey
            {
                public const string MachiningTime = nameof(MachiningTime);
            }
            public static class EMoveTypeKey
            {
                public static string IsRapid => App.Localization.StringTable.ET();
            }
            public static class EScope
            {
                public static string ClMcArc => App.Localization.StringTable.VN();
                /// <summary>
                /// Reads the same table entry as one of the keys ModalCarrySyntax tracks in the
                /// CLSF runner.
                /// </summary>
                public static string ClXyzo => App.Localization.StringTable.CachedText214();
                public static string DefTime => App.Localization.StringTable.CachedText201();
                public static string McCl => App.Localization.StringTable.CachedText294();
                /// <summary>
                /// An enum's ToString gives its member name, so this reads "_Tool".
                /// </summary>
                public static string Tooling => Hi.NcParsers.NcAddress.E._Tool.ToString();
            }
            public static class EToolingKey
            {
                /// <summary>
                /// IsChange reads "IsInitialized" and ToolId reads "Tool", the NcAddress.E member
                /// names.
                /// </summary>
                public static string IsChange => Hi.NcParsers.NcAddress.E.IsInitialized.ToString();
                public static string ToolId => Hi.NcParsers.NcAddress.E.Tool.ToString();
            }
            public static class EXsiType
            {
                public static string ClMc => App.Localization.StringTable.EW();
                public static string ClMcArc => App.Localization.StringTable.CachedString829();
                public static string ClMcRapid => App.Localization.StringTable.Et();
            }
            public static class EXsiTypeKey
            {
                public static string XsiType => App.Localization.StringTable.CachedText295();
            }
        }
        public static class XNames
        {
            /// <summary>
            /// Compile-time constants, so they can serve in switch cases and attributes.
            /// </summary>
            public const string ClMc = nameof(ClMc);
            public const string ClMcArc = nameof(ClMcArc);
            public const string CsvTiming = nameof(CsvTiming);
            public const string CsvTooling = nameof(CsvTooling);
        }
    }
}
