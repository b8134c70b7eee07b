/*
 * Keys and tokens the CLSF syntaxes read and write. Most are nameof constants equal to their
 * member names. Direction is the name of NcAddress.E.SpindleDirection, while Speed and Spindle are
 * looked up in StringTable on every read.
 */
namespace DrameLio.ClsfParsers
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Common
    {
        public const string ConfigurationObjectKey = nameof(ConfigurationObjectKey);
        public const string CounterClockWise = nameof(CounterClockWise);
        public const string CutPos = nameof(CutPos);
        public static string Direction => Hi.NcParsers.NcAddress.E.SpindleDirection.ToString();
        public const string Fsd = nameof(Fsd);
        public const string GotoS = nameof(GotoS);
        public const string GotoS_SC = nameof(GotoS_SC);
        public const string Helix = nameof(Helix);
        public const string Kind = nameof(Kind);
        public const string M5 = nameof(M5);
        public const string Mch00Issue326651982ActualKey = nameof(Mch00Issue326651982ActualKey);
        public const string NormalX = nameof(NormalX);
        public const string NormalY = nameof(NormalY);
        public const string OriginX_mm = nameof(OriginX_mm);
        public const string OriginY_mm = nameof(OriginY_mm);
        public const string OriginZ_mm = nameof(OriginZ_mm);
        public const string Point = nameof(Point);
        public const string Record = nameof(Record);
        public static string Speed => App.Localization.StringTable.Eo();
        public static string Spindle => App.Localization.StringTable.CachedText218();
        public const string Star = nameof(Star);
        /// <summary>
        /// RecordToToolLoadSyntax compares a record's first command word with ToolData and
        /// ToolLoad, ignoring case, to tell definition records from tool calls.
        /// </summary>
        public const string ToolData = nameof(ToolData);
        public const string ToolLoad = nameof(ToolLoad);
        public const string ToolPath = nameof(ToolPath);
        public const string ValidationObjectKey = nameof(ValidationObjectKey);
        public const string X_mm = nameof(X_mm);
        public const string XWord = nameof(XWord);
        public const string Y_mm = nameof(Y_mm);
        public const string YWord = nameof(YWord);
        public const string Z_mm = nameof(Z_mm);
        public const string ZWord = nameof(ZWord);
    }
}
