namespace TalvoVan
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CadDxf
    {
        public const string CommonGuidName = nameof(CommonGuidName);
    }
}
