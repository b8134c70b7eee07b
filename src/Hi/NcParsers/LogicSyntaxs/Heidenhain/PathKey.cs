namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class PathKey
    {
        public const string HeidenhainRtcpSyntax = nameof(HeidenhainRtcpSyntax);
        public const string SpecialWarningFIsNumeric = nameof(SpecialWarningFIsNumeric);
        public const string UnsupportedWarning = nameof(UnsupportedWarning);
    }
}
