namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is the key under which the call words write it.</summary>
    public static class SystemWordNames
    {
        public const string CALLED_TIMES = Syntaxs.FanucSyntaxUtil.CountParam;
        public const string PROGRAM_NO = Syntaxs.FanucSyntaxUtil.ProgramParam;
    }
}
