/*
 * Lifecycle states a finding can report; Unknown is the zero default.
 */
namespace RENDAREN.Contracts;

public enum DiagnosticFindingState
{
    Unknown,
    Active,
    Resolved,
    Suppressed,
    Open,
    Closed,
    Current
}
