namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class FanucEvaluationSettingNames
    {
        public const string LabelJumpMaxIterationsPerLabel = nameof(LabelJumpMaxIterationsPerLabel);
    }
}
