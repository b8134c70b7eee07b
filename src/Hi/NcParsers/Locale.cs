namespace Hi.NcParsers
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Locale
    {
        public const string XFmt_Msg_Repeat1 = nameof(XFmt_Msg_Repeat1);
        public const string XFmt_Msg_Repeat2 = nameof(XFmt_Msg_Repeat2);
    }
}
