namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Keyword_Json
    {
        public static class Auxiliary
        {
            public const string BoreDiameter = nameof(BoreDiameter);
            public const string ShiftX = nameof(ShiftX);
            public const string ShiftZ = nameof(ShiftZ);
            public const string TapPitch = nameof(TapPitch);
        }
        public const string CannedCycle = nameof(CannedCycle);
        public const string G85 = nameof(G85);
        public const string G86 = nameof(G86);
        public const string G87 = nameof(G87);
        public const string G89 = nameof(G89);
        public static class MacroCallModal
        {
            public const string UserRead = nameof(UserRead);
        }
        public const string Q = nameof(Q);
        public const string X = nameof(X);
        public const string Y = nameof(Y);
        public static class Z08
        {
            public const string Aggregator89 = nameof(Aggregator89);
            public const string Cancelled = nameof(Cancelled);
            public const string ShouldBeP90 = nameof(ShouldBeP90);
        }
        public const string Z1 = nameof(Z1);
        public const string Z2 = nameof(Z2);
    }
}
