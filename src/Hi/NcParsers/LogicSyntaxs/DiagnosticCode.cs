namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class DiagnosticCode
    {
        public const string Unknown = nameof(Unknown);
    }
}
