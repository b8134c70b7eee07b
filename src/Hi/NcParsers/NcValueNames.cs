namespace Hi.NcParsers
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcValueNames
    {
        public const string AbcXyz = nameof(AbcXyz);
        public const string Initialize = nameof(Initialize);
        public const string InitialState = nameof(InitialState);
        public const string Preparation = nameof(Preparation);
        public const string ResumeBegin = nameof(ResumeBegin);
        public const string Resumed = nameof(Resumed);
    }
}
