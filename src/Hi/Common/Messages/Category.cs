using Hi.NcParsers;

namespace Hi.Common.Messages;

/// <summary>
/// Message category; the same kinds as <see cref="NcDiagnosticCategory"/>.
/// </summary>
public enum Category
{
    System = NcDiagnosticCategory.System,
    Unsupported = NcDiagnosticCategory.Unsupported,
    Validation = NcDiagnosticCategory.Validation,
    Configuration = NcDiagnosticCategory.Configuration,
}
