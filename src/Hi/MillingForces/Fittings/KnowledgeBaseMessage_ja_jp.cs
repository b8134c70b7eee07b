namespace Hi.MillingForces.Fittings
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class KnowledgeBaseMessage_ja_jp
    {
        public const string WarnReadNewerVersion_label = nameof(WarnReadNewerVersion_label);
        public const string WarnReadOldVersion_label = nameof(WarnReadOldVersion_label);
    }
}
