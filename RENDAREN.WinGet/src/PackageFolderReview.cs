/*
 * Scans a package folder for display while refusing risky paths. Root maps a location to a
 * directory and rejects drive roots and exact matches of system and profile folders.
 * HasLinkedAncestor rejects any path with a reparse point on it. Read applies both, then walks
 * directories depth-first with an explicit stack. It stops at depth 4, after 2000 inspected
 * entries, after 3 seconds or at 500 listed items, and sets Limited on any partial result. Links
 * are listed but never followed, and the token is checked before every entry.
 */
using System.Diagnostics;
using System.Security;

namespace RENDAREN.WinGet;
/// <summary>
/// Bytes and ModifiedUtc are null for links; RelativePath is relative to the scanned root.
/// </summary>
sealed record PackageFolderItem(string RelativePath, long? Bytes, DateTime? ModifiedUtc, bool Link);
/// <summary>
/// A non-null Error means a refusal or failure, yet Items may still hold what was read before an
/// I/O error.
/// </summary>
sealed record PackageFolderSnapshot(string Location, IReadOnlyList<PackageFolderItem> Items, bool Limited, string? Error);

static class PackageFolderReview
{
    internal static string? Root(string location)
    {
        string? path = InstalledPackageInventory.LocalDirectory(location);
        // A path equal to its own root, such as a bare drive, is refused.
        if (path is null || path.Equals(Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Only exact matches are refused, so subfolders of these pass; empty folder paths are
        // dropped so they cannot match.
        if (new[]
        {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.CommonProgramFilesX86, Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.CommonApplicationData
        }.Select(Environment.GetFolderPath).Where(p => p.Length != 0)
         .Any(p => path.Equals(Path.TrimEndingDirectorySeparator(p), StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        return path;
    }

    internal static bool HasLinkedAncestor(string path)
    {
        // The stack reverses the parent chain, so checking runs from the drive root down to the
        // path itself.
        Stack<DirectoryInfo> chain = [];
        for (DirectoryInfo? directory = new(path); directory is not null; directory = directory.Parent)
        {
            chain.Push(directory);
        }
        foreach (DirectoryInfo directory in chain)
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(directory.FullName);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // The first missing directory ends the check, so a path that does not exist counts
                // as not linked.
                break;
            }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }
        }
        return false;
    }

    internal static PackageFolderSnapshot Read(string location, CancellationToken token)
    {
        string? root = Root(location);
        if (root is null)
        {
            return new(location, [], false, Strings.Folder_Unsuitable);
        }
        List<PackageFolderItem> items = [];
        bool incomplete = false;
        try
        {
            token.ThrowIfCancellationRequested();
            if (HasLinkedAncestor(root))
            {
                return new(root, [], false, Strings.Folder_LinkRoot);
            }
            if (!Directory.Exists(root))
            {
                return new(root, [], false, Strings.Folder_NotPresent);
            }
            Stopwatch clock = Stopwatch.StartNew();
            Stack<(string Path, int Depth)> pending = new();
            pending.Push((root, 0));
            int inspected = 0;
            while (pending.TryPop(out (string Path, int Depth) current))
            {
                token.ThrowIfCancellationRequested();
                // Each directory is checked again when popped because the tree can change after it
                // was pushed; a linked one is skipped and the result marked incomplete.
                if (HasLinkedAncestor(current.Path))
                {
                    incomplete = true;
                    continue;
                }
                foreach (FileSystemInfo entry in new DirectoryInfo(current.Path).EnumerateFileSystemInfos())
                {
                    token.ThrowIfCancellationRequested();
                    // Directories count toward the 2000 too; an early return keeps items in
                    // enumeration order, unsorted.
                    if (++inspected > 2000 || clock.Elapsed > TimeSpan.FromSeconds(3))
                    {
                        return new(root, items, true, null);
                    }
                    bool link = (entry.Attributes & FileAttributes.ReparsePoint) != 0;
                    // Linked directories fall through and are listed as items rather than entered.
                    if (!link && entry is DirectoryInfo)
                    {
                        // Root is depth 0, so a depth-4 directory is still listed, but its
                        // subdirectories are only noted as missing.
                        if (current.Depth < 4)
                        {
                            pending.Push((entry.FullName, current.Depth + 1));
                        }
                        else
                        {
                            incomplete = true;
                        }
                        continue;
                    }
                    // For links, size and time stay null so the target is never read.
                    items.Add(new(Path.GetRelativePath(root, entry.FullName),
                                  link ? null : (entry as FileInfo)?.Length,
                                  link ? null : entry.LastWriteTimeUtc, link));
                    if (items.Count >= 500)
                    {
                        return new(root, items, true, null);
                    }
                }
            }
            // Only a finished walk is sorted, case-insensitively in the current culture.
            PackageFolderItem[] ordered = items.OrderBy(i => i.RelativePath, StringComparer.CurrentCultureIgnoreCase)
                                               .ToArray();
            return new(root, ordered, incomplete, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // OperationCanceledException is not caught here and reaches the caller.
            return new(root, items, true, ex.Message);
        }
    }
}
