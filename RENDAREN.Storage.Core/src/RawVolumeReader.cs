using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RENDAREN.Storage;

/// <summary>Byte-addressed reads of a volume, for the file-system parsers.</summary>
internal interface IRawVolumeReader : IDisposable
{
    void Read(long offset, byte[] buffer, int destination, int count);
}

internal sealed record RawRead(long Offset, byte[] Buffer, int Destination, int Count);

/// <summary>A reader that serves several metadata reads in one go.</summary>
internal interface IRawMetadataBatch
{
    void ReadBatch(IReadOnlyList<RawRead> requests, CancellationToken token);
}

internal delegate void BitmapChunk(long total, long first, ReadOnlySpan<byte> bits, long count);

/// <summary>
/// The raw bytes of a volume: the volume device of a drive root (X:\) on Windows, otherwise a
/// block device or disk image file, whose file system and geometry come from its boot sector.
/// </summary>
internal sealed class RawVolumeReader : IRawVolumeReader
{
    const uint GenericRead = 0x80000000, ShareRead = 1, ShareWrite = 2, OpenExisting = 3;
    const uint DiskGeometry = 0x70000, DiskLength = 0x7405C, VolumeBitmap = 0x9006F;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetDiskFreeSpace(string root, out uint sectorsPerCluster, out uint bytesPerSector, out uint free, out uint total);

    readonly SafeFileHandle? device;
    readonly FileStream stream;

    internal int Sector { get; }
    internal long Length { get; }
    internal int Cluster { get; }
    /// <summary>Clusters of an image's file system; on Windows the allocation bitmap tells.</summary>
    internal long Clusters { get; }
    /// <summary>File system of an image or block device (NTFS, exFAT, FAT, FAT32, UDF); null for a Windows volume.</summary>
    internal string? Format { get; }

    internal RawVolumeReader(string root)
    {
        if (OperatingSystem.IsWindows() && NtfsSpaceIndex.IsVolumeRoot(root))
        {
            device = CreateFile(@"\\.\" + root[..2], GenericRead, ShareRead | ShareWrite, 0, OpenExisting, 0, 0);
            if (device.IsInvalid) throw new Win32Exception();
            stream = new FileStream(device, FileAccess.Read, 1);
            try
            {
                Sector = (int)NtfsRecord.U32(Query(DiskGeometry, 24, out _), 20);
                Length = NtfsRecord.I64(Query(DiskLength, 8, out _), 0);
                if (!GetDiskFreeSpace(root, out var perCluster, out var bytes, out _, out var total)) throw new Win32Exception();
                (Cluster, Clusters) = (checked((int)(perCluster * bytes)), total);
            }
            catch { Dispose(); throw; }
            return;
        }
        stream = new FileStream(root, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
        try
        {
            Length = stream.Seek(0, SeekOrigin.End);
            var boot = new byte[512];
            Read(0, boot, 0, boot.Length);
            var oem = System.Text.Encoding.ASCII.GetString(boot, 3, 8);
            int sector = NtfsRecord.U16(boot, 11);
            if (oem == "EXFAT   ")
                (Format, Sector, Cluster, Clusters) = ("exFAT", 1 << boot[108], (1 << boot[108]) << boot[109], NtfsRecord.U32(boot, 92));
            else if (oem == "NTFS    ")
            {
                (Format, Sector, Cluster) = ("NTFS", sector, boot[13] <= 0x80 ? boot[13] * sector : sector << (256 - boot[13]));
                Clusters = NtfsRecord.I64(boot, 40) * sector / Cluster;
            }
            else if (NtfsRecord.U16(boot, 510) == 0xAA55 && sector is 512 or 1024 or 2048 or 4096 && boot[13] != 0)
            {
                long total = NtfsRecord.U16(boot, 19) is 0 ? NtfsRecord.U32(boot, 32) : NtfsRecord.U16(boot, 19);
                long perFat = NtfsRecord.U16(boot, 22) is 0 ? NtfsRecord.U32(boot, 36) : NtfsRecord.U16(boot, 22);
                long data = NtfsRecord.U16(boot, 14) + boot[16] * perFat + (NtfsRecord.U16(boot, 17) * 32L + sector - 1) / sector;
                (Format, Sector, Cluster, Clusters) = (NtfsRecord.U16(boot, 22) is 0 ? "FAT32" : "FAT", sector, boot[13] * sector, (total - data) / boot[13]);
            }
            else
            {
                // UDF: the anchor volume descriptor (tag 2) stands in sector 256.
                var tag = new byte[16];
                foreach (var size in new[] { 512, 1024, 2048, 4096 })
                {
                    if (Length < 257L * size) break;
                    Read(256L * size, tag, 0, tag.Length);
                    if (NtfsRecord.U16(tag, 0) == 2 && NtfsRecord.U32(tag, 12) == 256)
                    { (Format, Sector, Cluster, Clusters) = ("UDF", size, size, Length / size); break; }
                }
                if (Format is null) throw new NotSupportedException("No FAT, exFAT, NTFS or UDF file system was found in " + root + ".");
            }
        }
        catch { Dispose(); throw; }
    }

    /// <summary>A file-system control query of the Windows volume.</summary>
    internal byte[] Query(uint control, int size, out int actual)
    {
        if (device is null) throw new Win32Exception(50);
        var output = new byte[size];
        if (!DeviceIoControl(device, control, null, 0, output, size, out actual, 0)) throw new Win32Exception();
        return output;
    }

    /// <summary>Hands the volume's allocation bitmap to <paramref name="chunk"/> piece by piece.</summary>
    internal void ReadBitmap(BitmapChunk chunk, CancellationToken token)
    {
        if (device is null) throw new Win32Exception(50);
        var input = new byte[8];
        var output = new byte[16 + (1 << 20)];
        for (long next = 0; ; )
        {
            token.ThrowIfCancellationRequested();
            BitConverter.GetBytes(next).CopyTo(input, 0);
            bool done = DeviceIoControl(device, VolumeBitmap, input, input.Length, output, output.Length, out var returned, 0);
            int error = done ? 0 : Marshal.GetLastWin32Error();
            if (!done && error != 234) throw new Win32Exception(error); // 234: more data
            long first = NtfsRecord.I64(output, 0), size = NtfsRecord.I64(output, 8);
            long count = Math.Min(size, (returned - 16) * 8L);
            chunk(first + size, first, output.AsSpan(16, returned - 16), count);
            if (done || count <= 0) return;
            next = first + count;
        }
    }

    /// <summary>Reads any byte range; a volume device is read in whole sectors.</summary>
    public void Read(long offset, byte[] buffer, int destination, int count)
    {
        long start = device is null ? offset : offset / Sector * Sector;
        long end = device is null ? offset + count : (offset + count + Sector - 1) / Sector * Sector;
        if (start == offset && end == offset + count)
        {
            stream.Position = offset;
            stream.ReadExactly(buffer, destination, count);
            return;
        }
        var aligned = new byte[end - start];
        stream.Position = start;
        stream.ReadExactly(aligned, 0, aligned.Length);
        Buffer.BlockCopy(aligned, (int)(offset - start), buffer, destination, count);
    }

    public void Dispose()
    {
        stream?.Dispose();
        device?.Dispose();
    }
}

/// <summary>Space scan and allocation map of a disk image file or block device.</summary>
internal static class VolumeImage
{
    internal static SpaceScanResult Scan(string path, IProgress<SpaceScanProgress>? progress, CancellationToken token, int? limit)
    {
        var timer = Stopwatch.StartNew();
        using var reader = new RawVolumeReader(path);
        return reader.Format switch
        {
            "NTFS" => NtfsSpaceIndex.ScanRecords(path, reader, NtfsSpaceIndex.BootGeometry(reader), progress, token, limit, timer),
            "exFAT" => ExFatSpaceIndex.ScanImage(path, reader, reader.Sector, reader.Length, progress, token, limit, timer),
            "UDF" => UdfSpaceIndex.ScanImage(path, reader, reader.Sector, reader.Length, progress, token, limit, timer),
            _ => FatSpaceIndex.ScanImage(path, reader, reader.Sector, reader.Length, progress, token, limit, timer),
        };
    }

    internal static ClusterMapResult Map(string path, IProgress<SpaceScanProgress>? progress, CancellationToken token)
    {
        var timer = Stopwatch.StartNew();
        using var reader = new RawVolumeReader(path);
        var builder = new ClusterMapBuilder(reader.Clusters, reader.Cluster);
        string method;
        switch (reader.Format)
        {
            case "NTFS": NtfsSpaceIndex.CollectOwners(reader, NtfsSpaceIndex.BootGeometry(reader), path, builder, progress, token); method = "mft"; break;
            case "exFAT": ExFatSpaceIndex.CollectOwners(path, reader, reader.Sector, reader.Length, builder, progress, token); method = "exfat"; break;
            case "UDF": throw new NotSupportedException("The allocation map of an image needs FAT, exFAT or NTFS.");
            default: FatSpaceIndex.CollectOwners(path, reader, reader.Sector, reader.Length, builder, progress, token); method = "fat"; break;
        }
        progress?.Report(new SpaceScanProgress(0, "classify"));
        return builder.Build(path, reader.Format!, method, null, timer.Elapsed, token);
    }
}

/// <summary>
/// ReFS is read through Windows file-id APIs: each folder is listed with its entries' 128-bit file ids
/// (FILE_ID_EXTD_DIR_INFO) and opened by id; CollectOwners adds each file's clusters (FSCTL_GET_RETRIEVAL_POINTERS).
/// Where the folder can't be opened so, both callers take their fallback (folder walk, bitmap only);
/// a folder or file that can't be read is counted as skipped.
/// </summary>
internal static class RefsSpaceIndex
{
    const uint ListFolder = 0x100081, ReadAttributes = 0x100080, ShareAll = 7, OpenExisting = 3, BackupSemantics = 0x02000000;
    const uint RetrievalPointers = 0x90073;
    const int ExtdDirectoryInfo = 19, ExtdDirectoryRestartInfo = 20, NoMoreFiles = 18, HandleEof = 38, MoreData = 234;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeFileHandle OpenFileById(SafeFileHandle volumeHint, byte[] descriptor, uint access, uint share, nint security, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, byte[] buffer, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle file, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    internal readonly record struct Entry(string Name, RefsFileId Id, bool Directory, bool Reparse, long Length);

    internal static SpaceScanResult Scan(string path, IProgress<SpaceScanProgress>? progress, CancellationToken token, int? limit, Stopwatch elapsed) =>
        Walk(path, progress, token, limit, elapsed, null);

    internal static void CollectOwners(string root, ClusterMapBuilder builder, IProgress<SpaceScanProgress>? progress, CancellationToken token) =>
        Walk(root, progress, token, null, Stopwatch.StartNew(), builder);

    static SpaceScanResult Walk(string path, IProgress<SpaceScanProgress>? progress, CancellationToken token, int? limit, Stopwatch elapsed, ClusterMapBuilder? owners)
    {
        using var top = CreateFile(path, ListFolder, ShareAll, 0, OpenExisting, BackupSemantics, 0);
        if (top.IsInvalid) throw new Win32Exception();
        var root = new SpaceNode(path, true);
        ulong key = 1;
        owners?.DescribeRoot(key, path);
        var pending = new Stack<(SpaceNode Node, RefsFileId? Id, ulong Key)>();
        pending.Push((root, null, key));
        int entries = 0, skipped = 0; bool limited = false; var report = Stopwatch.StartNew();
        while (!limited && pending.TryPop(out var item))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var folder = item.Id is { } id ? Open(top, id, ListFolder) : null;
                foreach (var entry in List(folder ?? top))
                {
                    token.ThrowIfCancellationRequested();
                    if (limit is { } most && entries >= most) { limited = true; break; }
                    entries++;
                    if (entry.Reparse) { skipped++; continue; }
                    var child = new SpaceNode(Path.Combine(item.Node.Path, entry.Name), entry.Directory, entry.Directory ? 0 : entry.Length) { Parent = item.Node };
                    item.Node.children.Add(child);
                    var childKey = ++key;
                    owners?.Describe(childKey, item.Key, entry.Name, entry.Directory);
                    if (entry.Directory) pending.Push((child, entry.Id, childKey));
                    else if (owners is not null && entry.Length > 0)
                        try { using var file = Open(top, entry.Id, ReadAttributes); AddFile(file, childKey, owners); }
                        catch (Win32Exception) { owners.Skipped++; }
                    if (report.ElapsedMilliseconds >= 200) { progress?.Report(new SpaceScanProgress(entries, "refs")); report.Restart(); }
                }
            }
            catch (Win32Exception) { skipped++; }
        }
        SpaceScan.Sum(root, token);
        return new SpaceScanResult(root, "refs", entries, skipped, limited, elapsed.Elapsed);
    }

    static SafeFileHandle Open(SafeFileHandle volumeHint, RefsFileId id, uint access)
    {
        // FILE_ID_DESCRIPTOR: size 24, ExtendedFileIdType (2), FILE_ID_128.
        var descriptor = new byte[24];
        (descriptor[0], descriptor[4]) = (24, 2);
        BitConverter.GetBytes(id.Low).CopyTo(descriptor, 8);
        BitConverter.GetBytes(id.High).CopyTo(descriptor, 16);
        var handle = OpenFileById(volumeHint, descriptor, access, ShareAll, 0, BackupSemantics);
        if (handle.IsInvalid) throw new Win32Exception();
        return handle;
    }

    static IEnumerable<Entry> List(SafeFileHandle folder)
    {
        var buffer = new byte[64 << 10];
        for (int info = ExtdDirectoryRestartInfo; GetFileInformationByHandleEx(folder, info, buffer, buffer.Length); info = ExtdDirectoryInfo)
            foreach (var entry in Entries(buffer)) yield return entry;
        if (Marshal.GetLastWin32Error() is var error and not NoMoreFiles) throw new Win32Exception(error);
    }

    /// <summary>The entries of a buffer of FILE_ID_EXTD_DIR_INFO records, without "." and "..".</summary>
    internal static List<Entry> Entries(byte[] buffer)
    {
        var entries = new List<Entry>();
        for (int at = 0, next = 1; next != 0; at += next)
        {
            next = (int)NtfsRecord.U32(buffer, at);
            var name = System.Text.Encoding.Unicode.GetString(buffer, at + 88, (int)NtfsRecord.U32(buffer, at + 60));
            var attributes = (FileAttributes)NtfsRecord.U32(buffer, at + 56);
            if (name is not "." and not "..")
                entries.Add(new Entry(name, new RefsFileId(NtfsRecord.U64(buffer, at + 72), NtfsRecord.U64(buffer, at + 80)),
                    (attributes & FileAttributes.Directory) != 0, (attributes & FileAttributes.ReparsePoint) != 0, NtfsRecord.I64(buffer, at + 40)));
        }
        return entries;
    }

    static void AddFile(SafeFileHandle file, ulong key, ClusterMapBuilder owners)
    {
        var input = new byte[8];
        var output = new byte[16 + (16 << 10)];
        for (long vcn = 0; ; )
        {
            BitConverter.GetBytes(vcn).CopyTo(input, 0);
            bool done = DeviceIoControl(file, RetrievalPointers, input, input.Length, output, output.Length, out _, 0);
            int error = done ? 0 : Marshal.GetLastWin32Error();
            if (error == HandleEof) return; // no clusters of its own
            if (!done && error != MoreData) throw new Win32Exception(error);
            vcn = AddExtents(output, key, owners);
            if (done) return;
        }
    }

    /// <summary>Adds the runs of a RETRIEVAL_POINTERS_BUFFER to <paramref name="owners"/>; returns the VCN after them.</summary>
    internal static long AddExtents(byte[] buffer, ulong key, ClusterMapBuilder owners)
    {
        long vcn = NtfsRecord.I64(buffer, 8);
        for (int i = 0; i < NtfsRecord.U32(buffer, 0); i++)
        {
            long next = NtfsRecord.I64(buffer, 16 + 16 * i), lcn = NtfsRecord.I64(buffer, 24 + 16 * i);
            if (lcn >= 0) owners.Add(key, ClusterUse.Data, lcn, next - vcn, vcn); // LCN -1: a sparse run
            vcn = next;
        }
        return vcn;
    }
}
