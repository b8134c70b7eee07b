namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class DiagnosticMessages
    {
        public const string ToolOffset_InvalidRow = nameof(ToolOffset_InvalidRow);
        public const string ToolOffset_Service = nameof(ToolOffset_Service);
        public const string ToolOffset_ToolName = nameof(ToolOffset_ToolName);
    }
}
