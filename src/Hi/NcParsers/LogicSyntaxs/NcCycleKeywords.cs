namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcCycleKeywords
    {
        public const string Arguments = nameof(Arguments);
        public const string I = nameof(I);
        public const string R = nameof(R);
    }
}
