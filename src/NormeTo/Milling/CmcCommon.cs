namespace NormeTo.Milling
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CmcCommon
    {
        public const string KeyBranch = nameof(KeyBranch);
    }
}
