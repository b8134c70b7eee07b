using Hi.Common.Messages;

namespace Hi.Common.PathUtils
{
    public static class PathRefusalUtil
    {
        /// <summary>Reports a refused path as a configuration error.</summary>
        public static void ReportPathRefusal(IProgress<IMessage> progress, PathRefusal refusal, string path)
            => progress.ConfigurationErrorFmt(nameof(PathRefusal), $"The path \"{path}\" is refused: {refusal}.");
    }
}
