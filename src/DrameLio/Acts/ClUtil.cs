namespace DrameLio.Acts
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ClUtil
    {
        public const string DispNumberFormat = nameof(DispNumberFormat);
    }
}
