/*
 * Walks an exFAT volume read through a raw reader and builds a tree of SpaceNode entries for every
 * file and directory, optionally also recording which clusters each object owns. Geometry comes
 * from the primary boot region, or from the backup region if the primary fails validation.
 * Directories are queued by first cluster and parsed entry set by entry set, and the FAT is read
 * through a page cache. Newly found subdirectories go back onto the queue. After the walk, the
 * boot sector is read again so that a volume that changed mid-scan is rejected, and sizes are
 * summed up the tree.
 */
namespace RENDAREN.Storage;

using System.Diagnostics;

internal static class ExFatSpaceIndex
{
    /// <summary>
    /// Heap cluster numbers start at 2 because FAT entries 0 and 1 are reserved. Subtracting this
    /// base turns a cluster number into the zero-based heap index passed to ClusterMapBuilder, so
    /// cluster 2 becomes 0.
    /// </summary>
    private const long FatMetadataBase = 2;
    private const byte EntryBitmap = 0x81;
    private const byte EntryUpcase = 0x82;
    private const byte EntryLabel = 0x83;
    private const byte EntryFile = 0x85;
    private const byte EntryStream = 0xC0;

    /// <summary>
    /// Opens the volume itself and disposes the reader when the scan returns, without recording
    /// cluster ownership.
    /// </summary>
    internal static SpaceScanResult Scan(string rootPath, IProgress<SpaceScanProgress>? progress,
        CancellationToken token, int? limit, Stopwatch elapsed)
    {
        using var reader = new RawVolumeReader(rootPath);
        return ScanImage(rootPath, reader, reader.Sector, reader.Length,
            progress, token, limit, elapsed, null);
    }

    /// <summary>
    /// Ownership mode: the scan runs with no entry limit and its own stopwatch, and the returned
    /// tree is discarded because only the entries added to owners matter.
    /// </summary>
    internal static void CollectOwners(string rootPath, IRawVolumeReader reader, int sector, long volumeLength,
        ClusterMapBuilder owners, IProgress<SpaceScanProgress>? progress, CancellationToken token)
    {
        ScanImage(rootPath, reader, sector, volumeLength, progress, token, null,
            Stopwatch.StartNew(), owners);
    }

    /// <summary>
    /// Owner keys are handed out in discovery order. The root is 1, and each file, directory or
    /// special object takes the next value of key, which is also the parent key passed for nested
    /// entries.
    /// </summary>
    internal static SpaceScanResult ScanImage(string rootPath, IRawVolumeReader reader, int sector,
        long volumeLength, IProgress<SpaceScanProgress>? progress, CancellationToken token,
        int? limit, Stopwatch elapsed, ClusterMapBuilder? owners = null)
    {
        token.ThrowIfCancellationRequested();
        // A limit of zero or a negative limit is rejected, while null means unlimited.
        if (limit is < 1)
            throw new ArgumentOutOfRangeException(nameof(limit));
        var geometry = ReadGeometry(reader, sector, volumeLength);
        var fat = new Fat(reader, geometry);
        var root = new SpaceNode(rootPath, true);
        var key = 1UL;
        owners?.DescribeRoot(key, rootPath);
        // Ordering by first cluster makes directories read in roughly ascending disk order rather
        // than in tree order.
        var work = new PriorityQueue<Work, uint>();
        // The root has no declared length, so GetRuns follows its FAT chain until the end marker.
        work.Enqueue(new(root, geometry.Root, null, false, key), geometry.Root);
        // Shared by every directory in this scan, so a cluster reached from two directories, or a
        // loop in a chain, is detected.
        var queued = new HashSet<uint>();
        // 1 MiB is a multiple of 32 and cluster sizes are powers of two, so every chunk holds
        // whole directory entries. Entry sets can still span chunks and runs, which is why the
        // parser keeps state between calls.
        var buffer = new byte[1 << 20];
        var watch = Stopwatch.StartNew();
        var scanned = 0;
        var stopped = false;
        progress?.Report(new(0, "exfat", null));
        while (work.TryDequeue(out var item, out _))
        {
            token.ThrowIfCancellationRequested();
            // The directory's own clusters are recorded as Index use before any entry is parsed.
            var runs = GetRuns(item, geometry, fat, queued, token);
            foreach (var run in runs)
                owners?.Add(item.Key, ClusterUse.Index, run.First - FatMetadataBase, run.Count);
            // A fresh parser per directory. Only the root's parser may collect allocation-bitmap
            // and upcase-table entries.
            var parser = new DirectoryParser(item.Node == root, geometry);
            var finished = false;
            foreach (var run in runs)
            {
                var remaining = checked((long)run.Count * geometry.Cluster);
                var position = geometry.Offset(run.First);
                for (long done = 0; done < remaining && !finished && !stopped;)
                {
                    token.ThrowIfCancellationRequested();
                    var n = (int)Math.Min(buffer.Length, remaining - done);
                    reader.Read(position + done, buffer, 0, n);
                    done += n;
                    for (var at = 0; at < n; at += 32)
                    {
                        token.ThrowIfCancellationRequested();
                        // A type byte of 0 marks the end of the directory. Finish throws if an
                        // entry set was left incomplete, and any clusters after this point are not
                        // read.
                        if (buffer[at] == 0)
                        {
                            parser.Finish();
                            finished = true;
                            break;
                        }
                        var entry = parser.Accept(buffer.AsSpan(at, 32));
                        if (entry is null)
                            continue;
                        // The limit is tested before counting, so with limit 3 three entries are
                        // kept and the fourth sets stopped and is discarded.
                        if (limit is { } requested && scanned >= requested)
                        {
                            stopped = true;
                            break;
                        }
                        scanned++;
                        var node = new SpaceNode(Path.Combine(item.Node.Path, entry.Name),
                            entry.Directory, entry.Directory ? 0 : entry.Length) { Parent = item.Node };
                        item.Node.children.Add(node);
                        var childKey = ++key;
                        owners?.Describe(childKey, item.Key, entry.Name, entry.Directory);
                        // The byte length is rounded up to clusters, so with 4096-byte clusters a
                        // 5000-byte file owns 2 clusters.
                        if (owners is not null && !entry.Directory && entry.Length > 0)
                            AddChain(owners, childKey, entry.First,
                                (entry.Length + geometry.Cluster - 1) / geometry.Cluster,
                                entry.Contiguous, geometry, fat, token);
                        // An empty directory gets a node but is never queued, because it has no
                        // clusters to read.
                        if (entry.Directory && entry.Length > 0)
                            work.Enqueue(new(node, entry.First, entry.Length, entry.Contiguous, childKey),
                                entry.First);
                    }
                    // Progress is checked only after each chunk, so reports come at most about
                    // every 200 ms.
                    if (watch.ElapsedMilliseconds >= 200)
                    {
                        progress?.Report(new(scanned, "exfat", null));
                        watch.Restart();
                    }
                }
                if (finished || stopped)
                    break;
            }
            // Finish is skipped after a stop because the abandoned entry set may legitimately be
            // half read.
            if (!stopped)
                parser.Finish();
            if (stopped)
                break;
            if (owners is not null)
            {
                // Only the root's parser can fill Specials. They are described under the root key
                // 1.
                foreach (var (type, first, length) in parser.Specials)
                {
                    var specialKey = ++key;
                    var name = type == EntryBitmap ? "allocation-bitmap" : "upcase-table";
                    owners.Describe(specialKey, 1, name, false, true, name);
                    if (length > 0)
                        AddChain(owners, specialKey, first, (length + geometry.Cluster - 1) / geometry.Cluster,
                            false, geometry, fat, token);
                }
            }
        }
        if (owners is not null)
            AddBadClusters(owners, ++key, reader, geometry, token);
        token.ThrowIfCancellationRequested();
        // The boot sector is read again after the walk. A different serial number (offset 100) or
        // active-FAT bit (offset 106) means the tree may mix two volume states.
        var after = new byte[sector];
        reader.Read(0, after, 0, sector);
        if (NtfsRecord.U32(after, 100) != geometry.Serial ||
            (NtfsRecord.U16(after, 106) & 1) != geometry.ActiveFat)
            throw new IOException("exFAT volume identity or active FAT changed during scanning.");
        SpaceScan.Sum(root, token);
        return new(root, "exfat", scanned, 0, stopped, elapsed.Elapsed, null);
    }

    // ---- Bounded boot geometry and cluster traversal ----

    private static Geometry ReadGeometry(IRawVolumeReader reader, int sector, long length)
    {
        // The sector size must be a power of two from 512 to 4096, and the volume must hold both
        // 12-sector boot regions.
        if (sector is < 512 or > 4096 || ((sector - 1) & sector) != 0 || length < 24L * sector)
            throw new IOException("Invalid exFAT sector size or volume length.");
        var both = new byte[12L * sector * 2];
        reader.Read(0, both, 0, both.Length);
        var first = both.AsSpan(0, 12 * sector);
        Geometry geometry;
        // Only an IOException from the primary region triggers the backup, and a failure in the
        // backup then propagates.
        try { geometry = ParseBoot(first, sector, length); }
        catch (IOException)
        {
            geometry = ParseBoot(both.AsSpan(12 * sector), sector, length);
            // Only a validated backup boot sector may replace the primary one.
            // FAT choice remains constrained by NumberOfFats.
            if (NtfsRecord.U32(both, 100) != geometry.Serial)
                throw new IOException("exFAT boot copies disagree on volume identity.");
            // Offsets 100 and 106 of the buffer read the primary region's raw fields, even though
            // the primary failed validation.
            if ((NtfsRecord.U16(both, 106) & 1) != geometry.ActiveFat)
                throw new IOException("exFAT backup boot has stale active-FAT information.");
        }
        return geometry;
    }

    private static Geometry ParseBoot(ReadOnlySpan<byte> boot, int sector, long physicalLength)
    {
        // Checks the exFAT signature, the 0xAA55 boot marker, the zeroed legacy BPB area and major
        // revision 1 (byte 105).
        var invalid = !boot.Slice(3, 8).SequenceEqual("EXFAT   "u8) ||
                      NtfsRecord.U16(boot, 510) != 0xaa55 ||
                      boot.Slice(11, 53).IndexOfAnyExcept((byte)0) >= 0 ||
                      NtfsRecord.U16(boot, 104) >> 8 != 1;
        if (!invalid)
            invalid = boot[108] is < 9 or > 12;
        // Byte 108 holds log2 of the sector size and must match the caller's sector size. Byte 109
        // holds log2 of sectors per cluster, and the limit keeps clusters at or below 32 MiB.
        if (invalid || 1 << boot[108] != sector || boot[109] > 25 - boot[108])
            invalid = true;
        if (!invalid)
            invalid = boot[110] is < 1 or > 2;
        if (invalid)
            throw new IOException("Invalid or unsupported exFAT boot sector.");
        // Sector 11 of the region must repeat the 32-bit checksum of sectors 0 to 10 in every
        // 4-byte slot.
        var checksum = BootChecksum(boot[..(11 * sector)]);
        for (var at = 11 * sector; at < 12 * sector; at += 4)
            if (NtfsRecord.U32(boot, at) != checksum)
                throw new IOException("exFAT boot checksum mismatch.");

        // Volume length, FAT offset, FAT length and heap offset are stored in sectors and
        // converted to bytes with overflow checks.
        var offset = checked((long)NtfsRecord.U64(boot, 72) * sector);
        var fatOffset = checked((long)NtfsRecord.U32(boot, 80) * sector);
        var fatLength = checked((long)NtfsRecord.U32(boot, 84) * sector);
        var heapOffset = checked((long)NtfsRecord.U32(boot, 88) * sector);
        var clusters = NtfsRecord.U32(boot, 92);
        var root = NtfsRecord.U32(boot, 96);
        var cluster = sector << boot[109];
        var activeFat = NtfsRecord.U16(boot, 106) & 1;
        // The FAT must cover entries 0 to clusters+1. The heap must start after all FATs and end
        // inside the volume, and the root must lie in the heap. Capping the count at 0xFFFFFFF5
        // keeps valid cluster numbers below the bad and end-of-chain values.
        if (clusters is < 1 or > 0xFFFFFFF5U ||
            offset > physicalLength || offset < 24L * sector ||
            fatOffset < 24L * sector || fatLength < (long)((clusters + 2UL) * 4) ||
            heapOffset < fatOffset + fatLength * boot[110] ||
            heapOffset + (long)clusters * cluster > offset ||
            activeFat >= boot[110] || root < 2 || root - 2 >= clusters)
            throw new IOException("Invalid exFAT allocation geometry.");
        // With two FATs, the active flag picks the second table by adding one FAT length to its
        // offset.
        return new(sector, cluster, offset,
            fatOffset + activeFat * fatLength, fatLength, heapOffset, clusters, root, activeFat,
            NtfsRecord.U32(boot, 100));
    }

    /// <summary>
    /// A rotate-right-and-add over every byte except the volume flags (106 and 107) and the
    /// percent-in-use byte (112). For bytes {1, 2}: 1, then 0x80000000 + 2 = 0x80000002.
    /// </summary>
    internal static uint BootChecksum(ReadOnlySpan<byte> data)
    {
        uint checksum = 0;
        for (var i = 0; i < data.Length; i++)
            if (i is not (106 or 107 or 112))
                checksum = (checksum >> 1 | checksum << 31) + data[i];
        return checksum;
    }

    private static void AddChain(ClusterMapBuilder owners, ulong key, uint first, long clusters,
        bool contiguous, Geometry geometry, Fat fat, CancellationToken token)
    {
        // Called only for its range check, so that a first cluster outside the heap throws before
        // any run is added.
        geometry.Offset(first);
        if (contiguous)
        {
            owners.Add(key, ClusterUse.Data, first - FatMetadataBase, clusters);
            return;
        }
        // Walks the chain for exactly the requested count and merges consecutive cluster numbers
        // into runs. seen is the chain position where each run starts. A chain 10,11,12,20 becomes
        // (8, count 3, at 0) and (18, count 1, at 3).
        var current = first;
        var runFirst = first;
        long count = 0, seen = 0;
        for (long index = 0; index < clusters; index++)
        {
            if ((index & 0xFFF) == 0)
                token.ThrowIfCancellationRequested();
            if (count > 0 && current == runFirst + (uint)count)
                count++;
            else
            {
                if (count > 0)
                    owners.Add(key, ClusterUse.Data, runFirst - FatMetadataBase, count, seen);
                count = 1;
                seen = index;
                runFirst = current;
            }
            // Stops before looking up the last cluster's successor, so the FAT entry after the
            // final cluster is never read.
            if (index + 1 == clusters)
                break;
            current = fat.Next(current);
            // An end marker before the counted length means the file's chain is shorter than its
            // size.
            if (current == uint.MaxValue)
                throw new IOException("Truncated exFAT cluster chain.");
        }
        if (count > 0)
            owners.Add(key, ClusterUse.Data, runFirst - FatMetadataBase, count, seen);
    }

    private static void AddBadClusters(ClusterMapBuilder owners, ulong key, IRawVolumeReader reader,
        Geometry geometry, CancellationToken token)
    {
        owners.Describe(key, 1, "bad-clusters", false, false, "bad-clusters");
        var buffer = new byte[1 << 20];
        // Entries 0 and 1 are included in the FAT read so that index c equals the cluster number.
        var clusters = (long)geometry.Clusters + FatMetadataBase;
        long start = -1;
        for (long done = 0; done < clusters;)
        {
            token.ThrowIfCancellationRequested();
            // Reads up to 262144 four-byte entries per pass from the active FAT.
            var n = (int)Math.Min(buffer.Length / 4, clusters - done);
            reader.Read(geometry.FatOffset + done * 4, buffer, 0, n * 4);
            for (var i = 0; i < n; i++)
            {
                var c = done + i;
                // 0xFFFFFFF7 is the exFAT bad-cluster mark. start holds across chunks, so a bad
                // run spanning two reads stays one range.
                var bad = c >= FatMetadataBase && NtfsRecord.U32(buffer, i * 4) == 0xFFFFFFF7;
                if (bad && start < 0)
                    start = c;
                if (!bad && start >= 0)
                {
                    owners.Add(key, ClusterUse.Bad, start - FatMetadataBase, c - start);
                    start = -1;
                }
            }
            done += buffer.Length / 4;
        }
        // Closes a bad run that reaches the last cluster.
        if (start >= 0)
            owners.Add(key, ClusterUse.Bad, start - FatMetadataBase, clusters - start);
    }

    private static IReadOnlyList<Run> GetRuns(Work work, Geometry geometry, Fat fat,
        HashSet<uint> visited, CancellationToken token)
    {
        var runs = new List<Run>();
        var current = work.First;
        long expected = 0;
        // Directory lengths are validated as whole clusters, so 12288 bytes with 4096-byte
        // clusters gives limit 3. The root uses -1, meaning no limit.
        var limit = work.Length is { } n ? n / geometry.Cluster : -1L;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            geometry.Offset(current);
            if (!visited.Add(current))
                throw new IOException("Cyclic or cross-linked exFAT directories.");
            expected++;
            if (limit >= 0 && expected > limit)
                throw new IOException("exFAT directory chain exceeds its declared length.");
            // Extends the last run when the cluster directly follows it, otherwise starts a new
            // run.
            if (runs.Count > 0 && runs[^1].First + runs[^1].Count == current)
                runs[^1] = runs[^1] with { Count = checked(runs[^1].Count + 1) };
            else
                runs.Add(new(current, 1));
            // A contiguous directory has no FAT chain, so the next cluster is simply current + 1
            // until the declared count is reached.
            if (work.Contiguous)
            {
                if (expected == limit)
                    break;
                current = checked(current + 1);
                continue;
            }
            var next = fat.Next(current);
            if (next == uint.MaxValue)
                break;
            current = next;
        }
        // A chain that ends before its declared cluster count is rejected.
        if (limit >= 0 && expected != limit)
            throw new IOException("Truncated exFAT directory allocation.");
        return runs;
    }

    private static Entry ParseEntry(ReadOnlySpan<byte> set, Geometry geometry)
    {
        // A 16-bit rotate-right-and-add over the whole entry set, skipping bytes 2 and 3, where
        // the stored checksum itself lives.
        ushort checksum = 0;
        for (var i = 0; i < set.Length; i++)
            if (i is not (2 or 3))
                checksum = (ushort)((checksum >> 1 | checksum << 15) + set[i]);
        if (checksum != NtfsRecord.U16(set, 2))
            throw new IOException("exFAT directory entry checksum mismatch.");
        var stream = set.Slice(32, 32);
        // The stream extension must carry the allocation-possible flag, no flag bits above bit 1,
        // and a nonzero name length.
        if (stream[0] != EntryStream || (stream[1] & 1) == 0 || (stream[1] & ~3) != 0 || stream[3] == 0)
            throw new IOException("Invalid exFAT stream extension.");
        var nameLength = stream[3];
        // Each name entry holds 15 UTF-16 units, so a 20-character name needs 2 entries after the
        // file and stream entries.
        var nameEntries = (nameLength + 14) / 15;
        if (set.Length < (nameEntries + 2) * 32)
            throw new IOException("Truncated exFAT filename.");
        var name = new char[nameLength];
        for (var part = 0; part < nameEntries; part++)
        {
            var name32 = set.Slice((part + 2) * 32, 32);
            if (name32[0] != 0xC1)
                throw new IOException("Missing exFAT filename entry.");
            for (var i = 0; i < 15 && part * 15 + i < name.Length; i++)
                name[part * 15 + i] = (char)NtfsRecord.U16(name32, 2 + i * 2);
        }
        // Remaining secondaries must be benign; unknown critical ones are rejected.
        for (var at = (nameEntries + 2) * 32; at < set.Length; at += 32)
            if ((set[at] & 0xE0) != 0xE0)
                throw new NotSupportedException("Unknown critical exFAT file secondary.");
        var text = new string(name);
        if (text is "." or ".." || text.Any(c => c < 32 || "\"*/:<>?\\|".Contains(c)))
            throw new IOException("Invalid exFAT path component.");
        var attributes = NtfsRecord.U16(set, 4);
        // Only the read-only, hidden, system, directory and archive bits (mask 0x37) are accepted.
        if ((attributes & ~0x37) != 0)
            throw new NotSupportedException("Unsupported exFAT file attributes.");
        var directory = (attributes & 0x10) != 0;
        var contiguous = (stream[1] & 2) != 0;
        // Data length is at offset 24, valid data length at 8 and first cluster at 20. Contiguous
        // means the no-FAT-chain flag is set.
        var data = checked((long)NtfsRecord.U64(stream, 24));
        var valid = checked((long)NtfsRecord.U64(stream, 8));
        var first = NtfsRecord.U32(stream, 20);
        if (valid > data || data > geometry.Length || (first == 0 && data != 0) ||
            (contiguous && data == 0))
            throw new IOException("Invalid exFAT stream length.");
        if (data > 0)
        {
            geometry.Offset(first);
            // Checks that the last cluster of a contiguous allocation still lies inside the heap.
            if (contiguous && (long)(first - 2UL) + (data + geometry.Cluster - 1L) / geometry.Cluster >
                geometry.Clusters)
                throw new IOException("exFAT contiguous allocation exceeds the heap.");
        }
        // Directories must be fully valid, whole clusters and at most 256 MiB, which is what
        // GetRuns relies on for its count.
        if (directory && (valid != data || data % geometry.Cluster != 0 || data > 256L << 20))
            throw new IOException(
                $"Invalid exFAT directory allocation length for '{text}': data={data}, valid={valid}, cluster={geometry.Cluster}.");
        return new(text, directory, first, data, contiguous);
    }

    private sealed record Geometry(int Sector, int Cluster, long Length, long FatOffset, long FatLength,
        long HeapOffset, uint Clusters, uint Root, int ActiveFat, uint Serial)
    {
        /// <summary>
        /// Heap cluster 2 sits at HeapOffset. With a 0x100000 heap offset and 4096-byte clusters,
        /// cluster 5 maps to 0x100000 + 3 × 4096.
        /// </summary>
        internal long Offset(uint cluster)
        {
            if (cluster < 2 || cluster - 2 >= Clusters)
                throw new IOException("exFAT cluster lies outside the heap.");
            return checked(HeapOffset + ((long)cluster - 2) * Cluster);
        }
    }

    /// <summary>
    /// Caches the active FAT in 64 KiB pages of 16384 entries, each read once per scan. The final
    /// page is cut to the FAT length.
    /// </summary>
    private sealed class Fat(IRawVolumeReader reader, Geometry geometry)
    {
        private const int PageSize = 1 << 16;
        private readonly Dictionary<long, byte[]> pages = new();
        internal uint Next(uint cluster)
        {
            var offset = cluster * 4L;
            var page = offset / PageSize;
            if (!pages.TryGetValue(page, out var data))
            {
                var within = page * PageSize;
                if (within >= geometry.FatLength)
                    throw new IOException("exFAT FAT entry exceeds the table.");
                data = new byte[(int)Math.Min(PageSize, geometry.FatLength - within)];
                reader.Read(geometry.FatOffset + within, data, 0, data.Length);
                pages.Add(page, data);
            }
            var next = NtfsRecord.U32(data, (int)(offset % PageSize));
            // Returns uint.MaxValue as the end-of-chain mark. Free, reserved, bad and out-of-heap
            // values all throw, so callers see only valid heap clusters or the end.
            if (next != uint.MaxValue && (next < 2 || next - 2 >= geometry.Clusters))
                throw new IOException("Invalid/free/bad cluster in an exFAT cluster chain.");
            return next;
        }
    }

    /// <summary>
    /// Stateful across calls: set buffers a file entry set until all its secondaries arrive, and
    /// benignRemaining skips the secondaries of a benign primary entry.
    /// </summary>
    private sealed class DirectoryParser(bool root, Geometry geometry)
    {
        internal readonly List<(byte Type, uint First, long Length)> Specials = new();
        private byte[]? set;
        private int offset;
        private int benignRemaining;
        internal void Finish()
        {
            // Repeat calls are harmless once nothing is pending.
            if (set is not null || benignRemaining > 0)
                throw new IOException("Truncated exFAT directory entry set.");
        }
        internal Entry? Accept(ReadOnlySpan<byte> entry)
        {
            var type = entry[0];
            if (set is not null)
            {
                // Any entry arriving while a set is open must be an in-use secondary. A deleted or
                // primary entry there throws.
                if ((type & 0xC0) != 0xC0)
                    throw new IOException("Invalid exFAT secondary entry.");
                entry.CopyTo(set.AsSpan(offset, 32));
                offset += 32;
                if (offset < set.Length)
                    return null;
                var complete = set;
                set = null;
                return ParseEntry(complete, geometry);
            }
            if (benignRemaining > 0)
            {
                if ((type & 0xC0) != 0xC0)
                    throw new IOException("Invalid benign exFAT entry set.");
                benignRemaining--;
                return null;
            }
            // Unused and deleted entries outside a set are skipped. Type 0 never reaches here
            // because the caller stops on it.
            if ((type & 0x80) == 0)
                return null;
            if (type == EntryFile)
            {
                if (entry[1] < 2)
                    throw new IOException("Missing exFAT stream/name entries.");
                // Byte 1 is the secondary count, so the buffer holds the primary plus every
                // secondary.
                set = new byte[(entry[1] + 1) * 32];
                entry.CopyTo(set);
                offset = 32;
                return null;
            }
            // The allocation bitmap, upcase table and volume label are accepted only in the root.
            // The label owns no clusters, so it is not kept.
            if (root && type is EntryBitmap or EntryUpcase or EntryLabel)
            {
                if (type != EntryLabel)
                    Specials.Add((type, NtfsRecord.U32(entry, 20), checked((long)NtfsRecord.U64(entry, 24))));
                return null;
            }
            // A benign primary entry with unknown content is skipped along with the secondary
            // count stored in its byte 1.
            if ((type & 0xE0) == 0xA0)
            {
                benignRemaining = entry[1];
                return null;
            }
            throw new NotSupportedException("Unsupported critical exFAT directory entry.");
        }
    }

    /// <summary>
    /// Length is null only for the root, whose size is found from its FAT chain.
    /// </summary>
    private sealed record Work(SpaceNode Node, uint First, long? Length, bool Contiguous, ulong Key);
    private sealed record Run(uint First, uint Count);
    private sealed record Entry(string Name, bool Directory, uint First, long Length, bool Contiguous);
}
