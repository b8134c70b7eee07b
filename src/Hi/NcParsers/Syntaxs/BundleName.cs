namespace Hi.NcParsers.Syntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class BundleName
    {
        public const string EvaluationPhase = nameof(EvaluationPhase);
        public const string InspectionPhase = nameof(InspectionPhase);
        public const string LogicalPhase = nameof(LogicalPhase);
        public const string ParsingPhase = nameof(ParsingPhase);
        public const string PostLogicEffectPhase = nameof(PostLogicEffectPhase);
    }
}
