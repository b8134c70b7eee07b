namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class AccumulatedState
    {
        public const string SpindleSpeedSyntax = nameof(SpindleSpeedSyntax);
        public const string SyntaxMode = nameof(SyntaxMode);
        public const string TiltTransformSyntax = nameof(TiltTransformSyntax);
    }
}
