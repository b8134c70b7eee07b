namespace Hi.Mappings
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Strings
    {
        public const string FileSectionTypeIsNotSupportedError = nameof(FileSectionTypeIsNotSupportedError);
        public const string ToTimecodeIsNullError = nameof(ToTimecodeIsNullError);
    }
}
