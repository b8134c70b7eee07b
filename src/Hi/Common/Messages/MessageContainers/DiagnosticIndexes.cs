namespace Hi.Common.Messages.MessageContainers;

/// <summary>
/// Diagnostic ids of jumps; name-derived placeholders.
/// </summary>
public static class DiagnosticIndexes
{
    public const string GotoConditionUnevaluable = nameof(GotoConditionUnevaluable);
    public const string GotoIterationCapExceeded = nameof(GotoIterationCapExceeded);
    public const string GotoProgramPathMissing = nameof(GotoProgramPathMissing);
    public const string GotoSegmentationConfigError = nameof(GotoSegmentationConfigError);
    public const string GotoSourceMatchFailure = nameof(GotoSourceMatchFailure);
    public const string GotoSourcePathUnresolved = nameof(GotoSourcePathUnresolved);
    public const string GotoTargetUnresolved = nameof(GotoTargetUnresolved);
}
