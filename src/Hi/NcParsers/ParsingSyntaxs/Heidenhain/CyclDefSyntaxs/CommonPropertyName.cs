namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or the key its data is written or read under elsewhere.</summary>
    public static class CommonPropertyName
    {
        public const string CyclIndex = HeiParsingSyntaxsStaticHelper.CycleDefine;
        public const string Cycls = nameof(Cycls);
        public const string MachiningCycle = nameof(MachiningCycle);
        public static string Macro => App.Localization.StringTable.CachedText293();
        public const string MirroredAxes = nameof(MirroredAxes);
        public static string NumericParams => App.Localization.StringTable.CachedText332();
        public const string Title = JsonNames.CycleLabel;
        public static string UnparsedFloatTags => XmlNames.LocalVariablesKey;
        public static string UnparsedText => App.Localization.StringTable.CachedText307();
    }
}
