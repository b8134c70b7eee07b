namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CNDBParsingCategoryName
    {
        public const string NamedAssignmentVariables = nameof(NamedAssignmentVariables);
    }
}
