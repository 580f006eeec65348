/*
 * Result records pairing an unlock or import outcome with the resulting client-facing management
 * status.
 */
namespace RENDAREN.Management;

public sealed record UnlockResult(UnlockOutcome Outcome, ManagementStatus Status);

public sealed record ImportResult(ImportOutcome Outcome, ManagementStatus Status);
