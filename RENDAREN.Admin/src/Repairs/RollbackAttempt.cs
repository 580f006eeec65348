/*
 * One restore attempt: its time, outcome, error, observed state and status.
 */
namespace RENDAREN.Admin.Repairs;

public sealed record RollbackAttempt(DateTimeOffset At, bool Succeeded, string Error, string Actual, RepairStatus Status = RepairStatus.Failed);
