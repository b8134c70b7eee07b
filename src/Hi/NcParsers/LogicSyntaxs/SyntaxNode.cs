namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SyntaxNode
    {
        public const string Flags = nameof(Flags);
        public const string SpindleDir = nameof(SpindleDir);
        public const string SpindleSpeed = nameof(SpindleSpeed);
    }
}
