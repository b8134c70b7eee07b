namespace Hi.Common.Messages;

/// <summary>
/// Tags of session messages (error, failure, information, warning); name-derived placeholders.
/// </summary>
public static class SessionMessageTags
{
    public const string E = nameof(E);
    public const string F = nameof(F);
    public const string I = nameof(I);
    public const string W = nameof(W);
}
