namespace Hi.NcParsers.Semantics
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class LogicSyntaxContract
    {
        public const string TransformSemantic = nameof(TransformSemantic);
        public const string Type = nameof(Type);
    }
}
