/*
 * Three severity levels for findings; Information is the zero default.
 */
namespace RENDAREN.Contracts;

public enum DiagnosticSeverity
{
    Information,
    Warning,
    Error
}
