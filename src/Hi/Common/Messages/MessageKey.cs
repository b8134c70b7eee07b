namespace Hi.Common.Messages;

/// <summary>
/// Message ids; name-derived placeholders.
/// </summary>
public static class MessageKey
{
    public static string filterGuardAlienRunnerReentryAborted_EN_JP() => nameof(filterGuardAlienRunnerReentryAborted_EN_JP);
}
