namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CallWord
    {
        public static class Constants
        {
            public const string ActionConstant = nameof(ActionConstant);
            public const string CycleCallAction = nameof(CycleCallAction);
            public const string CycleDefinitionAction = nameof(CycleDefinitionAction);
            public const string RepeatCountConstant = nameof(RepeatCountConstant);
            public const string TargetLabelConstant = nameof(TargetLabelConstant);
        }
    }
}
