namespace DrameLio.Xyzabc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Labels
    {
        public const string GeneralMechanismFileRef = nameof(GeneralMechanismFileRef);
    }
}
