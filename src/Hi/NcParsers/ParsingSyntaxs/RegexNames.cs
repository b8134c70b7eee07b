namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class RegexNames
    {
        public const string AllowTrailingDecimalNumbers = nameof(AllowTrailingDecimalNumbers);
        public const string Content = nameof(Content);
        public const string DoNotGroupAssignment = nameof(DoNotGroupAssignment);
        public const string GroupClose = nameof(GroupClose);
        public const string GroupOpen = nameof(GroupOpen);
        public const string NumsAlongWithLongDotOrShortDot = nameof(NumsAlongWithLongDotOrShortDot);
        public const string OnlyIntegerValueationNumbers = nameof(OnlyIntegerValueationNumbers);
        public const string OnlyLine = nameof(OnlyLine);
        public const string RhsLead = nameof(RhsLead);
        public const string TagSLASH = nameof(TagSLASH);
    }
}
