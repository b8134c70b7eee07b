namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CallStackNames
    {
        public const string CallStack = nameof(CallStack);
        public const string Frames = nameof(Frames);
        public const string Sub = nameof(Sub);
    }
}
