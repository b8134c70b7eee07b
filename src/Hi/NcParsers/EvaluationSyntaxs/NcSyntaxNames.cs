namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcSyntaxNames
    {
        public const string Condition = nameof(Condition);
        public const string ConditionResult = nameof(ConditionResult);
        public const string Destination = nameof(Destination);
        public const string Goto = nameof(Goto);
        public const string Linked = nameof(Linked);
        public const string ResolutionState = nameof(ResolutionState);
        public const string Serial = nameof(Serial);
    }
}
