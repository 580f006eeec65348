/*
 * Builds the activity sources for a history view, based on which modules the context reports. The
 * method is an iterator, so it does its work only as the caller enumerates it; a null context
 * yields nothing. The admin source reads repair transactions on a worker thread. It can also undo
 * a repair by id once the user grants a permission. The startup source reads observations from a
 * JSON history file and offers no undo. FromRepair turns a repair transaction into one activity
 * and derives its state from the rollbacks recorded on its steps.
 */
using RENDAREN.MSInfo;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

internal static class SystemHistorySources
{
    internal static IEnumerable<HistoryActivitySource> For(
        RENDAREN.Contracts.ModuleContext? context,
        Func<IWin32Window> owner)
    {
        if (context?.Has("rendaren.admin") == true)
        {
            // Both the read lambda and the undo lambda capture this same store instance.
            RENDAREN.Admin.Repairs.RepairTransactions store = RENDAREN.Admin.Repairs.RepairTransactions.Default;
            yield return new HistoryActivitySource(
                "admin-repairs",
                HistoryActivityLabels.Admin,
                HistoryActivityLabels.AdminCoverage,
                async token => (await Task.Run(
                        () => store.Read().Select(FromRepair).ToArray(), token))
                    .Cast<HistoryActivity>().ToArray(),
                async (string id, CancellationToken token) =>
                {
                    // Cancellation is checked before the permission prompt, so a request that is
                    // already cancelled shows no dialog.
                    token.ThrowIfCancellationRequested();
                    // owner() is called at undo time, so the prompt is owned by whatever window is
                    // current then.
                    if (!RendarenPermissions.Demand(owner(), "admin.write", HistoryActivityLabels.Restore))
                    {
                        throw new UnauthorizedAccessException(HistoryActivityLabels.PermissionDenied);
                    }

                    // The id is the Guid string written by FromRepair; an id that is not in Guid
                    // form makes Guid.Parse throw a FormatException.
                    return await Task.Run(
                        () => FromRepair(store.Undo(Guid.Parse(id))), token);
                });
        }

        if (context?.Has("rendaren.windows") == true)
        {
            yield return new HistoryActivitySource(
                "startup",
                HistoryActivityLabels.Startup,
                HistoryActivityLabels.StartupCoverage,
                async token => (await Task.Run(() =>
                {
                    // The environment variable, when set, replaces the default file under the
                    // local application data folder.
                    var path = Environment.GetEnvironmentVariable("RENDAREN_STARTUP_HISTORY_PATH")
                        ?? Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                            "RENDAREN", "startup-history.json");
                    var history = new RENDAREN.Windows.Startup.StartupHistory(path);
                    // A load error recorded by the history is rethrown, so the source's read fails
                    // instead of returning an empty list.
                    if (history.Error is not null)
                    {
                        throw new InvalidDataException(history.Error);
                    }

                    // The id joins the ticks with the list index, so two observations at the same
                    // moment stay distinct, for example "…:0" and "…:1". The title uses the After
                    // name, then the Before name, then the key.
                    return history.Observations.Select((entry, index) => new HistoryActivity(
                        $"{entry.ObservedAtUtc.Ticks}:{index}", new(DateTime.SpecifyKind(entry.ObservedAtUtc,
                            DateTimeKind.Utc)), HistoryActivityLabels.StartupAction(entry.Kind.ToString()),
                        entry.After?.Name ?? entry.Before?.Name ?? entry.Key,
                        HistoryActivityState.Observed, entry.Key + "\r\n" + HistoryActivityLabels.Before + ": "
                            + (entry.Before is null ? "—" : HistoryActivityLabels.StartupState(entry.Before.State.ToString()))
                            + "\r\n" + HistoryActivityLabels.After + ": "
                            + (entry.After is null ? "—" : HistoryActivityLabels.StartupState(entry.After.State.ToString())),
                        entry.ByRendaren, false,
                        new HistoryNavigation("startup-manager", null,
                            new HistoryTarget("startup.entry", entry.Key,
                                entry.After?.Name ?? entry.Before?.Name ?? entry.Key, "rendaren.windows"))))
                        .ToArray();
                }, token)).Cast<HistoryActivity>().ToArray(),
                null);
        }
    }

    internal static HistoryActivity FromRepair(RENDAREN.Admin.Repairs.RepairTransaction entry)
    {
        // A step counts as changed when it succeeded or partly succeeded, or when its Before value
        // differs from its After value.
        static bool Changed(RENDAREN.Admin.Repairs.RepairStep step) =>
            step.Status is RENDAREN.Admin.Repairs.RepairStatus.Succeeded
                or RENDAREN.Admin.Repairs.RepairStatus.Partial
            || step.Before != step.After;
        var changed = entry.Steps.Where(Changed).ToArray();
        // Recovery is offered only for unpurged entries where some changed, reversible step has
        // both values recorded and its last rollback did not succeed.
        var recovery = !entry.Purged
            && changed.Any(s => s.Reversible && s.Before is not null
                && s.After is not null
                && s.Rollbacks.LastOrDefault()?.Succeeded != true);
        // Take two changed steps. If the last rollback of each succeeded, the state is Restored.
        // If only one succeeded, the state is Partial. If rollbacks exist but none of their last
        // ones succeeded, the state is Failed. Without any rollbacks, the mapped status stands.
        HistoryActivityState state = Map(entry.Status);
        if (changed.Length > 0 && changed.All(
                s => s.Rollbacks.LastOrDefault()?.Succeeded == true))
        {
            state = HistoryActivityState.Restored;
        }
        else if (entry.Steps.Any(s => s.Rollbacks.Count > 0))
        {
            state = entry.Steps.Any(s => s.Rollbacks.LastOrDefault()?.Succeeded == true)
                ? HistoryActivityState.Partial
                : HistoryActivityState.Failed;
        }
        // The details list the finding and the reason, then one block per step. Each rollback
        // appears in its own line with a short local time, and a purged note is appended at the
        // end.
        var details = entry.Finding + "\r\n" + entry.Reason + "\r\n\r\n"
            + string.Join("\r\n\r\n", entry.Steps.Select(s =>
                s.Kind + " · " + s.Target + "\r\n" + HistoryActivityLabels.State(Map(s.Status))
                + (s.Error is null ? "" : "\r\n" + s.Error)
                + string.Concat(s.Rollbacks.Select(r => "\r\n" + r.At.ToLocalTime().ToString("g")
                    + " · " + HistoryActivityLabels.Restore + ": " + HistoryActivityLabels.State(
                        r.Succeeded ? HistoryActivityState.Restored : Map(r.Status))
                    + (r.Error is null ? "" : " · " + r.Error)))))
            + (entry.Purged ? "\r\n\r\n" + HistoryActivityLabels.Purged : "");
        // The subject line lists each distinct step target once, separated by "; ".
        return new(entry.Id.ToString(), entry.At, entry.Reason,
            string.Join("; ", entry.Steps.Select(s => s.Target).Distinct()), state, details, true, recovery, null);
    }

    /// <summary>
    /// Any status not listed here maps to Prepared.
    /// </summary>
    private static HistoryActivityState Map(RENDAREN.Admin.Repairs.RepairStatus status) => status switch
    {
        RENDAREN.Admin.Repairs.RepairStatus.Succeeded => HistoryActivityState.Applied,
        RENDAREN.Admin.Repairs.RepairStatus.Failed => HistoryActivityState.Failed,
        RENDAREN.Admin.Repairs.RepairStatus.Partial => HistoryActivityState.Partial,
        _ => HistoryActivityState.Prepared,
    };
}
