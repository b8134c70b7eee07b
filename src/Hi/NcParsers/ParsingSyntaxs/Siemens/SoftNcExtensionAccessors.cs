namespace Hi.NcParsers.ParsingSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class SoftNcExtensionAccessors
    {
        public const string Count = nameof(Count);
        public static string ExternalText => SoftNcUtil.UnparsedTextPath;
        public const string Interval = nameof(Interval);
        public const string Key = nameof(Key);
        public const string MessageMsg = nameof(MessageMsg);
        public const string Name = nameof(Name);
        public const string NotExecute = nameof(NotExecute);
        public const string ProcedureCall = nameof(ProcedureCall);
        public const string QuotedStatement = nameof(QuotedStatement);
        public const string RegexMsg = nameof(RegexMsg);
        public const string RegexProc = nameof(RegexProc);
        public const string RegexRepeat = nameof(RegexRepeat);
        public const string RegexTransName = nameof(RegexTransName);
        public const string RepeatParam = nameof(RepeatParam);
        public const string Text = nameof(Text);
        public const string ToolCall = nameof(ToolCall);
        public const string ValueName = nameof(ValueName);
    }
}
