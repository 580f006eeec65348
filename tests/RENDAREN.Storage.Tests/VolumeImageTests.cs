/*
 * Builds small file-system images with command-line format and copy tools and checks SpaceScan's
 * file tree and ClusterMapScan's cluster map for each format, reading the image file without
 * mounting it. Run starts a tool and fails the test with its stderr on a non-zero exit; Image lays
 * out the same two files in each format as far as the tools allow; Files flattens a scan tree into
 * relative paths, folders ending in "/", mapped to byte counts.
 */
using System.Diagnostics;
using Xunit;

namespace RENDAREN.Storage.Tests;

/// <summary>File trees and cluster maps of images made with Debian's mkfs tools (no mounting).</summary>
public sealed class VolumeImageTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-images-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static void Run(string tool, string arguments)
    {
        var start = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        // Stdout is drained although unused, so the child cannot block on a full pipe.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, tool + " " + arguments + ": " + error.Result);
    }

    /// <summary>An image holding big.bin (50,000 bytes) and docs/note.txt (6 bytes) where the tools allow it.</summary>
    string Image(string fileSystem)
    {
        var image = Path.Combine(folder, fileSystem + ".img");
        var big = Path.Combine(folder, "big.bin");
        // Bytes 0–255 repeating, so the content is not all zeros.
        File.WriteAllBytes(big, Enumerable.Range(0, 50_000).Select(i => (byte)i).ToArray());
        var note = Path.Combine(folder, "note.txt");
        File.WriteAllText(note, "hello\n");
        switch (fileSystem)
        {
            case "FAT32":
                // One sector per cluster on a 34,000 KiB image, as in the storage view test.
                Run("mkfs.vfat", $"-F 32 -s 1 -C \"{image}\" 34000");
                Run("mmd", $"-i \"{image}\" ::/docs");
                Run("mcopy", $"-i \"{image}\" \"{big}\" ::/big.bin");
                Run("mcopy", $"-i \"{image}\" \"{note}\" ::/docs/note.txt");
                break;
            case "NTFS": // ntfscp cannot make folders: files in the root only
                // SetLength makes an 8 MiB file for mkntfs to format.
                using (var file = File.Create(image)) file.SetLength(8 << 20);
                Run("mkntfs", $"-F -Q -q \"{image}\"");
                Run("ntfscp", $"-q \"{image}\" \"{big}\" big.bin");
                Run("ntfscp", $"-q \"{image}\" \"{note}\" note.txt");
                break;
            case "exFAT": // no tool writes files into exFAT without mounting: an empty volume
                using (var file = File.Create(image)) file.SetLength(8 << 20);
                Run("mkfs.exfat", $"\"{image}\"");
                break;
            case "empty UDF": // mkudffs makes an empty volume; 512-byte blocks as on a hard disk
                using (var file = File.Create(image)) file.SetLength(8 << 20);
                Run("mkudffs", $"--blocksize=512 \"{image}\"");
                break;
            case "UDF":
                var tree = Directory.CreateDirectory(Path.Combine(folder, "tree")).FullName;
                Directory.CreateDirectory(Path.Combine(tree, "docs"));
                File.Copy(big, Path.Combine(tree, "big.bin"));
                File.Copy(note, Path.Combine(tree, "docs", "note.txt"));
                // genisoimage builds the UDF image from a copied folder tree, so UDF keeps the
                // docs subfolder.
                Run("genisoimage", $"-quiet -udf -o \"{image}\" \"{tree}\"");
                break;
        }
        return image;
    }

    static Dictionary<string, long> Files(SpaceNode node, string prefix = "")
    {
        var result = new Dictionary<string, long>();
        foreach (var child in node.Children)
        {
            var name = prefix + Path.GetFileName(child.Path);
            result[name + (child.Directory ? "/" : "")] = child.Bytes;
            if (child.Directory)
                foreach (var pair in Files(child, name + "/")) result.Add(pair.Key, pair.Value);
        }
        return result;
    }

    [Theory]
    [InlineData("FAT32", "fat")]
    [InlineData("NTFS", "mft")]
    [InlineData("exFAT", "exfat")]
    [InlineData("UDF", "udf")]
    [InlineData("empty UDF", "udf")]
    public async Task Space_scan_reads_the_file_tree_of_an_image(string fileSystem, string method)
    {
        var result = await SpaceScan.RunAsync(Image(fileSystem));

        Assert.Equal(method, result.Method);
        var files = Files(result.Root);
        // The exFAT image and the empty UDF image hold no files, so only the method is checked.
        if (fileSystem is "exFAT" or "empty UDF") { Assert.Empty(files); return; }
        Assert.Equal(50_000, files["big.bin"]);
        Assert.Equal(6, fileSystem == "NTFS" ? files["note.txt"] : files["docs/note.txt"]);
        // The root total is 50,000 + 6 = 50,006 bytes.
        Assert.Equal(50_006, result.Root.Bytes);
    }

    [Theory]
    [InlineData("FAT32", "fat", 98)]
    [InlineData("NTFS", "mft", 13)]
    [InlineData("exFAT", "exfat", 0)]
    public async Task Cluster_map_of_an_image_names_the_owners(string fileSystem, string method, int bigClusters)
    {
        var map = await ClusterMapScan.RunAsync(Image(fileSystem));

        Assert.Equal(method, map.Method);
        // Each cluster is counted under exactly one kind, so the totals add up to the cluster
        // count.
        Assert.Equal(map.Clusters, map.Totals.Sum());
        // Asks for every owner across the whole volume, with no cap on the count.
        var owners = map.OwnersIn(0, map.Clusters, int.MaxValue, out _);
        Assert.Contains(owners, o => o.Kind == ClusterKind.FileSystem);
        if (fileSystem == "exFAT")
        {
            // An empty exFAT volume is checked through its metadata owners instead.
            Assert.Contains(owners, o => o.Special == "allocation-bitmap");
            Assert.Contains(owners, o => o.Special == "upcase-table");
            return;
        }
        var big = Assert.Single(owners, o => o.Path?.EndsWith("big.bin") == true);
        Assert.Equal((ClusterKind.Files, bigClusters), (big.Kind, big.Clusters));
        Assert.True(map.Totals[(int)ClusterKind.Free] > 0);
    }

    [Fact]
    public async Task Cluster_map_refuses_an_image_without_an_allocation_reader()
    {
        // UDF can be scanned for files, but has no cluster-map reader.
        await Assert.ThrowsAsync<NotSupportedException>(() => ClusterMapScan.RunAsync(Image("UDF")));
        var other = Path.Combine(folder, "zeros.img");
        File.WriteAllBytes(other, new byte[1 << 20]);
        // An image that is all zeros is recognised as no file system at all.
        await Assert.ThrowsAsync<NotSupportedException>(() => SpaceScan.RunAsync(other));
    }
}
