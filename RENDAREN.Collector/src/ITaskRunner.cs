using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>What this agent can and may do about one task kind
/// (DESIGN.md 2.7, 2.10).</summary>
public interface ITaskRunner
{
    Task<IReadOnlyList<TaskAbility>> AbilitiesAsync(
        IReadOnlySet<string> allowed, CancellationToken stop);

    /// <summary>Carries the task out — or refuses it, still with an
    /// outcome, because an ignored task leaves its fact open forever.</summary>
    Task<TaskOutcome> RunAsync(AgentTask task,
        IReadOnlySet<string> allowed, CancellationToken stop);
}

/// <summary>Lets the agent wire its transfer progress back to the
/// runner without the runner depending on the agent.</summary>
public interface IReportsProgress
{
    Action<string, int, int>? Progress { get; set; }
}
