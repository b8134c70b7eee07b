namespace DrameLio.Xyzabc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class GeneralMechanismNames
    {
        public const string GeneralXyzabcChain = nameof(GeneralXyzabcChain);
    }
}
