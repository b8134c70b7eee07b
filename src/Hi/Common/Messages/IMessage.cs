namespace Hi.Common.Messages;

/// <summary>
/// A message reported through <see cref="IProgress{T}"/>: severity, category, id, text and detail.
/// </summary>
public interface IMessage
{
    Severity GetSeverity();
    Category GetCategory();
    string? GetId();
    string? GetNotification();
    object? GetDetail();
    /// <summary>Composite format of the notification, if any.</summary>
    string? GetFormat() => null;
    /// <summary>Arguments of <see cref="GetFormat"/>, if any.</summary>
    object[]? GetArgs() => null;
}
