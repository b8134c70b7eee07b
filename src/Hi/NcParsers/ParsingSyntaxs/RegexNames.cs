namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>
    /// Regex pieces of the numbered-flag and named-assignment patterns: group 1 is the code or name,
    /// group 2 the digits or the value.
    /// </summary>
    public static class RegexNames
    {
        /// <summary>An optional decimal part (G43.4), not followed by more digits.</summary>
        public const string AllowTrailingDecimalNumbers = @"(?:\.\d+)?(?![\d.])";
        public const string Content = ".*";
        /// <summary>Closes the name group and takes the equals sign.</summary>
        public const string DoNotGroupAssignment = ")";
        public const string GroupClose = ")";
        public const string GroupOpen = "(";
        /// <summary>Closes the code group and takes the digits as group 2.</summary>
        public const string NumsAlongWithLongDotOrShortDot = @")(\d+)";
        public const string OnlyIntegerValueationNumbers = @"(?![\d.])";
        public const string OnlyLine = "$";
        public const string RhsLead = @"\s*=\s*";
        /// <summary>Opens the code (or name) group.</summary>
        public const string TagSLASH = "(";
    }
}
