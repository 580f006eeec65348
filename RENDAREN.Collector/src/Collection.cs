using System.Runtime.InteropServices;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>One collection by a platform provider, made into a report.</summary>
public sealed class Collection(IPlatformProvider provider)
{
    /// <summary>The provider's progress: step, number, count.</summary>
    public Action<string, int, int>? Progress
    {
        get => (provider as IReportsProgress)?.Progress;
        set { if (provider is IReportsProgress reporting) reporting.Progress = value; }
    }

    public async Task<Report> CollectAsync(AgentPolicy policy, CancellationToken stop)
    {
        var into = new Collected();
        var at = DateTimeOffset.UtcNow;
        await provider.CollectAsync(into, policy, stop);
        return new Report(Ingest.Version, Guid.NewGuid().ToString("N"), CollectorService.Version, at,
            into.Host ?? Host(), into.Capabilities, into.Findings, into.Observations, into.Inventory);
    }

    /// <summary>What the runtime knows of this host, for an enrolment before anything is collected.</summary>
    public static HostFacts Host() => new(
        Environment.MachineName,
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
        RuntimeInformation.OSDescription.Trim(),
        Environment.OSVersion.Version.ToString(),
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
}
