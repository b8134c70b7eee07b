namespace Hi.Common.Messages;

/// <summary>
/// A progress notification; built by the Progress helpers of <see cref="MessageUtil"/>.
/// </summary>
public class ProgressMessage : MessageItem, IProgressMessage
{
    public ProgressMessage(Category category, string? id, string? notification, object? detail = null)
        : base(Severity.None, category, id, notification, detail) { }

    public ProgressMessage(Category category, string? id, FormattableString notification, object? detail = null)
        : base(Severity.None, category, id, notification, detail) { }
}
