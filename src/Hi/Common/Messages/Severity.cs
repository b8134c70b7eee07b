using Hi.NcParsers;

namespace Hi.Common.Messages;

/// <summary>
/// Message severity; the same levels as <see cref="NcDiagnosticSeverity"/>.
/// </summary>
public enum Severity
{
    None = NcDiagnosticSeverity.Message,
    Success = NcDiagnosticSeverity.Success,
    Warning = NcDiagnosticSeverity.Warning,
    Error = NcDiagnosticSeverity.Error,
}
