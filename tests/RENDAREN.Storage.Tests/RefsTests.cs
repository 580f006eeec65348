/*
 * Builds byte buffers in the FILE_ID_EXTD_DIR_INFO and RETRIEVAL_POINTERS_BUFFER layouts and
 * checks how RefsSpaceIndex parses them: directory records become entries, and extents feed a
 * ClusterMapBuilder whose built map must name the file's clusters and fragments.
 */
using System.Text;
using Xunit;

namespace RENDAREN.Storage.Tests;

/// <summary>The ReFS readers' mapping of what the Windows file-id APIs return, fed from bytes in their layout.</summary>
public sealed class RefsTests
{
    /// <summary>One FILE_ID_EXTD_DIR_INFO record (name at 88), padded to 8 bytes.</summary>
    static byte[] DirInfo(string name, uint attributes, long length, ulong idLow, bool last)
    {
        // Rounds 88 plus the UTF-16 name up to a multiple of 8: "a.txt" gives 88 + 10 = 98, so 104
        // bytes.
        var record = new byte[(88 + name.Length * 2 + 7) / 8 * 8];
        // A next-entry offset of 0 marks the final record.
        BitConverter.GetBytes(last ? 0 : record.Length).CopyTo(record, 0);
        BitConverter.GetBytes(length).CopyTo(record, 40);
        BitConverter.GetBytes(attributes).CopyTo(record, 56);
        BitConverter.GetBytes(name.Length * 2).CopyTo(record, 60);
        BitConverter.GetBytes(idLow).CopyTo(record, 72);
        // The high half is idLow + 0x100, so record 3 maps to file id (3, 0x103).
        BitConverter.GetBytes(idLow + 0x100).CopyTo(record, 80);
        Encoding.Unicode.GetBytes(name).CopyTo(record, 88);
        return record;
    }

    [Fact]
    public void Folder_listing_maps_file_id_records_without_dot_entries()
    {
        // Attribute 0x10 marks a folder, 0x20 a plain file and 0x410 a folder that is also a
        // reparse point; the trailing 64 zero bytes must be ignored, since the last record ends
        // the chain.
        byte[] buffer = [.. DirInfo(".", 0x10, 0, 1, false), .. DirInfo("..", 0x10, 0, 2, false), .. DirInfo("a.txt", 0x20, 1234, 3, false),
            .. DirInfo("sub", 0x10, 0, 4, false), .. DirInfo("link", 0x410, 0, 5, true), .. new byte[64]];

        var entries = RefsSpaceIndex.Entries(buffer);

        // "." and ".." are dropped, and only the link carries the reparse flag.
        Assert.Equal([new("a.txt", new RefsFileId(3, 0x103), false, false, 1234), new("sub", new RefsFileId(4, 0x104), true, false, 0),
            new RefsSpaceIndex.Entry("link", new RefsFileId(5, 0x105), true, true, 0)], entries);
    }

    [Fact]
    public void Retrieval_pointers_give_the_file_its_clusters_and_fragments()
    {
        // RETRIEVAL_POINTERS_BUFFER: ExtentCount, StartingVcn, then (NextVcn, Lcn) pairs; LCN -1 is a sparse run.
        long[] runs = [5, 10, 8, -1, 11, 100];
        // A 16-byte header holds ExtentCount 3 at offset 0 and a zero StartingVcn; the runs cover
        // VCN 0–5 at LCN 10, 5–8 sparse and 8–11 at LCN 100.
        var buffer = new byte[16 + runs.Length * 8];
        BitConverter.GetBytes(3).CopyTo(buffer, 0);
        for (int i = 0; i < runs.Length; i++) BitConverter.GetBytes(runs[i]).CopyTo(buffer, 16 + i * 8);
        var builder = new ClusterMapBuilder(1000, 4096);
        builder.DescribeRoot(1, "R");
        builder.Describe(2, 1, "a.bin", false);

        // AddExtents returns the last NextVcn, 11, and no extent is skipped.
        Assert.Equal((11L, 0), (RefsSpaceIndex.AddExtents(buffer, 2, builder), builder.Skipped));

        var map = builder.Build("R", "ReFS", "refs", null, TimeSpan.Zero, default);
        var owner = Assert.Single(map.OwnersIn(0, 1000, 10, out _));
        // 5 + 3 = 8 clusters in 2 pieces; the sparse run adds none, and the two pieces make the
        // file Fragmented.
        Assert.Equal((Path.Combine("R", "a.bin"), ClusterKind.Fragmented, 8L, 2), (owner.Path, owner.Kind, owner.Clusters, owner.Fragments));
        // The ranges 10–15 and 100–103 hold 5 and 3 of the file's clusters.
        Assert.Equal([5L, 3L], new[] { (10, 15), (100, 103) }.Select(r => map.OwnersIn(r.Item1, r.Item2, 10, out _).Single().Clusters));
    }
}
