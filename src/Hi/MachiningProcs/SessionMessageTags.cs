namespace Hi.MachiningProcs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SessionMessageTags
    {
        public const string E = nameof(E);
        public const string F = nameof(F);
        public const string I = nameof(I);
        public const string W = nameof(W);
    }
}
