namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CommonSchema
    {
        public const string Segmenter = nameof(Segmenter);
        public const string SyntaxPieceLayer = nameof(SyntaxPieceLayer);
    }
}
