/*
 * Immutable records for exchanging tasks: a poll pairs abilities with task outcomes, and a batch
 * pairs tasks with a polling interval in seconds.
 */
namespace RENDAREN.Server.Protocol;

/// <summary>
/// Packages is optional and defaults to null, not to an empty list.
/// </summary>
public sealed record AgentTask(
    string Id,
    string Kind,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    IReadOnlyList<WingetPackage>? Packages = null);

public sealed record TaskAbility(
    string Kind,
    CapabilityState State,
    string? Detail = null);

public sealed record PackageOutcome(
    string Id,
    string State,
    int? ExitCode = null,
    string? Detail = null,
    string? Output = null);

/// <summary>
/// Unlike AgentTask, Packages has no default here, so a value must be supplied.
/// </summary>
public sealed record TaskOutcome(
    string Id,
    string State,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    IReadOnlyList<PackageOutcome> Packages,
    string? Detail = null);

public sealed record TaskPoll(
    IReadOnlyList<TaskAbility> Abilities,
    IReadOnlyList<TaskOutcome> Outcomes);

public sealed record TaskBatch(
    IReadOnlyList<AgentTask> Tasks,
    int PollSeconds);

public sealed record ProblemResponse(string Code, string Message);
