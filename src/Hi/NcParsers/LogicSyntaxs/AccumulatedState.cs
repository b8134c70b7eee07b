namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class AccumulatedState
    {
        public static string SpindleSpeedSyntax => App.Localization.StringTable.CachedText218();
        public const string SyntaxMode = nameof(SyntaxMode);
        public const string TiltTransformSyntax = nameof(TiltTransformSyntax);
    }
}
