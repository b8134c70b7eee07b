/*
 * Holds one reported message as read-only values and serves them through the IMessage get methods.
 * The string constructor leaves Format and Args null. The FormattableString constructor chains to
 * it with the text formatted in the invariant culture, then keeps the format and its arguments so
 * the text can be rebuilt.
 */
namespace Hi.Common.Messages;

/// <summary>
/// A plain message; <see cref="MessageUtil"/> reports these.
/// </summary>
public class MessageItem : IMessage
{
    public Severity Severity { get; }
    public Category Category { get; }
    public string? Id { get; }
    public string? Notification { get; }
    public object? Detail { get; }
    public string? Format { get; }
    public object[]? Args { get; }

    public MessageItem(Severity severity, Category category, string? id, string? notification, object? detail = null)
        => (Severity, Category, Id, Notification, Detail) = (severity, category, id, notification, detail);

    /// <summary>The text is formatted with the invariant culture; the format and arguments are kept.</summary>
    public MessageItem(Severity severity, Category category, string? id, FormattableString notification, object? detail = null)
        : this(severity, category, id, FormattableString.Invariant(notification), detail)
        => (Format, Args) = (notification.Format, notification.GetArguments());

    public Severity GetSeverity() => Severity;
    public Category GetCategory() => Category;
    public string? GetId() => Id;
    public string? GetNotification() => Notification;
    public object? GetDetail() => Detail;
    public string? GetFormat() => Format;
    public object[]? GetArgs() => Args;

    /// <summary>
    /// A null Id or Notification prints as empty text, for example "System Error : lost".
    /// </summary>
    public override string ToString() => $"{Category} {Severity} {Id}: {Notification}";
}
