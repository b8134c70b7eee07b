namespace Hi.NcParsers.Syntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class TransformationExpressionContract
    {
        public const string Chain = nameof(Chain);
        public const string ClLinearMcMotionSemantic = nameof(ClLinearMcMotionSemantic);
        public const string ClLinearMcMotionSemanticXName = nameof(ClLinearMcMotionSemanticXName);
        public const string Height = nameof(Height);
        public const string LinearAxis = nameof(LinearAxis);
        public const string McX = nameof(McX);
        public const string McY = nameof(McY);
        public const string McZ = nameof(McZ);
        public const string Rapid = nameof(Rapid);
        public const string ToolHeightCompensation = nameof(ToolHeightCompensation);
    }
}
