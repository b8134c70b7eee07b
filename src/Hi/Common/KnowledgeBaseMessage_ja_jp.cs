namespace Hi.Common;

/// <summary>
/// Message ids of the knowledge base; name-derived placeholders.
/// </summary>
public static class KnowledgeBaseMessage_ja_jp
{
    public static string WarnReadOldVersion_label => nameof(WarnReadOldVersion_label);
    public static string WarnReadNewerVersion_label => nameof(WarnReadNewerVersion_label);
}
