namespace Hi.NcParsers.EvaluationSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SystemSentenceNames
    {
        public const string DEPENDENCY = nameof(DEPENDENCY);
        public const string FileIndexCounter = nameof(FileIndexCounter);
        public const string HEAD_SENTENCE_LABEL_PROBE = nameof(HEAD_SENTENCE_LABEL_PROBE);
        public const string PROBE_DIRECTOR_ATTR__MAIN_PROJECT_FOLDER = nameof(PROBE_DIRECTOR_ATTR__MAIN_PROJECT_FOLDER);
    }
}
