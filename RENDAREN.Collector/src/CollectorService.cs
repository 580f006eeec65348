using System.Net;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>One cycle of the agent: collect, queue the report, send everything waiting.</summary>
public static class CollectorService
{
    public static string Version { get; } = typeof(CollectorService).Assembly.GetName().Version!.ToString();

    /// <summary>Returns how many reports the server accepted. A server that cannot be reached
    /// throws, and the reports stay queued for the next cycle.</summary>
    public static async Task<int> CycleAsync(AgentState state, Collection collection, CancellationToken stop,
        TimeProvider? clock = null, Action<string>? phase = null)
    {
        var settings = state.Settings ?? throw new InvalidOperationException("Not enrolled.");
        phase?.Invoke("collecting");
        var report = await collection.CollectAsync(settings.Policy, stop);
        var queue = new ReportQueue(state.QueueDirectory);
        queue.Add(report.ReportId, ServerClient.Compress(report));

        phase?.Invoke("sending");
        using var key = state.Key();
        using var client = new ServerClient(settings.Server, settings.Fingerprint, settings.AgentId, key, clock);
        return await queue.SendAsync(async body =>
        {
            try
            {
                var accepted = await client.SendAsync(body, stop);
                state.LastSent = (clock ?? TimeProvider.System).GetUtcNow();
                if (accepted.Policy != settings.Policy) state.Save(settings = settings with { Policy = accepted.Policy });
            }
            // A report the server can never take would block the queue for good.
            catch (ServerRefused refused) when (refused.Status is HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge) { }
        });
    }
}
