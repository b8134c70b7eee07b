namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SituFlag
    {
        public const string arr_ = nameof(arr_);
        public const string AxisDistanceModes_ = nameof(AxisDistanceModes_);
        public const string bO_ = nameof(bO_);
        public const string handyProgramXyz = nameof(handyProgramXyz);
        public const string ifM_ = Hi.NcParsers.Syntaxs.TransformationUtil.KindStatic;
        public const string IIC_ = nameof(IIC_);
        public const string IO_ = nameof(IO_);
        public const string Multiline_ = nameof(Multiline_);
        public const string TO_ = nameof(TO_);
        public const string ToolHeightCompensation = nameof(ToolHeightCompensation);
    }
}
