namespace Hi.NcParsers.Syntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written.</summary>
    public static class TransformationExpressionContract
    {
        public const string Chain = nameof(Chain);
        public static string ClLinearMcMotionSemantic => App.Localization.StringTable.GetString460();
        public const string ClLinearMcMotionSemanticXName = nameof(ClLinearMcMotionSemanticXName);
        public const string Height = nameof(Height);
        public const string LinearAxis = nameof(LinearAxis);
        public const string McX = nameof(McX);
        public const string McY = nameof(McY);
        public const string McZ = nameof(McZ);
        public static string Rapid => App.Localization.StringTable.GetString454();
        public const string ToolHeightCompensation = nameof(ToolHeightCompensation);
    }
}
