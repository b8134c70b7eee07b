namespace Hi.NcParsers.EvaluationSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class LinearizationStatic
    {
        public const string ConfigurationError = nameof(ConfigurationError);
        public const string UnsupportedCase = nameof(UnsupportedCase);
    }
}
