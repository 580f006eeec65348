/*
 * Scans an NTFS volume's master file table and turns its records into a tree of directories and
 * files sized in bytes, and separately feeds every record's cluster runs to a cluster-map builder;
 * it also reads an NVMe drive's health log. Scan opens the volume, takes its geometry from a
 * device query, and passes reader and geometry to ScanRecords. ScanRecords collects records
 * through ReadRecords and then calls Build. Build merges extension records into their base
 * records, links directories upward to the root, attaches files and sums the tree. CollectOwners
 * makes its own pass with the same reader and geometry, tagging each run with an owner and a usage
 * kind. NvmeHealthReader is independent: one device query fills a buffer, and Parse decodes the
 * 512-byte log from fixed offsets.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text;

namespace RENDAREN.Storage;

internal static partial class NtfsSpaceIndex
{
    /// <summary>
    /// Only a bare drive root such as "C:\" passes; "C:", "C:/" and "C:\Temp" fail, and the letter
    /// must be ASCII.
    /// </summary>
    internal static bool IsVolumeRoot(string path) => path.Length == 3 && char.IsAsciiLetter(path[0]) && path[1] is ':' && path[2] is '\\';

    /// <summary>
    /// The using keeps the volume handle open while records are read and disposes it after Build
    /// returns, or when it throws or is cancelled.
    /// </summary>
    internal static SpaceScanResult Scan(string rootPath, IProgress<SpaceScanProgress>? progress, CancellationToken token, int? limit, Stopwatch elapsed)
    {
        using var reader = new NtfsVolumeReader(rootPath);
        return ScanRecords(rootPath, reader, reader.Geometry, progress, token, limit, elapsed);
    }

    /// <summary>
    /// Records are keyed by Reference, so Add throws on a repeated reference. With limit 1000, the
    /// callback refuses the 1001st and later records and sets limited, which Build copies into the
    /// result. The skip count from reading is passed to Build, which adds its own skips.
    /// </summary>
    internal static SpaceScanResult ScanRecords(string rootPath, IRawVolumeReader reader, NtfsGeometry geometry, IProgress<SpaceScanProgress>? progress, CancellationToken token, int? limit, Stopwatch elapsed)
    {
        var records = new Dictionary<ulong, NtfsRecord>();
        var limited = false;
        var skipped = ReadRecords(reader, geometry, progress, token, referencesOnly: false, keep: record =>
        {
            if (limit is { } max && records.Count >= max)
            {
                limited = true;
                return false;
            }
            records.Add(record.Reference, record);
            return true;
        });
        return Build(rootPath, records, progress, token, limited, elapsed, skipped);
    }

    /// One sequential MFT pass collecting every allocation. Compressed and sparse files
    /// do not report their physical size as a default-stream allocation, so MFT directory
    /// scanning alone understates their usage.
    internal static void CollectOwners(IRawVolumeReader reader, NtfsGeometry geometry, string rootPath, ClusterMapBuilder builder, IProgress<SpaceScanProgress>? progress, CancellationToken token)
    {
        builder.Skipped += ReadRecords(reader, geometry, progress, token, referencesOnly: true, keep: record =>
        {
            // Extension records are credited to their base record. The mask keeps the low 48 bits,
            // the record number, and drops the 16-bit sequence number: 0x0003_0000_0000_0005 gives
            // entry 5.
            var owner = record.BaseReference != 0 ? record.BaseReference : record.Reference;
            var entry = owner & 0xFFFF_FFFF_FFFFUL;
            // Base records are described only if they are entry 5 (described as the root under
            // rootPath), a directory, a record with allocations or an attribute list, or one of
            // the first 16 records. Extension records are always described, but as non-directories
            // and with the last argument true.
            if (record.BaseReference == 0)
            {
                if (entry is 5)
                    builder.DescribeRoot(record.Reference, rootPath);
                else if (record.Directory || record.Allocations is not null || record.HasAttributeList || entry < 16)
                {
                    var nameLink = ChooseName(record);
                    if (nameLink is not null)
                        builder.Describe(owner, nameLink.Parent, nameLink.Name, record.Directory, entry < 16, null, false);
                }
            }
            else
            {
                var nameLink = ChooseName(record);
                if (nameLink is not null)
                    builder.Describe(owner, nameLink.Parent, nameLink.Name, false, entry < 16, null, true);
            }
            foreach (var allocation in record.Allocations ?? [])
            {
                // Named 0x80 streams on entry 8 count as Bad and unnamed 0x80 streams as Data.
                // Types 0x20, 0xA0 and 0xB0 count as Index. Anything else, including other named
                // 0x80 streams, counts as Stream.
                var kind = allocation.Type switch
                {
                    0x80 when entry is 8 && !allocation.Unnamed => ClusterUse.Bad,
                    0x80 when allocation.Unnamed => ClusterUse.Data,
                    0x20 or 0xA0 or 0xB0 => ClusterUse.Index,
                    _ => ClusterUse.Stream,
                };
                // Setting either bit of 0x8001 on a Data allocation marks the owner.
                if (kind is ClusterUse.Data && (allocation.Flags & 0x8001) != 0)
                    builder.MarkUnfragmentable(owner);
                // Each run carries its disk position (LCN), its length and its position within the
                // stream (VCN).
                foreach (var run in allocation.Runs)
                    builder.Add(owner, kind, run.Lcn, run.Clusters, run.Vcn);
            }
            return true;
        });
    }

    /// <summary>
    /// Has three passes over the same dictionary, and their order matters. Extension records are
    /// folded in first, so later passes see the merged names, attributes and sizes. Directories are
    /// placed next, so that files can find their parents in nodes.
    /// </summary>
    internal static SpaceScanResult Build(string rootPath, IReadOnlyDictionary<ulong, NtfsRecord> records, IProgress<SpaceScanProgress>? progress, CancellationToken token, bool limited, Stopwatch elapsed, int skipped = 0)
    {
        progress?.Report(new(records.Count, "tree"));
        // A directory's container attributes (e.g. $I30 index allocation) can be stored in an
        // extension record rather than the base record.
        foreach (var record in records.Values)
        {
            token.ThrowIfCancellationRequested();
            if (record.BaseReference == 0) continue;
            // An extension record whose base is absent, or is itself an extension, is counted as
            // skipped, and its names and attributes are not kept.
            if (!records.TryGetValue(record.BaseReference, out var baseRecord) || baseRecord.BaseReference != 0)
            { skipped++; continue; }
            baseRecord.Names.AddRange(record.Names);
            baseRecord.Attributes |= record.Attributes;
            if (record.Bytes is { } b)
                baseRecord.SetBytes(b);
        }
        // SingleOrDefault throws if two base directories share entry 5 with different sequence
        // numbers. If there are none, the IOException is thrown.
        var rootRecord = records.Values.SingleOrDefault(r => (r.Reference & 0xFFFF_FFFF_FFFFUL) is 5 && r.BaseReference == 0 && r.Directory)
            ?? throw new IOException("The MFT does not contain its root directory.");
        var root = new SpaceNode(rootPath, true, 0);
        var nodes = new Dictionary<ulong, SpaceNode> { [rootRecord.Reference] = root };
        var unusable = new HashSet<ulong>();
        var timer = Stopwatch.StartNew();
        foreach (var record in records.Values)
        {
            token.ThrowIfCancellationRequested();
            if (!record.Directory || record.BaseReference != 0 || nodes.ContainsKey(record.Reference) || unusable.Contains(record.Reference)) continue;
            var missing = new Stack<NtfsRecord>();
            var seen = new HashSet<ulong>();
            var current = record;
            // Walks parent links until it reaches a placed node. It stops at a system record
            // (below 16), a record already marked unusable, a cycle, a reparse point, or a
            // non-directory with an attribute list and no size. It also stops when the chosen
            // parent is missing, is not a directory or is an extension. For A under B under the
            // root, it pushes A and then B, and stops at the root.
            while (!nodes.ContainsKey(current.Reference))
            {
                if ((current.Reference & 0xFFFF_FFFF_FFFFUL) < 16 || unusable.Contains(current.Reference) || !seen.Add(current.Reference) || (current.Attributes & FileAttributes.ReparsePoint) is not 0 || (current.Bytes is null && current.HasAttributeList && !current.Directory)) break;
                var nameLink = ChooseName(current);
                if (nameLink is null || !records.TryGetValue(nameLink.Parent, out var parent) || !parent.Directory || parent.BaseReference != 0) break;
                missing.Push(current);
                current = parent;
            }
            // After a failed walk, the record that stopped it and every pushed record go into
            // unusable. Each one counts as skipped once, so later walks through them stop at once.
            if (!nodes.TryGetValue(current.Reference, out var parentNode)) { if (unusable.Add(current.Reference)) skipped++; foreach (var miss in missing) if (unusable.Add(miss.Reference)) skipped++; continue; }
            // Popping creates nodes from the top down, so each new node's parent already exists.
            // Every pushed record is a directory and gets size 0.
            while (missing.TryPop(out var miss))
            {
                token.ThrowIfCancellationRequested();
                var nameLink = ChooseName(miss)!;
                var node = new SpaceNode(Path.Combine(parentNode.Path, nameLink.Name), miss.Directory, miss.Directory ? 0 : miss.Bytes!.Value) { Parent = parentNode };
                nodes.Add(miss.Reference, node); parentNode.children.Add(node);
                parentNode = node;
            }
            // Progress is reported at most every 200 ms, counting nodes placed so far.
            if (timer.ElapsedMilliseconds < 200) continue;
            progress?.Report(new(nodes.Count, "tree")); timer.Restart();
        }
        foreach (var record in records.Values)
        {
            token.ThrowIfCancellationRequested();
            if (record.Directory || record.BaseReference != 0) continue;
            // System records, reparse points and attribute-list records with no size are counted
            // as skipped, not attached.
            if ((record.Reference & 0xFFFF_FFFF_FFFFUL) < 16 || (record.Attributes & FileAttributes.ReparsePoint) is not 0 || record.Bytes is null && record.HasAttributeList) { skipped++; continue; }
            // A file with several hard links gets one node, under the first name (in Names order)
            // whose parent directory was placed. If no parent was placed, the file is skipped.
            var name = Names(record).FirstOrDefault(n => nodes.ContainsKey(n.Parent));
            if (name is null) { skipped++; continue; }
            var parent = nodes[name.Parent];
            var node = new SpaceNode(Path.Combine(parent.Path, name.Name), false, record.Bytes ?? 0) { Parent = parent };
            parent.children.Add(node);
            if (timer.ElapsedMilliseconds < 200) continue;
            progress?.Report(new(records.Count, "tree")); timer.Restart();
        }
        SpaceScan.Sum(root, token);
        return new(root, "mft", records.Count, skipped, limited, elapsed.Elapsed);
    }

    /// <summary>
    /// Names outside namespace 0 sort before namespace-0 names. Ties are broken by parent reference
    /// and then by ordinal name, so the chosen name is the same on every scan.
    /// </summary>
    static IOrderedEnumerable<NtfsRecord.NameLink> Names(NtfsRecord record) => record.Names.OrderBy(n => n.Namespace is 0 ? 1 : 0).ThenBy(n => n.Parent).ThenBy(n => n.Name, StringComparer.Ordinal);

    internal static NtfsRecord.NameLink? ChooseName(NtfsRecord record) => Names(record).FirstOrDefault();

    /// <summary>
    /// Sorts runs by VCN and rejects overlaps, empty runs and runs that end beyond the volume's
    /// cluster count; the bound is written as a subtraction so it cannot overflow. When complete is
    /// set, gaps are rejected too, and the runs must cover MftLength rounded up to clusters:
    /// cluster 4096 and MftLength 10000 need 3 clusters.
    /// </summary>
    static void ValidateRuns(IReadOnlyList<NtfsRecord.Run> runs, NtfsGeometry geometry, bool complete)
    {
        long expected = 0;
        foreach (var run in runs.OrderBy(r => r.Vcn))
        {
            if (run.Vcn < expected || complete && run.Vcn != expected || run.Clusters <= 0 || run.Lcn < 0 || run.Lcn > geometry.VolumeLength / geometry.Cluster - run.Clusters) throw new IOException("Invalid or overlapping $MFT cluster runs.");
            expected = checked(run.Vcn + run.Clusters);
        }
        if (complete && expected < (geometry.MftLength + geometry.Cluster - 1) / geometry.Cluster) throw new IOException("Incomplete $MFT cluster map.");
    }

    /// <summary>
    /// Steps through the byte range one run at a time and fails on the first byte no run covers.
    /// With cluster 4096, a run at VCN 0 of 2 clusters, position 6000 and count 4000, the first
    /// chunk is 2192 bytes, and then byte 8192 is unmapped, so the result is false.
    /// </summary>
    static bool IsMapped(IReadOnlyList<NtfsRecord.Run> runs, NtfsGeometry geometry, long position, int count)
    {
        while (count > 0)
        {
            var run = runs.FirstOrDefault(r => position / geometry.Cluster >= r.Vcn && position / geometry.Cluster < r.Vcn + r.Clusters);
            if (run is null) return false;
            var chunk = (int)Math.Min(count, checked((run.Vcn + run.Clusters) * geometry.Cluster - position));
            count -= chunk; position += chunk;
        }
        return true;
    }

    /// <summary>
    /// Maps a logical MFT offset to a physical one and splits reads at run boundaries. With a run
    /// at VCN 2, LCN 100 and cluster 4096, position 9000 has offset 808 and is read at 410408.
    /// </summary>
    static void ReadLogical(IRawVolumeReader reader, IReadOnlyList<NtfsRecord.Run> runs, NtfsGeometry geometry, long position, byte[] buffer, int destination, int count, CancellationToken token)
    {
        while (count > 0)
        {
            token.ThrowIfCancellationRequested();
            var run = runs.FirstOrDefault(r => position / geometry.Cluster >= r.Vcn && position / geometry.Cluster < r.Vcn + r.Clusters) ?? throw new NotSupportedException("Required MFT metadata lies outside the known cluster map.");
            var offset = checked(position - run.Vcn * geometry.Cluster);
            var chunk = (int)Math.Min(count, checked(run.Clusters * geometry.Cluster - offset));
            reader.Read(checked(run.Lcn * geometry.Cluster + offset), buffer, destination, chunk);
            position += chunk; destination += chunk; count -= chunk;
        }
    }
}

internal sealed record NtfsGeometry(int Sector, int Cluster, int Record, long MftLength, long MftLcn, long VolumeLength)
{
    internal void Validate()
    {
        static bool Power(int n) => n > 0 && (n & (n - 1)) == 0;
        // Sector, cluster and record sizes must be powers of two within range, with the cluster no
        // smaller than the sector. The MFT must hold at least six whole records and must not be
        // longer than the volume, and its first cluster must leave room for one record before the
        // volume's end.
        if (!Power(Sector) || Sector is < 512 or > 65536 || !Power(Cluster) || Cluster < Sector || Cluster > 2_097_152 || !Power(Record) || Record is < 512 or > 65536
            || MftLength < Record * 6L || MftLength % Record is not 0
            || MftLcn < 0 || MftLcn > (VolumeLength - Record) / Cluster || MftLength > VolumeLength) throw new IOException("Invalid NTFS volume geometry.");
    }
}

/// Owns one outer volume handle.
internal sealed class NtfsVolumeReader : IRawVolumeReader
{
    readonly RawVolumeReader reader;
    internal NtfsGeometry Geometry { get; }
    /// <summary>
    /// The query must return at least 104 bytes, with version 3.0 or 3.1 at offsets 100 and 102.
    /// The volume length is the value at offset 8 times the sector size at offset 40. The sector
    /// size must equal the handle's own sector size, and the volume length must fit within the
    /// handle's length.
    /// </summary>
    internal NtfsVolumeReader(string root)
    {
        reader = new RawVolumeReader(root);
        try
        {
            var ntfs = reader.Query(0x90064, 128, out var ntfsSize);
            if (ntfsSize < 104 || NtfsRecord.U16(ntfs, 100) is not 3 || NtfsRecord.U16(ntfs, 102) > 1) throw new NotSupportedException("Raw MFT scanning requires NTFS 3.0 or 3.1.");
            // In the checked context, a 32-bit field above int.MaxValue, or a product that
            // overflows, throws OverflowException rather than wrapping.
            Geometry = checked(new((int)NtfsRecord.U32(ntfs, 40), (int)NtfsRecord.U32(ntfs, 44), (int)NtfsRecord.U32(ntfs, 48), NtfsRecord.I64(ntfs, 56), NtfsRecord.I64(ntfs, 64), NtfsRecord.I64(ntfs, 8) * NtfsRecord.U32(ntfs, 40)));
            Geometry.Validate();
            if (Geometry.Sector != reader.Sector || Geometry.VolumeLength > reader.Length) throw new IOException("Inconsistent NTFS volume geometry.");
        }
        catch { reader.Dispose(); throw; }
    }
    public void Read(long offset, byte[] buffer, int destination, int count) => reader.Read(offset, buffer, destination, count);
    public void Dispose() => reader.Dispose();
}

/// SMART health of an NVMe controller: critical warning bits, composite temperature, wear,
/// error counters and the throttle counters.
internal static class NvmeHealthReader
{
    const uint IoctlStorageQueryProperty = 0x002D_1400;
    const uint GenericRead = 0, ShareRead = 1, ShareWrite = 2;
    const int OpenExisting = 3;
    const int StorageDeviceProtocolSpecificProperty = 50, PropertyStandardQuery = 0, ProtocolTypeNvme = 3;
    const int NvmeDataTypeLogPage = 2;
    const int NvmeHealthLogPage = 0x02;
    /// <summary>
    /// The buffer is the 8-byte query header, then 40 bytes of protocol data, then room for the
    /// 512-byte log. It is both input and output.
    /// </summary>
    const int QueryHeader = 8, ProtocolDataSize = 40, DescriptorHeader = 8, HealthSize = 512;

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, int creation, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint controlCode, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    /// Null without administrator rights, on controllers that do not answer the SMART
    /// protocol (SATA, USB bridges), and on any failure: health is context, not a required
    /// part of a space scan.
    public static NvmeHealth? TryRead(int physicalDrive)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var device = CreateFile($"\\\\.\\PhysicalDrive{physicalDrive}", GenericRead, ShareRead | ShareWrite, 0, OpenExisting, 0, 0);
            if (device.IsInvalid) return null;
            var buffer = new byte[QueryHeader + ProtocolDataSize + HealthSize];
            WriteUInt32(buffer, 0, StorageDeviceProtocolSpecificProperty);
            WriteUInt32(buffer, 4, PropertyStandardQuery);
            const int data = QueryHeader;
            WriteUInt32(buffer, data, ProtocolTypeNvme);
            WriteUInt32(buffer, data + 4, NvmeDataTypeLogPage);
            WriteUInt32(buffer, data + 8, NvmeHealthLogPage);
            WriteUInt32(buffer, data + 12, 0); // Controller-wide log page, not a namespace.
            WriteUInt32(buffer, data + 16, ProtocolDataSize);
            // The log is requested right after the 40-byte protocol block. Reply offsets are added
            // to 8, so an offset of 40 puts the log at 48, and 48 + 512 exactly fills the 560-byte
            // buffer.
            WriteUInt32(buffer, data + 20, HealthSize);
            if (!DeviceIoControl(device, IoctlStorageQueryProperty, buffer, buffer.Length, buffer, buffer.Length, out _, 0)) return null;
            const int descriptor = data;
            var dataOffset = checked((int)ReadUInt32(buffer, descriptor + 16));
            var dataLength = ReadUInt32(buffer, descriptor + 20);
            var log = descriptor + dataOffset;
            // Rejects a short log or one that would run past the buffer. The checked cast above
            // turns an offset above int.MaxValue into an OverflowException, which is caught below.
            if (dataLength < HealthSize || log < 0 || log + HealthSize > buffer.Length) return null;
            return Parse(buffer.AsSpan(log, HealthSize));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (Win32Exception) { return null; }
        catch (OverflowException) { return null; }
    }

    /// The NVMe SMART/Health log (512 bytes, log identifier 02h) per NVMe base spec.
    internal static NvmeHealth Parse(ReadOnlySpan<byte> log)
    {
        if (log.Length < HealthSize)
            throw new ArgumentException("The NVMe health log has 512 bytes.", nameof(log));
        // Temperatures are stored in kelvin, and 0 means not reported: 300 becomes 27, 0 stays 0.
        int Celsius(int kelvin) => kelvin <= 0 ? 0 : kelvin - 273;
        var sensors = new List<int>();
        // Reads eight 16-bit sensor slots at offsets 200 to 214; zero slots are left out of the
        // list.
        for (var at = 200; at < 216; at += 2)
        {
            var kelvin = NtfsRecord.U16(log, at);
            if (kelvin > 0) sensors.Add(Celsius(kelvin));
        }
        return new(
            log[0], Celsius(NtfsRecord.U16(log, 1)), log[3], log[4], log[5],
            ReadCounter(log, 32), ReadCounter(log, 48), ReadCounter(log, 64), ReadCounter(log, 80),
            ReadCounter(log, 96), ReadCounter(log, 112), ReadCounter(log, 128), ReadCounter(log, 144),
            ReadCounter(log, 160), ReadCounter(log, 176))
        {
            WarningTemperatureMinutes = NtfsRecord.U32(log, 192),
            CriticalTemperatureMinutes = NtfsRecord.U32(log, 196),
            SensorCelsius = sensors,
            LightThrottleCount = NtfsRecord.U32(log, 216), HeavyThrottleCount = NtfsRecord.U32(log, 220),
            LightThrottleSeconds = NtfsRecord.U32(log, 224), HeavyThrottleSeconds = NtfsRecord.U32(log, 228),
        };
    }

    static uint ReadUInt32(byte[] b, int o) => BitConverter.ToUInt32(b, o);
    /// <summary>
    /// Writes four bytes in the machine's byte order; a negative value is written as its
    /// two's-complement bits.
    /// </summary>
    static void WriteUInt32(byte[] b, int o, int value) => BitConverter.GetBytes(value).CopyTo(b, o);

    internal static ulong ReadCounter(ReadOnlySpan<byte> b, int o) => NtfsRecord.U64(b, o);
}
