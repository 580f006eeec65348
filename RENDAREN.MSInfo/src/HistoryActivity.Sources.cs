using System.IO;

namespace RENDAREN.MSInfo;

/// <summary>
/// One subsystem's activity history. <paramref name="Coverage"/> describes how far back this
/// source can tell what a config looked like; "" when it keeps no configs at all.
/// <paramref name="Restore"/> is null for a source that can name what changed but not reproduce it.
/// </summary>
public sealed record HistoryActivitySource(
    string Id,            // machine identity; must be unique among the sources read together
    string Name,          // shown in the timeline; may be localized
    string Coverage,
    Func<CancellationToken, Task<IReadOnlyList<HistoryActivity>>> Read,
    Func<string, CancellationToken, Task<HistoryActivity>>? Restore = null);

/// <summary>One entry of the timeline: an activity, tagged with the subsystem it came from.</summary>
public sealed record HistoryActivityRow(HistoryActivitySource Source, HistoryActivity Activity);

/// <summary>A source whose read failed, so the merged timeline is shown without it.</summary>
public sealed record HistorySourceFailure(string Source, string Error);

/// <summary>The merged timeline, most recent first. A failed source does not empty it.</summary>
public sealed record HistoryActivityResult(
    IReadOnlyList<HistoryActivityRow> Rows,
    IReadOnlyList<HistorySourceFailure> Failures);

/// <summary>Merges subsystem timelines into one, and restores an entry through its source.</summary>
public static class HistoryActivities
{
    public static async Task<HistoryActivityResult> ReadAsync(
        IEnumerable<HistoryActivitySource> sources,
        CancellationToken token = default)
    {
        var rows = new List<HistoryActivityRow>();
        var failures = new List<HistorySourceFailure>();
        sources = sources.ToArray();   // enumerated twice: once to check, once to read
        // Source ids must be unique.
        if (sources.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != sources.Count())
            throw new ArgumentException(Strings.History_DuplicateIdentity, nameof(sources));

        foreach (var source in sources)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var entries = await source.Read(token);
                // Entry ids must be unique within a source, compared ordinally.
                if (entries.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != entries.Count)
                    throw new InvalidDataException(Strings.History_DuplicateIdentity);
                rows.AddRange(entries.Select(entry => new HistoryActivityRow(source, entry)));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex) { failures.Add(new HistorySourceFailure(source.Name, ex.Message)); }
        }
        return new HistoryActivityResult(rows.OrderByDescending(r => r.Activity.At).ToArray(), failures);
    }

    public static Task<HistoryActivity> RestoreAsync(
        HistoryActivityRow row,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!row.Activity.CanRestore || row.Source.Restore is null)
            throw new InvalidOperationException(Strings.History_NotRestorable);
        return row.Source.Restore(row.Activity.Id, token);
    }
}

/// <summary>UI strings for the activity view.</summary>
public static class HistoryActivityLabels
{
    public static string Admin => Strings.History_Admin;
    public static string AdminCoverage => Strings.History_AdminCoverage;
    public static string Startup => Strings.History_Startup;
    public static string StartupCoverage => Strings.History_StartupCoverage;
    public static string Restore => Strings.History_Restore;
    public static string PermissionDenied => Strings.History_PermissionDenied;
    public static string Purged => Strings.History_Purged;
    public static string Before => Strings.History_Before;
    public static string After => Strings.History_After;

    public static string State(HistoryActivityState state) => SystemHistoryView.State(state);

    /// <summary>
    /// Localized label for a startup action kind; the kind itself when no resource names it.
    /// </summary>
    public static string StartupAction(string kind) => Strings.ResourceManager.GetString($"History_Startup_{kind}") ?? kind;

    /// <summary>Likewise for a startup state.</summary>
    public static string StartupState(string state) => Strings.ResourceManager.GetString($"History_StartupState_{state}") ?? state;
}
