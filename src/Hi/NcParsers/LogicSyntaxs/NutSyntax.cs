namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NutSyntax
    {
        public const string NodeQHole = nameof(NodeQHole);
        public const string NodeXHole = nameof(NodeXHole);
        public const string NodeYHole = nameof(NodeYHole);
        public const string NodeZHole = nameof(NodeZHole);
    }
}
