namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, but TO_/bO_/IO_ are the G43/G44/G49 flags as the flag syntaxes record them.</summary>
    public static class SituFlag
    {
        public const string arr_ = nameof(arr_);
        public const string AxisDistanceModes_ = nameof(AxisDistanceModes_);
        public static string bO_ => App.Localization.StringTable.CachedText358();
        public const string handyProgramXyz = nameof(handyProgramXyz);
        public const string ifM_ = Hi.NcParsers.Syntaxs.TransformationUtil.KindStatic;
        public const string IIC_ = nameof(IIC_);
        public static string IO_ => FlagTakeUtil.G("49");
        public const string Multiline_ = nameof(Multiline_);
        public static string TO_ => App.Localization.StringTable.CachedText357();
        public const string ToolHeightCompensation = nameof(ToolHeightCompensation);
    }
}
