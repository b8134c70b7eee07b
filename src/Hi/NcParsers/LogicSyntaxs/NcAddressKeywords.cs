namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcAddressKeywords
    {
        public const string A = nameof(A);
        public const string B = nameof(B);
        public const string C = nameof(C);
        public const string G = nameof(G);
        public const string Q = nameof(Q);
        public const string R = nameof(R);
        public const string X = nameof(X);
        public const string Y = nameof(Y);
        public const string Z = nameof(Z);
    }
}
