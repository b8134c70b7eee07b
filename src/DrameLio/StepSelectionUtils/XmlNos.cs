namespace DrameLio.StepSelectionUtils
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class XmlNos
    {
        public const string Xn = nameof(Xn);
    }
}
