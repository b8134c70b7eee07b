/*
 * Sorts diagnostics by kind: system, unsupported input, validation or configuration problems.
 */
namespace Hi.NcParsers;

public enum NcDiagnosticCategory
{
    System,
    Unsupported,
    Validation,
    Configuration,
}
