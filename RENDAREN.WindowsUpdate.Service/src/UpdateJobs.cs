/*
 * Keeps scheduled Windows Update jobs as JSON strings under an HKLM registry key, one value per
 * job named by its GUID in "N" form, and runs the ones that fall due. UpdateJobStore performs
 * every read-modify-write under a single lock. UpdateJobEngine moves each due Pending job to
 * Running before searching. It installs only when every requested ID and revision is still offered
 * and none needs user input, then saves the outcome as the job's final state. MarkInterruptedJobs
 * turns any job still Running into Interrupted.
 */
using System.Text.Json;
using RENDAREN.WindowsUpdate.ServiceApi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;

namespace RENDAREN.WindowsUpdate.Service;

/// <summary>Protected service-owned schedule.</summary>
internal sealed class UpdateJobStore
{
    internal const string RegistryPath = @"SOFTWARE\RENDAREN\WindowsUpdate\Service\Jobs";
    /// <summary>
    /// The lock is reentrant, so Create, Cancel and TryAdvancePending can call List and Save while
    /// already holding it.
    /// </summary>
    private readonly object gate = new();
    internal UpdateServiceJob[] List()
    {
        lock (gate)
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RegistryPath);
            if (key is null) return [];
            List<UpdateServiceJob> jobs = [];
            // Only the first 100 value names are read, and skipped names still count toward that
            // 100. Non-GUID names, non-string values, values over 16,384 characters, unparsable
            // JSON and jobs whose Id differs from their value name are silently dropped.
            foreach (string name in key.GetValueNames().Take(100))
            {
                if (!Guid.TryParseExact(name, "N", out Guid id)) continue;
                if (key.GetValue(name) is not string raw || raw.Length > 16 * 1024) continue;
                try
                {
                    UpdateServiceJob? job = JsonSerializer.Deserialize<UpdateServiceJob>(raw, UpdateServiceProtocol.Json);
                    if (job is not null && job.Id.ToString("N").Equals(name, StringComparison.OrdinalIgnoreCase)) jobs.Add(job);
                }
                catch (JsonException) { }
            }
            // Sorting by DueUtc makes RunDueAsync handle the earliest jobs first.
            return [.. jobs.OrderBy(static x => x.DueUtc)];
        }
    }
    internal void Save(UpdateServiceJob job)
    {
        lock (gate)
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath, true)
                ?? throw new UnauthorizedAccessException("Cannot write protected RENDAREN update schedule.");
            // SetValue overwrites a value of the same name, so Save both inserts and updates.
            // Flush pushes the change to disk.
            key.SetValue(job.Id.ToString("N"), JsonSerializer.Serialize(job, UpdateServiceProtocol.Json), RegistryValueKind.String);
            key.Flush();
        }
    }
    internal UpdateServiceJob Create(DateTimeOffset due, UpdateSelection[] updates)
    {
        lock (gate)
        {
            UpdateServiceJob[] jobs = List();
            // Only Pending and Running count toward the limit of 12. Finished jobs never block
            // creation.
            if (jobs.Count(static x => x.State is "Pending" or "Running") >= 12)
                throw new InvalidOperationException("At most 12 active scheduled update jobs are allowed.");
            // Pruning starts at 40 stored jobs and removes up to Length - 20 of the oldest
            // finished ones. For example, 45 jobs with 30 finished lose 25, leaving 20 plus the
            // new one.
            if (jobs.Length >= 40)
                foreach (UpdateServiceJob old in jobs.Where(static x => x.State is not ("Pending" or "Running")).OrderBy(static x => x.CreatedUtc).Take(jobs.Length - 20))
                    Remove(old.Id);
            UpdateServiceJob job = new(Guid.NewGuid(), due, updates, "Pending", null, DateTimeOffset.UtcNow, null, updates.Length);
            Save(job);
            return job;
        }
    }
    internal void Cancel(Guid id)
    {
        lock (gate)
        {
            UpdateServiceJob? job = List().SingleOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("Planned update job was not found.");
            // The state check happens under the lock, so a job cannot switch to Running between
            // this check and the save.
            if (job.State != "Pending") throw new InvalidOperationException("Only pending update jobs can be cancelled; running installations are not interrupted.");
            Save(job with { State = "Cancelled", Message = "Cancelled by administrator", CompletedUtc = DateTimeOffset.UtcNow });
        }
    }
    internal static UpdateServiceJob? AdvancePending(UpdateServiceJob? job, string state, string message,
                                                     DateTimeOffset? completedUtc = null)
    {
        // Returns null for a missing job or any non-Pending state, so a job can leave Pending only
        // once.
        if (job?.State != "Pending") return null;
        return job with { State = state, Message = message, CompletedUtc = completedUtc };
    }
    internal bool TryAdvancePending(Guid id, string state, string message, DateTimeOffset? completedUtc = null)
    {
        lock (gate)
        {
            // The lookup, the state check and the save happen under one lock, which keeps this
            // step atomic against Cancel and other advances.
            UpdateServiceJob? advanced = AdvancePending(List().SingleOrDefault(job => job.Id == id), state, message, completedUtc);
            if (advanced is null) return false;
            Save(advanced);
            return true;
        }
    }
    private void Remove(Guid id)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RegistryPath, true);
        key?.DeleteValue(id.ToString("N"), false);
    }
}

/// <summary>Serializes planned runs.</summary>
internal sealed class UpdateJobEngine
{
    private UpdateJobStore store;
    private readonly SemaphoreSlim runner = new(1, 1);
    public UpdateJobEngine(UpdateJobStore store) { this.store = store; }
    internal async Task RunDueAsync(CancellationToken stop)
    {
        // A zero timeout means an overlapping call returns at once instead of queuing behind a run
        // in progress.
        if (!await this.runner.WaitAsync(0, stop)) return;
        try
        {
            // This snapshot can be stale, which is why each job is re-checked through
            // TryAdvancePending before it runs.
            foreach (UpdateServiceJob due in this.store.List().Where(static x => x.State == "Pending" && x.DueUtc <= DateTimeOffset.UtcNow))
            {
                if (stop.IsCancellationRequested) break;
                // Example: a job due at 10:00 and reached at 10:16 is marked Missed and never
                // installed.
                if (DateTimeOffset.UtcNow - due.DueUtc > TimeSpan.FromMinutes(15))
                {
                    this.store.TryAdvancePending(due.Id, "Missed", "Scheduled time missed by more than 15 minutes; no automatic catch-up.", DateTimeOffset.UtcNow);
                    continue;
                }
                if (!this.store.TryAdvancePending(due.Id, "Running", "Checking update revisions...")) continue;
                try
                {
                    SearchResult current = await UpdateAgent.SearchAsync(true, stop);
                    IReadOnlyList<UpdateItem> exact = FindExactUpdates(current.Updates, due.Updates);
                    // FindExactUpdates returns an empty list on any mismatch, so any count
                    // difference means nothing is installed.
                    if (exact.Count != due.Updates.Length)
                    { this.store.Save(due with { State = "Skipped", Message = "One or more update IDs/revisions changed, vanished or require user input. No updates installed.", CompletedUtc = DateTimeOffset.UtcNow }); continue; }
                    // CancellationToken.None lets an installation that has started finish even
                    // when the service is stopping.
                    InstallResult result = await UpdateAgent.InstallAsync(exact, null, CancellationToken.None);
                    string detail = string.Join("; ", result.Updates.Select(static r => $"{r.Id}: {r.Result} ({r.HResult})"));
                    detail += result.RebootRequired ? "; Windows reports a pending restart (not initiated by RENDAREN)." : "; No reboot initiated by RENDAREN.";
                    // The job counts as Failed if the install was cancelled or any single update
                    // did not succeed.
                    this.store.Save(due with { State = result.Cancelled || !result.Updates.All(static u => u.Succeeded) ? "Failed" : "Completed", Message = detail, CompletedUtc = DateTimeOffset.UtcNow });
                }
                catch (Exception ex) { this.store.Save(due with { State = "Failed", Message = ex.Message, CompletedUtc = DateTimeOffset.UtcNow }); }
            }
        }
        finally { this.runner.Release(); }
    }
    internal static IReadOnlyList<UpdateItem> FindExactUpdates(IReadOnlyList<UpdateItem> offered, IReadOnlyList<UpdateSelection> requested)
    {
        // IDs are compared case-insensitively and revisions must match exactly. If 3 updates are
        // requested and only 2 match, the result is empty.
        UpdateItem[] exact = [.. offered.Where(item => requested.Any(wanted => string.Equals(item.Id, wanted.Id, StringComparison.OrdinalIgnoreCase) && item.Revision == wanted.Revision))];
        return exact.Length == requested.Count && exact.All(static u => !u.NeedsUserInput) ? exact : [];
    }
    internal void MarkInterruptedJobs()
    {
        // Every job found in Running is treated as interrupted, because this method does not check
        // whether another run is still in progress.
        foreach (UpdateServiceJob running in this.store.List().Where(static x => x.State == "Running"))
            this.store.Save(running with { State = "Interrupted", Message = "The service stopped during an earlier run; check Windows Update history before re-planning.", CompletedUtc = DateTimeOffset.UtcNow });
    }
}

public static class UpdateJobsHosting
{
    /// <summary>
    /// Both classes are singletons, so the worker and any other consumer share one store lock and
    /// one runner semaphore.
    /// </summary>
    public static IServiceCollection AddWindowsUpdateJobs(this IServiceCollection services)
    {
        services.AddSingleton<UpdateJobStore>();
        services.AddSingleton<UpdateJobEngine>();
        services.AddHostedService<UpdateServiceWorker>();
        return services;
    }
}
