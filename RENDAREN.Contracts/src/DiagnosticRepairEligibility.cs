/*
 * Whether a finding can be repaired; Unknown is the zero default.
 */
namespace RENDAREN.Contracts;

public enum DiagnosticRepairEligibility
{
    Unknown,
    Unavailable,
    RequiresConfirmation,
    Eligible,
    Blocked,
    NotEligible,
    Guided,
    Offline
}
