/*
 * Diagnostic severity levels; declaration order gives Message the value zero through Error three.
 */
namespace Hi.NcParsers;
public enum NcDiagnosticSeverity
{
    Message,
    Success,
    Warning,
    Error,
}
