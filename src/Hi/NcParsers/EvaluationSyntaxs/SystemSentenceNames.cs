namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class SystemSentenceNames
    {
        public const string DEPENDENCY = nameof(DEPENDENCY);
        public const string FileIndexCounter = nameof(FileIndexCounter);
        public static string HEAD_SENTENCE_LABEL_PROBE => App.Localization.StringTable.CachedText341();
        public const string PROBE_DIRECTOR_ATTR__MAIN_PROJECT_FOLDER = nameof(PROBE_DIRECTOR_ATTR__MAIN_PROJECT_FOLDER);
    }
}
