namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class AttributeName
    {
        public const string AllowDecimal = nameof(AllowDecimal);
        public const string CategoryPath = nameof(CategoryPath);
        public const string IdentPattern = nameof(IdentPattern);
        public const string Item = nameof(Item);
        public const string Names = nameof(Names);
        public const string RhsDialect = nameof(RhsDialect);
        public const string TerminateWords = nameof(TerminateWords);
    }
}
