namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CommonPropertyName
    {
        public const string CyclIndex = nameof(CyclIndex);
        public const string Cycls = nameof(Cycls);
        public const string MachiningCycle = nameof(MachiningCycle);
        public const string Macro = nameof(Macro);
        public const string MirroredAxes = nameof(MirroredAxes);
        public const string NumericParams = nameof(NumericParams);
        public const string Title = nameof(Title);
        public const string UnparsedFloatTags = nameof(UnparsedFloatTags);
        public static string UnparsedText => App.Localization.StringTable.CachedText307();
    }
}
