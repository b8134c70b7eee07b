/*
 * Extension methods on a possibly null IProgress<IMessage>, each building one message with a fixed
 * severity and category and reporting it; with a null progress nothing is built or reported. Each
 * string form has a FormattableString twin with the Fmt suffix, which picks the MessageItem
 * constructor that formats in the invariant culture and keeps the format and arguments. The
 * Progress pair builds ProgressMessage, whose severity is None, rather than MessageItem. An
 * interpolated string passed to a non-Fmt method becomes a plain string formatted in the current
 * culture, so the choice of method matters.
 */
namespace Hi.Common.Messages;

/// <summary>
/// Reports messages of a fixed category and severity to an <see cref="IProgress{IMessage}"/>;
/// the Fmt forms keep the composite format and its arguments.
/// </summary>
public static class MessageUtil
{
    /// <summary>
    /// Error in the System category; the text becomes the notification as given, and a null id or
    /// detail is kept as null.
    /// </summary>
    public static void SystemError(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Error, Category.System, id, text, detail));
    /// <summary>
    /// Picks the FormattableString constructor: $"{x} mm" with x = 1.5 gives the text 1.5 mm in
    /// every culture, Format {0} mm and Args holding 1.5.
    /// </summary>
    public static void SystemErrorFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Error, Category.System, id, text, detail));
    /// <summary>
    /// Warning in the System category; like every method here it returns nothing, so the caller
    /// cannot tell whether progress was null.
    /// </summary>
    public static void SystemWarning(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Warning, Category.System, id, text, detail));
    public static void SystemWarningFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Warning, Category.System, id, text, detail));
    /// <summary>
    /// Builds a ProgressMessage instead of a MessageItem, so a receiver can pick progress out by
    /// IProgressMessage; its severity is fixed at None.
    /// </summary>
    public static void SystemProgress(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new ProgressMessage(Category.System, id, text, detail));
    public static void SystemProgressFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new ProgressMessage(Category.System, id, text, detail));
    /// <summary>
    /// Unlike the Progress pair this builds a plain MessageItem, so the message does not implement
    /// IProgressMessage.
    /// </summary>
    public static void SystemSuccess(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Success, Category.System, id, text, detail));
    public static void SystemSuccessFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Success, Category.System, id, text, detail));
    /// <summary>
    /// Severity None with a plain MessageItem: the same severity as SystemProgress but without the
    /// IProgressMessage mark.
    /// </summary>
    public static void SystemMessage(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.None, Category.System, id, text, detail));
    public static void SystemMessageFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.None, Category.System, id, text, detail));
    /// <summary>
    /// Configuration category; PathRefusalUtil reports refused paths through the Fmt form below,
    /// with the id PathRefusal.
    /// </summary>
    public static void ConfigurationError(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Error, Category.Configuration, id, text, detail));
    public static void ConfigurationErrorFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Error, Category.Configuration, id, text, detail));
    public static void ConfigurationWarning(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Warning, Category.Configuration, id, text, detail));
    public static void ConfigurationWarningFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Warning, Category.Configuration, id, text, detail));
    public static void ConfigurationMessage(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.None, Category.Configuration, id, text, detail));
    public static void ConfigurationMessageFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.None, Category.Configuration, id, text, detail));
    /// <summary>
    /// Validation has only Error and Warning forms, with no None-severity message.
    /// </summary>
    public static void ValidationError(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Error, Category.Validation, id, text, detail));
    public static void ValidationErrorFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Error, Category.Validation, id, text, detail));
    public static void ValidationWarning(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Warning, Category.Validation, id, text, detail));
    public static void ValidationWarningFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Warning, Category.Validation, id, text, detail));
    /// <summary>
    /// Unsupported category in Error, Warning and None forms, each with its Fmt twin.
    /// </summary>
    public static void UnsupportedError(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Error, Category.Unsupported, id, text, detail));
    public static void UnsupportedErrorFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Error, Category.Unsupported, id, text, detail));
    public static void UnsupportedWarning(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Warning, Category.Unsupported, id, text, detail));
    public static void UnsupportedWarningFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.Warning, Category.Unsupported, id, text, detail));
    public static void UnsupportedMessage(this IProgress<IMessage>? progress, string? id, string text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.None, Category.Unsupported, id, text, detail));
    /// <summary>
    /// Last of the pairs: Severity None in the Unsupported category, keeping the format and
    /// arguments.
    /// </summary>
    public static void UnsupportedMessageFmt(this IProgress<IMessage>? progress, string? id, FormattableString text, object? detail = null)
        => progress?.Report(new MessageItem(Severity.None, Category.Unsupported, id, text, detail));
}
