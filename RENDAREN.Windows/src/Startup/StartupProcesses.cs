/*
 * Takes one snapshot of the running processes, with their IDs, sessions and image paths, and
 * matches startup entries against that snapshot without querying again. Matching compares paths
 * case-insensitively and prefers the current session; for packaged tasks, any process started from
 * the target's folder also counts.
 */
using System.Diagnostics;

namespace RENDAREN.Windows.Startup;

/// <summary>The running processes with their image paths, to tell whether a startup entry's program runs now.</summary>
public sealed class StartupProcesses
{
    private readonly IReadOnlyList<(int Id, int Session, string Path)> running;

    private StartupProcesses(IReadOnlyList<(int, int, string)> running) => this.running = running;

    public DateTime ObservedAtUtc { get; } = DateTime.UtcNow;

    public sealed record Runtime(StartupRuntimeState State, IReadOnlyCollection<int> ProcessIds);

    /// <summary>Processes whose image cannot be read (other accounts, exited meanwhile) are left out.</summary>
    public static StartupProcesses Read()
    {
        var result = new List<(int, int, string)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // MainModule can throw for protected or exited processes; those are skipped so
                    // that one failure does not stop the snapshot.
                    if (process.MainModule?.FileName is { Length: > 0 } path) result.Add((process.Id, process.SessionId, path));
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        return new(result);
    }

    /// <summary>
    /// States in order: Unknown without an existing target; Running with only the current-session
    /// IDs; OtherSession when the path runs only in other sessions; AppRunning for a packaged task
    /// with a same-session process under the target's folder; otherwise NotRunning.
    /// </summary>
    public Runtime Match(StartupEntry entry)
    {
        if (entry.TargetPath is not { Length: > 0 } target || !entry.TargetExists) return new(StartupRuntimeState.Unknown, []);
        var session = Process.GetCurrentProcess().SessionId;
        var same = running.Where(p => string.Equals(p.Path, target, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (same.Any(p => p.Session == session)) return new(StartupRuntimeState.Running, same.Where(p => p.Session == session).Select(p => p.Id).ToArray());
        if (same.Length > 0) return new(StartupRuntimeState.OtherSession, same.Select(p => p.Id).ToArray());
        // A packaged task's application may run under another executable of its package.
        var folder = Path.GetDirectoryName(target) + Path.DirectorySeparatorChar;
        var app = entry.Source.Kind == StartupSourceKind.PackagedTask
            ? running.Where(p => p.Session == session && p.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id).ToArray() : [];
        return app.Length > 0 ? new(StartupRuntimeState.AppRunning, app) : new(StartupRuntimeState.NotRunning, []);
    }
}
