namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the flag under which the value is written (R: the G99 return-to-R mode).</summary>
    public static class NcCycleKeywords
    {
        public static string Arguments => App.Localization.StringTable.CachedText306();
        public const string I = nameof(I);
        public static string R => Keywords_G.G99;
    }
}
