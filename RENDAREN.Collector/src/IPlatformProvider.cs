using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>
/// Collects what the platform offers into the collected data,
/// according to the agent policy.
/// </summary>
public interface IPlatformProvider
{
    Task CollectAsync(Collected into, AgentPolicy policy, CancellationToken stop);
}
