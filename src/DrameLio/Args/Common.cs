namespace DrameLio.Args
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Common
    {
        public const string A_a = nameof(A_a);
        public const string B_b = nameof(B_b);
        public const string C__YA = nameof(C__YA);
        public const string C__ZB = nameof(C__ZB);
        public const string C_k = nameof(C_k);
    }
}
