namespace DrameLio.Xyzabc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ReflectedXyzabcChain_XyzabcStrucCollection
    {
        public static class Instance
        {
            public const string ReflectedXyzabcChain = nameof(ReflectedXyzabcChain);
        }
    }
}
