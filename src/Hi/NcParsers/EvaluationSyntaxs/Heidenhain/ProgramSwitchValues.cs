namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ProgramSwitchValues
    {
        public const string NextProgram = nameof(NextProgram);
    }
}
