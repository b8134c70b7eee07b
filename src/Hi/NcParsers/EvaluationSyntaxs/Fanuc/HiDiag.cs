namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class HiDiag
    {
        public const string FanucModalMacro = nameof(FanucModalMacro);
    }
}
