/*
 * Exercises SpaceScan on a real temp folder tree, and ReclaimableSpace's measurement of cleanup
 * categories, including an old-file cut-off and a symbolic link. Write makes a zero-filled file of
 * a given length under the root, creates its parent folders, and can set its last-write time.
 */
using Xunit;

namespace RENDAREN.Storage.Tests;

/// <summary>Space scan of a folder tree and the reclaimable-space rules.</summary>
public sealed class SpaceTests : IDisposable
{
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-space-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(root, true);

    string Write(string relative, int bytes, DateTime? writtenUtc = null)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        if (writtenUtc is { } time) File.SetLastWriteTimeUtc(path, time);
        return path;
    }

    [Fact]
    public async Task Space_scan_sums_folders_and_finds_the_largest_items()
    {
        Write("big/a.bin", 3000);
        Write("big/b.bin", 2000);
        Write("small/c.txt", 10);
        Write("d.txt", 100);

        var result = await SpaceScan.RunAsync(root);

        // Six entries are the four files plus the big and small folders; 3000 + 2000 + 10 + 100 =
        // 5110 bytes.
        Assert.Equal(("directories", 6, 5110L), (result.Method, result.Entries, result.Root.Bytes));
        var largest = result.Root.Children.OrderByDescending(c => c.Bytes).First();
        Assert.Equal(("big", 5000L, true), (Path.GetFileName(largest.Path), largest.Bytes, largest.Directory));
        // Children link back to their parent node.
        Assert.Same(result.Root, largest.Parent);
    }

    [Fact]
    public async Task Space_scan_stops_at_the_entry_limit_and_refuses_a_missing_folder()
    {
        Write("a/b/c.txt", 1);
        Write("d.txt", 1);

        // A limit of 2 stops the walk after two entries and flags the result as limited.
        var result = await SpaceScan.RunAsync(root, entryLimit: 2);

        Assert.True(result.Limited);
        Assert.Equal(2, result.Entries);
        // A missing root fails with some IOException subtype.
        await Assert.ThrowsAnyAsync<IOException>(() => SpaceScan.RunAsync(Path.Combine(root, "missing")));
    }

    [Fact]
    public void Reclaimable_space_measures_the_system_drive_categories_that_exist()
    {
        var windows = Path.Combine(root, "Windows");
        Write("Windows/SoftwareDistribution/Download/update.cab", 3000);
        Write("Temp/setup.tmp", 500);
        var places = new ReclaimableSpace.Places(windows, Path.Combine(root, "Temp"), Path.Combine(root, "Local"), null);

        // Passes the first two characters of the Windows path as the drive list.
        var items = ReclaimableSpace.Measure([windows[..2]], places, null, default);

        var update = Assert.Single(items, i => i.Kind == ReclaimKind.WindowsUpdate);
        // The update folder holds one 3000-byte file.
        Assert.Equal((3000L, 1L), (update.Bytes, update.Count));
        Assert.Equal(500, Assert.Single(items, i => i.Kind == ReclaimKind.TempFiles).Bytes);
        // Categories whose folders do not exist are left out entirely.
        Assert.DoesNotContain(items, i => i.Kind is ReclaimKind.CrashDumps or ReclaimKind.PreviousWindows or ReclaimKind.Hibernation);
        // The component store is listed but has no byte count.
        Assert.Null(Assert.Single(items, i => i.Kind == ReclaimKind.ComponentStore).Bytes);
        Assert.NotNull(Assert.Single(items, i => i.Kind == ReclaimKind.RecycleBin).Unavailable);
    }

    [Fact]
    public void Reclaimable_size_counts_old_files_apart_and_follows_no_links()
    {
        // Written 200 days back, so it falls before the 90-day cut-off below.
        var downloads = Path.GetDirectoryName(Write("Downloads/old.zip", 700, DateTime.UtcNow.AddDays(-200)))!;
        Write("Downloads/sub/new.zip", 300);
        var elsewhere = Path.GetDirectoryName(Write("Elsewhere/other.bin", 5000))!;
        // Links to a folder holding 5000 bytes; those bytes must not be counted.
        System.Diagnostics.Process.Start("ln", $"-s \"{elsewhere}\" \"{Path.Combine(downloads, "link")}\"")!.WaitForExit();

        var size = ReclaimableSpace.Size([downloads], default, DateTime.UtcNow.AddDays(-90));

        // 700 + 300 = 1000 bytes in two files, 700 of them old; the link is not followed and the
        // result is complete.
        Assert.Equal((1000L, 2L, 700L, false), (size.Bytes, size.Count, size.OldBytes, size.Partial));
    }
}
