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
/// ReFS is read through Windows file-id APIs, which this code does not hold; both callers take
/// their fallback (folder walk, bitmap only) on NotSupportedException.
/// </summary>
internal static class RefsSpaceIndex
{
    internal static SpaceScanResult Scan(string path, IProgress<SpaceScanProgress>? progress, CancellationToken token, int? limit, Stopwatch elapsed) =>
        throw new NotSupportedException("ReFS volumes are scanned folder by folder.");

    internal static void CollectOwners(string root, ClusterMapBuilder builder, IProgress<SpaceScanProgress>? progress, CancellationToken token) =>
        throw new NotSupportedException("ReFS volumes show their allocation bitmap only.");
}
