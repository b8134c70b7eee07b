namespace Hi.NcParsers.NcWriteback
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class JsonConst
    {
        public const string SectionSourceRef = nameof(SectionSourceRef);
        public const string SentenceFileIndex = nameof(SentenceFileIndex);
        public const string SentenceIndex = nameof(SentenceIndex);
        public const string SentenceLineIndex = nameof(SentenceLineIndex);
    }
}
