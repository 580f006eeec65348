/*
 * Finds the running processes whose main executable lies under an installed package's folder, and
 * returns them sorted by process id with the UTC time of the scan.
 */
using System.Diagnostics;

namespace RENDAREN.WinGet;

internal sealed record ObservedProcess(int Id, string Path);
internal sealed record InstalledActivitySnapshot(DateTime ObservedUtc, IReadOnlyList<ObservedProcess> Processes);

/// <summary>The running processes whose program lies in an installed package's folder.</summary>
internal static class InstalledActivity
{
    internal static InstalledActivitySnapshot Read(string location, CancellationToken token)
    {
        var root = PackageFolderReview.Root(location) ?? throw new DirectoryNotFoundException(location);
        // The trailing separator stops a sibling folder such as C:\Apps\Tool2 from matching the
        // root C:\Apps\Tool.
        var prefix = root + Path.DirectorySeparatorChar;
        var found = new List<ObservedProcess>();
        foreach (var process in Process.GetProcesses())
        {
            token.ThrowIfCancellationRequested();
            // Every Process object is disposed whether or not it matches; only its id and path are
            // kept.
            using (process)
            {
                try
                {
                    // Processes whose main module can't be read, because access is denied or they
                    // have already exited, are skipped.
                    if (process.MainModule?.FileName is string path && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        found.Add(new ObservedProcess(process.Id, path));
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            }
        }
        return new InstalledActivitySnapshot(DateTime.UtcNow, found.OrderBy(p => p.Id).ToList());
    }
}
