namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class FanucGotoSyntaxNames
    {
        public const string LabelProbeSyntaxes = nameof(LabelProbeSyntaxes);
    }
}
