/*
 * Holds one immutable diagnostic: its severity, category, id, final text, an optional detail and
 * an optional composite format with its arguments, plus an optional link to the program sentence
 * it concerns. The Get methods hand out the same stored values through the message and sentence
 * interfaces. ToString builds a one-line description, and when a sentence is linked it adds a
 * location made of the sentence index and, if the sentence knows its source line, the file path
 * and a one-based line number.
 */
using System;
using App.Localization;
using Hi.Common.Messages;

namespace Hi.NcParsers;

/// <summary>
/// A diagnostic raised during NC parsing or analysis, optionally bound to a sentence.
/// </summary>
public class NcDiagnostic : IMessage, ISentenceCarrier, IGetSentence, ISentenceIndexed
{
    /// <summary>
    /// Gets the severity.
    /// </summary>
    public Severity Severity { get; }

    /// <summary>
    /// Gets the category.
    /// </summary>
    public Category Category { get; }

    /// <summary>
    /// Gets the diagnostic id.
    /// </summary>
    public string? Id { get; }

    /// <summary>
    /// Gets the formatted notification text.
    /// </summary>
    public string? Notification { get; }

    /// <summary>
    /// Gets the optional detail object.
    /// </summary>
    public object? Detail { get; }

    /// <summary>
    /// Gets the composite format of the notification, if any.
    /// </summary>
    public string? Format { get; }

    /// <summary>
    /// Gets the format arguments of the notification, if any.
    /// </summary>
    public object[]? Args { get; }

    /// <summary>
    /// Gets the sentence carrier the diagnostic refers to, if any.
    /// </summary>
    public ISentenceCarrier? SentenceCarrier { get; }

    /// <summary>
    /// Initializes a new instance with a plain notification.
    /// </summary>
    public NcDiagnostic(Severity severity, Category category, string? id, string? notification, object? detail = null, ISentenceCarrier? sentenceCarrier = null)
    {
        // Every constructor chains to this one, so Format and Args stay null for a diagnostic
        // built from plain text only.
        Severity = severity;
        Category = category;
        Id = id;
        Notification = notification;
        Detail = detail;
        SentenceCarrier = sentenceCarrier;
    }

    /// <summary>
    /// Initializes a new instance with an interpolated notification, formatted with the invariant culture.
    /// </summary>
    public NcDiagnostic(Severity severity, Category category, string? id, FormattableString notification, object? detail = null, ISentenceCarrier? sentenceCarrier = null)
        : this(severity, category, id, FormattableString.Invariant(notification), detail, sentenceCarrier)
    {
        // By this point the chained constructor has already stored the invariant-culture text.
        // Keeping the raw format and arguments as well lets a consumer render the text again in
        // another way. For example, $"X={x}" with x = 1.5 gives Notification "X=1.5", Format
        // "X={0}" and Args [1.5].
        Format = notification.Format;
        Args = notification.GetArguments();
    }

    /// <summary>
    /// Initializes a new instance with a notification and its format and arguments.
    /// </summary>
    public NcDiagnostic(Severity severity, Category category, string? id, string? notification, string? format, object[]? args, object? detail = null, ISentenceCarrier? sentenceCarrier = null)
        : this(severity, category, id, notification, detail, sentenceCarrier)
    {
        // Nothing here checks that notification matches format and args, so the caller has to keep
        // the three consistent.
        Format = format;
        Args = args;
    }

    /// <inheritdoc />
    public Severity GetSeverity() => Severity;

    /// <inheritdoc />
    public Category GetCategory() => Category;

    /// <inheritdoc />
    public string? GetId() => Id;

    /// <inheritdoc />
    public string? GetNotification() => Notification;

    /// <inheritdoc />
    public object? GetDetail() => Detail;

    /// <inheritdoc />
    public string? GetFormat() => Format;

    /// <inheritdoc />
    public object[]? GetArgs() => Args;

    /// <summary>
    /// Gets the sentence index, or -1 when no sentence is bound.
    /// </summary>
    public int SentenceIndex => SentenceCarrier?.SentenceIndex ?? -1;

    /// <inheritdoc />
    public Sentence? GetSentence() => SentenceCarrier?.GetSentence();

    /// <inheritdoc />
    public override string ToString()
    {
        // With no carrier there is no location segment: the category, severity, id and
        // notification are joined by separator strings taken from StringTable.
        if (SentenceCarrier == null)
            return $"{StringTable.GetString677()}{Category}{StringTable.GetString489()}{Severity}{StringTable.CachedString2770()}{Id}{StringTable.GetString531()}{Notification}";

        // The sentence can be missing or can lack an indexed file line, and in both cases the
        // location falls back to the sentence index alone.
        var line = SentenceCarrier.GetSentence()?.FirstIndexedFileLine;
        string location = line is null
            ? $"{StringTable.CachedString2985()}{SentenceCarrier.SentenceIndex}{StringTable.CachedText110()}"
            : $"{StringTable.CachedString2985()}{SentenceCarrier.SentenceIndex}{StringTable.CachedString2770()}{line.FilePath}{StringTable.GetString1249()}{line.LineIndex + 1}";
        // This uses the same layout as the no-carrier case, with the location inserted between the
        // id and the notification.
        return $"{StringTable.GetString677()}{Category}{StringTable.GetString489()}{Severity}{StringTable.CachedString2770()}{Id}{location}{StringTable.GetString531()}{Notification}";
    }
}
