namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class MppSituFlag
    {
        public const string ForignProgramXyz = nameof(ForignProgramXyz);
        public const string G17_ = nameof(G17_);
        public const string G18_ = nameof(G18_);
        public const string IC_ = nameof(IC_);
        public const string SoperateSolo_ = nameof(SoperateSolo_);
    }
}
