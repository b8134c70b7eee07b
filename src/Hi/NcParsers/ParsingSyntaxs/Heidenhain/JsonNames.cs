/*
 * Names used as keys by the Heidenhain syntaxes; the constant ones are aliased elsewhere.
 */
namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class JsonNames
    {
        /// <summary>
        /// CommonPropertyName.Title and CyclDefSyntax.NameTitle alias this constant, so changing it
        /// changes those keys too.
        /// </summary>
        public const string CycleLabel = nameof(CycleLabel);
        public const string CycloBare = nameof(CycloBare);
        public const string CycloPAT = nameof(CycloPAT);
        public const string CycloPOS = nameof(CycloPOS);
        public const string ParamsAdapter = nameof(ParamsAdapter);
        /// <summary>
        /// Read from the localization table on each access, so unlike its neighbours it cannot back
        /// a const.
        /// </summary>
        public static string UnparsedText => App.Localization.StringTable.CachedText307();
        public const string XInc = nameof(XInc);
        public const string YInc = nameof(YInc);
        public const string ZInc = nameof(ZInc);
    }
}
