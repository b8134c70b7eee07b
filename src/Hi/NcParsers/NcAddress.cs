namespace Hi.NcParsers
{
    /// <summary>Key and element names of the older semantics; each name is a placeholder naming its member.</summary>
    public static class NcAddress
    {
        public enum E
        {
            IsInitialized,
            PhraseJsonEntries,
            SpindleDirection,
            SpindleSpeedSemantic,
            SpindleSpeed_rpm,
            Tool,
            _StrokeLimitCheckSemantic,
            _Tool,
            _ToolChangeSemantic,
            _ToolingSemantic,
        }
    }
}
