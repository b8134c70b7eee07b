/*
 * Records diagnostics in order, sends each recorded one to a shipping progress and raises an event
 * with its list index, while Clear empties the list and raises its own event. Many helper methods
 * only fix a severity and category, build an NcDiagnostic and pass it to Report. While a
 * repeat-fold session from BeginRepeatFold is open, any diagnostic whose (Id, Notification) pair
 * has already been seen is swallowed and only counted. Disposing the session then reports one
 * summary diagnostic for each pair seen at least twice, in first-seen order. AsMessageSink lets
 * code that only knows IMessage report through the same path.
 */
using System;
using System.Collections.Generic;
using Hi.Common;
using Hi.Common.Messages;

namespace Hi.NcParsers;

/// <summary>
/// Collects diagnostics during NC file parsing or analysis, forwarding each one to shipping progress and to the Diagnostics collection.
/// </summary>
public class NcDiagnosticProgress : IProgress<NcDiagnostic>
{
    /// <summary>
    /// Receives every diagnostic that gets recorded, but never the folded repeats. Report calls it
    /// with ?. so a null shipping progress is skipped.
    /// </summary>
    private IProgress<IMessage> MessageSink { get; }
    /// <summary>
    /// Holds the open fold session, or null when none is open. BeginRepeatFold sets it and the
    /// session's Dispose clears it, so at most one session is active at a time.
    /// </summary>
    private RepeatFold? repeatFold;

    /// <summary>
    /// Gets all diagnostics collected so far.
    /// </summary>
    public IReadOnlyList<NcDiagnostic> Diagnostics => diagnostics;

    /// <summary>
    /// Occurs when a diagnostic item is added. Passes the zero-based index and the item.
    /// </summary>
    public event Action<int, NcDiagnostic>? MessageAdded;

    /// <summary>
    /// Occurs when the diagnostics collection is cleared.
    /// </summary>
    public event Action? Cleared;

    /// <summary>
    /// Backing list that Diagnostics exposes directly, so readers see later additions and clears.
    /// </summary>
    private readonly List<NcDiagnostic> diagnostics = new List<NcDiagnostic>();

    /// <summary>
    /// Initializes a new instance of the <see cref="NcDiagnosticProgress"/> class.
    /// </summary>
    /// <param name="shippingProgress">The destination progress to report messages to.</param>
    public NcDiagnosticProgress(IProgress<IMessage> shippingProgress)
    {
        // There is no null check; a null sink is tolerated only because Report uses ?..
        MessageSink = shippingProgress;
    }

    /// <inheritdoc />
    public void Report(NcDiagnostic value)
    {
        // A folded repeat returns here before anything happens: it is not stored, not forwarded
        // and raises no event. The first occurrence of a key gets false back and is recorded
        // normally.
        if (repeatFold?.TryFold(value) == true) return;
        diagnostics.Add(value);
        // The index is taken right after the add, so it is the item's position even if a handler
        // reports more diagnostics later.
        var idx = diagnostics.Count - 1;
        // The shipping progress is called before MessageAdded handlers run.
        MessageSink?.Report(value);
        MessageAdded?.Invoke(idx, value);
    }

    /// <summary>
    /// Removes all collected diagnostics and notifies the <see cref="Cleared"/> event.
    /// </summary>
    public void Clear()
    {
        // Reset clears the counts but leaves the session open. After a Clear, a repeat of an
        // earlier key therefore counts as a new first occurrence and is recorded again.
        diagnostics.Clear();
        repeatFold?.Reset();
        Cleared?.Invoke();
    }

    /// <summary>
    /// Starts a folding session for repeat diagnostics. Same <c>(Id, Notification)</c> is counted; on dispose, a tail diagnostic is appended for each key with count &gt;= 2 (via <see cref="Report"/>). Returns a no-op disposable if a session is already active.
    /// </summary>
    /// <returns>The new fold session, or a no-op disposable.</returns>
    public IDisposable BeginRepeatFold()
    {
        // A nested call gets the shared no-op object, and disposing it does nothing. The outer
        // session keeps folding until its own Dispose runs.
        if (repeatFold != null)
            return NoOpFold.Instance;

        repeatFold = new RepeatFold(this);
        return repeatFold;
    }

    /// <summary>
    /// Returns an <see cref="IProgress{IMessage}"/> sink that pushes diagnostics through this instance.
    /// </summary>
    /// <param name="sentenceCarrier">The sentence carrier for the progress instance.</param>
    /// <returns>A <see cref="IProgress{IMessage}"/> that forwards incoming messages as <see cref="NcDiagnostic"/> entries.</returns>
    public IProgress<IMessage> AsMessageSink(ISentenceCarrier? sentenceCarrier = null) => new ActionProgress<IMessage>(d =>
        {
            // A message that is already an NcDiagnostic passes through unchanged and keeps its own
            // carrier. Only other IMessage types are rebuilt: all their fields are copied and the
            // sentenceCarrier given to AsMessageSink is attached. Every call creates a new
            // ActionProgress wrapper.
            Report(d as NcDiagnostic ?? new NcDiagnostic(d.GetSeverity(), d.GetCategory(), d.GetId(), d.GetNotification(),d.GetFormat(),d.GetArgs(),d.GetDetail(), sentenceCarrier));
        });

    /// <summary>
    /// Reports a <see cref="Severity.None"/>/<see cref="Category.System"/> diagnostic.
    /// </summary>
    public void SystemMessage(string? id, string text) => Report(new NcDiagnostic(Severity.None, Category.System, id, text));

    /// <summary>
    /// Reports a <see cref="Severity.None"/>/<see cref="Category.System"/> diagnostic with sentence context.
    /// </summary>
    public void SystemMessage(ISentenceCarrier sentenceCarrier, string? id, string text) => Report(new NcDiagnostic(Severity.None, Category.System, id, text, null, sentenceCarrier));

    /// <summary>
    /// Reports a <see cref="Severity.Error"/>/<see cref="Category.System"/> diagnostic.
    /// </summary>
    public void SystemError(string? id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.System, id, text, detail));

    /// <summary>
    /// Reports a <see cref="Severity.Error"/>/<see cref="Category.System"/> diagnostic with sentence context.
    /// </summary>
    public void SystemError(ISentenceCarrier sentenceCarrier, string? id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.System, id, text, detail, sentenceCarrier));

    /// <summary>
    /// Reports a <see cref="Severity.None"/>/<see cref="Category.System"/> diagnostic using string interpolation.
    /// </summary>
    public void SystemMessageFmt(string? id, FormattableString text) => Report(new NcDiagnostic(Severity.None, Category.System, id, text));

    /// <summary>
    /// Reports a <see cref="Severity.None"/>/<see cref="Category.System"/> diagnostic with sentence context using string interpolation.
    /// </summary>
    public void SystemMessageFmt(ISentenceCarrier sentenceCarrier, string? id, FormattableString text) => Report(new NcDiagnostic(Severity.None, Category.System, id, text, null, sentenceCarrier));

    /// <summary>
    /// Reports a <see cref="Severity.Error"/>/<see cref="Category.System"/> diagnostic using string interpolation.
    /// </summary>
    public void SystemErrorFmt(string? id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.System, id, text, detail));

    /// <summary>
    /// Reports a <see cref="Severity.Error"/>/<see cref="Category.System"/> diagnostic with sentence context using string interpolation.
    /// </summary>
    public void SystemErrorFmt(ISentenceCarrier sentenceCarrier, string? id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.System, id, text, detail, sentenceCarrier));

    // === Unsupported category ===

    public void UnsupportedMessage(string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.None, Category.Unsupported, id, text, detail));

    /// <summary>
    /// Each helper in these groups only chooses a severity and category and calls Report, so all of
    /// them are subject to repeat folding. The overloads that take a carrier attach it for the
    /// sentence index and location.
    /// </summary>
    public void UnsupportedMessage(ISentenceCarrier sentenceCarrier, string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.None, Category.Unsupported, id, text, detail, sentenceCarrier));

    public void UnsupportedWarning(string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Unsupported, id, text, detail));

    public void UnsupportedWarning(ISentenceCarrier sentenceCarrier, string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Unsupported, id, text, detail, sentenceCarrier));

    public void UnsupportedError(string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Unsupported, id, text, detail));

    public void UnsupportedError(ISentenceCarrier sentenceCarrier, string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Unsupported, id, text, detail, sentenceCarrier));

    public void UnsupportedMessageFmt(string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.None, Category.Unsupported, id, text, detail));

    public void UnsupportedMessageFmt(ISentenceCarrier sentenceCarrier, string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.None, Category.Unsupported, id, text, detail, sentenceCarrier));

    public void UnsupportedWarningFmt(string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Unsupported, id, text, detail));

    public void UnsupportedWarningFmt(ISentenceCarrier sentenceCarrier, string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Unsupported, id, text, detail, sentenceCarrier));

    public void UnsupportedErrorFmt(string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Unsupported, id, text, detail));

    public void UnsupportedErrorFmt(ISentenceCarrier sentenceCarrier, string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Unsupported, id, text, detail, sentenceCarrier));

    // === Validation category ===

    public void ValidationWarning(string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Validation, id, text, detail));

    /// <summary>
    /// The Validation group has helpers only for Warning and Error, with no Severity.None variant.
    /// </summary>
    public void ValidationWarning(ISentenceCarrier sentenceCarrier, string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Validation, id, text, detail, sentenceCarrier));

    public void ValidationError(string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Validation, id, text, detail));

    public void ValidationError(ISentenceCarrier sentenceCarrier, string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Validation, id, text, detail, sentenceCarrier));

    public void ValidationWarningFmt(string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Validation, id, text, detail));

    public void ValidationWarningFmt(ISentenceCarrier sentenceCarrier, string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Validation, id, text, detail, sentenceCarrier));

    public void ValidationErrorFmt(string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Validation, id, text, detail));

    public void ValidationErrorFmt(ISentenceCarrier sentenceCarrier, string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Validation, id, text, detail, sentenceCarrier));

    // === Configuration category ===

    public void ConfigurationMessage(string id, string text) => Report(new NcDiagnostic(Severity.None, Category.Configuration, id, text));

    /// <summary>
    /// Like the System message helpers, the Configuration message helpers accept no detail object.
    /// </summary>
    public void ConfigurationMessage(ISentenceCarrier sentenceCarrier, string id, string text) => Report(new NcDiagnostic(Severity.None, Category.Configuration, id, text, null, sentenceCarrier));

    public void ConfigurationWarning(string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Configuration, id, text, detail));

    public void ConfigurationWarning(ISentenceCarrier sentenceCarrier, string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Configuration, id, text, detail, sentenceCarrier));

    public void ConfigurationError(string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Configuration, id, text, detail));

    public void ConfigurationError(ISentenceCarrier sentenceCarrier, string id, string text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Configuration, id, text, detail, sentenceCarrier));

    public void ConfigurationMessageFmt(string id, FormattableString text) => Report(new NcDiagnostic(Severity.None, Category.Configuration, id, text));

    public void ConfigurationMessageFmt(ISentenceCarrier sentenceCarrier, string id, FormattableString text) => Report(new NcDiagnostic(Severity.None, Category.Configuration, id, text, null, sentenceCarrier));

    public void ConfigurationWarningFmt(string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Configuration, id, text, detail));

    public void ConfigurationWarningFmt(ISentenceCarrier sentenceCarrier, string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Warning, Category.Configuration, id, text, detail, sentenceCarrier));

    public void ConfigurationErrorFmt(string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Configuration, id, text, detail));

    public void ConfigurationErrorFmt(ISentenceCarrier sentenceCarrier, string id, FormattableString text, object? detail = null) => Report(new NcDiagnostic(Severity.Error, Category.Configuration, id, text, detail, sentenceCarrier));

    // === Shared no-op disposable (avoids allocation when session already active) ===

    private sealed class NoOpFold : IDisposable
    {
        /// <summary>
        /// NoOpFold holds no state, so one shared instance serves every nested BeginRepeatFold
        /// call.
        /// </summary>
        public static readonly NoOpFold Instance = new NoOpFold();

        public void Dispose() { }
    }

    // === Repeat fold session ===

    private sealed class RepeatFold : IDisposable
    {
        private readonly NcDiagnosticProgress parent;
        /// <summary>
        /// The key is (Id, Notification) with null turned into an empty string. Severity, category
        /// and sentence are not part of it, so identical text at different sentences or severities
        /// still folds together.
        /// </summary>
        private readonly Dictionary<(string id, string notification), Group> index = new Dictionary<(string id, string notification), Group>();
        /// <summary>
        /// Groups are kept in first-seen order here, so the summaries come out in that order rather
        /// than in dictionary order.
        /// </summary>
        private readonly List<Group> ordered = new List<Group>();

        public RepeatFold(NcDiagnosticProgress parent)
        {
            this.parent = parent;
        }

        public bool TryFold(NcDiagnostic diagnostic)
        {
            // Mapping null to empty makes a null Id and an empty Id share one key.
            var key = (diagnostic.Id ?? string.Empty, diagnostic.Notification ?? string.Empty);
            if (index.TryGetValue(key, out var entry))
            {
                // Group is a class, so these updates change the stored group in place and need no
                // write-back.
                entry.count++;
                entry.last = diagnostic;
                return true;
            }

            // For a first occurrence, a group is created with count 1 and false is returned so
            // Report records it. For example, three identical reports produce one stored
            // diagnostic, two swallowed ones and a count of 3.
            entry = new Group
            {
                FirstDiagnostic = diagnostic,
                last = diagnostic,
                count = 1,
            };
            index[key] = entry;
            ordered.Add(entry);
            return false;
        }

        /// <summary>
        /// Called by Clear and again at the end of Dispose.
        /// </summary>
        public void Reset()
        {
            index.Clear();
            ordered.Clear();
        }

        public void Dispose()
        {
            // Makes a second Dispose do nothing: by then the parent's session is null or a newer
            // session.
            if (!ReferenceEquals(parent.repeatFold, this))
                return;

            // The session must be detached before the summaries are reported. Otherwise TryFold
            // would add each summary's group to ordered while the loop below enumerates that list,
            // and List enumeration throws when its list changes.
            parent.repeatFold = null;
            foreach (var entry in ordered)
            {
                // A key seen only once was already recorded as is, so it gets no summary.
                if (entry.count < 2) continue;
                var d = entry.FirstDiagnostic;
                // This is the first occurrence's sentence index, and -1 means no sentence is
                // linked.
                var hasSentence = d.SentenceIndex >= 0;
                var fmt = hasSentence
                    ? Locale.XFmt_Msg_Repeat2
                    : Locale.XFmt_Msg_Repeat1;
                // The arguments are given in the order notification, count and then sentence index
                // when one exists. For example, "Bad G" reported 3 times with the first at
                // sentence 10 gives ["Bad G", 3, 10].
                var args = hasSentence
                    ? new object[] { d.Notification, entry.count, d.SentenceIndex }
                    : new object[] { d.Notification, entry.count };
                // The summary copies severity, category and id from the first occurrence and
                // renders its text with the invariant culture. It keeps fmt and args so the text
                // can be rendered again, and it attaches the last occurrence's carrier even though
                // the text names the first occurrence's index.
                parent.Report(new NcDiagnostic(
                    d.Severity,
                    d.Category,
                    d.Id,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, fmt, args),
                    fmt,
                    args,
                    sentenceCarrier: entry.last.SentenceCarrier));
            }
            // Clears the groups and releases them once the summaries have been reported.
            this.Reset();
        }

        private sealed class Group
        {
            /// <summary>
            /// Both references are set in the object initializer in TryFold before the group is
            /// stored, so they are never read while null.
            /// </summary>
            public NcDiagnostic FirstDiagnostic = null!;
            public NcDiagnostic last = null!;
            public int count;
        }
    }
}
