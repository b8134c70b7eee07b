namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class FanucLegacySoftNcName
    {
        public const string MainIndex = nameof(MainIndex);
        public const string ReturnM99 = nameof(ReturnM99);
        public const string returnMain = nameof(returnMain);
    }
}
