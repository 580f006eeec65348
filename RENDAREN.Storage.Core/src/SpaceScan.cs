/*
 * Measures how much space a directory tree uses and returns it as a tree of SpaceNode values with
 * byte totals rolled up to the root. An image file goes to VolumeImage; a directory may go to a
 * filesystem-specific index reader chosen by the volume's format. Otherwise, or when the index
 * reader throws one of the listed errors, the tree is walked directory by directory. Reparse
 * points are refused at the start and skipped during the walk. Unreadable entries are counted as
 * skipped rather than ending the scan, and totals are summed once the whole tree exists.
 */
using RENDAREN.Volumes;
using System.ComponentModel;
using System.Diagnostics;

namespace RENDAREN.Storage;

public sealed record SpaceScanProgress(int Entries, string Phase, long? TotalEntries = null);
public sealed record SpaceScanResult(SpaceNode Root, string Method, int Entries, int Skipped,
                                     bool Limited, TimeSpan Elapsed, string? FallbackReason = null);

public static class SpaceScan
{
    /// <summary>
    /// Runs the synchronous scan on the thread pool; the token is checked before it starts and
    /// throughout the scan.
    /// </summary>
    public static Task<SpaceScanResult> RunAsync(
        string path, IProgress<SpaceScanProgress>? progress = null,
        CancellationToken cancellationToken = default, bool preferMft = true,
        int? entryLimit = null) =>
        Task.Run(() => Run(path, progress, cancellationToken, preferMft, entryLimit), cancellationToken);

    /// <summary>
    /// An entry limit below one is rejected; null means no limit.
    /// </summary>
    internal static SpaceScanResult Run(string path, IProgress<SpaceScanProgress>? progress,
                                        CancellationToken token, bool preferMft, int? entryLimit)
    {
        if (entryLimit is < 1) throw new ArgumentOutOfRangeException(nameof(entryLimit));
        token.ThrowIfCancellationRequested();
        path = Path.GetFullPath(path);
        // An existing file is treated as a volume image and gets none of the directory checks or
        // fallback below.
        if (File.Exists(path)) return VolumeImage.Scan(path, progress, token, entryLimit);
        // Throws if the path or any of its ancestors is a reparse point or not a directory.
        EnsureOrdinaryDirectory(path);
        var timer = Stopwatch.StartNew(); string? reason = null;
        if (preferMft)
        {
            var root = Path.GetPathRoot(path);
            // ReFS is handled for any directory on the volume, but the other formats only when the
            // path is itself the volume root.
            if (root is not null && NtfsSpaceIndex.IsVolumeRoot(root))
                try
                {
                    var filesystem = new DriveInfo(root).DriveFormat;
                    if (filesystem.Equals("ReFS", StringComparison.OrdinalIgnoreCase))
                        return RefsSpaceIndex.Scan(path, progress, token, entryLimit, timer);
                    if (NtfsSpaceIndex.IsVolumeRoot(path))
                    {
                        if (filesystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                            return NtfsSpaceIndex.Scan(path, progress, token, entryLimit, timer);
                        if (filesystem.Equals("exFAT", StringComparison.OrdinalIgnoreCase))
                            return ExFatSpaceIndex.Scan(path, progress, token, entryLimit, timer);
                        if (filesystem.Equals("UDF", StringComparison.OrdinalIgnoreCase))
                            return UdfSpaceIndex.Scan(path, progress, token, entryLimit, timer);
                        if (filesystem.Equals("FAT", StringComparison.OrdinalIgnoreCase) ||
                            filesystem.Equals("FAT32", StringComparison.OrdinalIgnoreCase))
                            return FatSpaceIndex.Scan(path, progress, token, entryLimit, timer);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or Win32Exception or NotSupportedException or OverflowException) { reason = ex.Message; }
        }
        var scanRoot = new SpaceNode(path, true);
        // A stack gives a depth-first walk without recursion, so deep trees cannot overflow the
        // call stack.
        var pending = new Stack<SpaceNode>();
        pending.Push(scanRoot);
        int entries = 0, skipped = 0; bool limited = false; var reportTimer = Stopwatch.StartNew();
        while (!limited && pending.TryPop(out var node))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // Checked again for every directory, because a directory can become a reparse
                // point after its parent was listed.
                EnsureOrdinaryDirectory(node.Path);
                foreach (var entry in new DirectoryInfo(node.Path).EnumerateFileSystemInfos())
                {
                    token.ThrowIfCancellationRequested();
                    // The limit is tested before counting, so with a limit of 3 the fourth entry
                    // sets Limited, ends this listing, and stops the outer loop.
                    if (entryLimit is { } limit && entries >= limit) { limited = true; break; }
                    entries++;
                    try
                    {
                        // Reparse points still count as entries and are skipped, so links and
                        // junctions are never followed.
                        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) { skipped++; continue; }
                        bool isDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
                        var child = new SpaceNode(entry.FullName, isDirectory, entry is FileInfo info ? info.Length : 0L) { Parent = node };
                        node.children.Add(child); if (isDirectory) pending.Push(child);
                    }
                    catch (Exception ex) when (IsUnavailable(ex)) { skipped++; }
                    // Progress is sent at most once per 200 ms, and only as entries are read.
                    if (reportTimer.ElapsedMilliseconds >= 200)
                    {
                        progress?.Report(new SpaceScanProgress(entries, "directories")); reportTimer.Restart();
                    }
                }
            }
            catch (Exception ex) when (IsUnavailable(ex)) { skipped++; }
        }
        Sum(scanRoot, token);
        return new SpaceScanResult(scanRoot, "directories", entries, skipped, limited, timer.Elapsed, reason);
    }

    /// <summary>
    /// DirectoryNotFoundException derives from IOException, so vanished directories count as
    /// unavailable too.
    /// </summary>
    internal static bool IsUnavailable(Exception ex) =>
        ex is IOException or UnauthorizedAccessException;

    internal static void EnsureOrdinaryDirectory(string path)
    {
        // Pushing from the path up to the root and then iterating the stack checks the root first
        // and the path itself last.
        var ancestors = new Stack<DirectoryInfo>();
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
            ancestors.Push(directory);
        foreach (var directory in ancestors)
        {
            var attributes = File.GetAttributes(directory.FullName);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse points are excluded from this scan.");
            if ((attributes & FileAttributes.Directory) == 0)
                throw new DirectoryNotFoundException(directory.FullName);
        }
    }

    /// <summary>
    /// First lists every node breadth-first, so each parent appears before its children, then walks
    /// the list backwards adding each node's bytes into its parent. For root→A→f(10) and root→g(5),
    /// the list is root, A, g, f; f adds 10 to A, g adds 5 to root, then A adds 10, giving root 15.
    /// </summary>
    internal static void Sum(SpaceNode root, CancellationToken token)
    {
        var pending = new List<SpaceNode> { root };
        for (int index = 0; index < pending.Count; index++)
        {
            token.ThrowIfCancellationRequested(); pending.AddRange(pending[index].Children);
        }
        // Index 0 is the root, which has no parent. The checked addition throws OverflowException
        // instead of wrapping.
        for (int index = pending.Count - 1; index > 0; index--)
            pending[index].Parent!.Bytes = checked(pending[index].Parent!.Bytes + pending[index].Bytes);
    }
}
