namespace Hi.NcParsers.Syntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SituationFlagEnum
    {
        public const string StandardOption = MazakSyntaxUtil.VarTag;
    }
}
