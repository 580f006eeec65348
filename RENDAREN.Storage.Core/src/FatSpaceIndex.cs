/*
 * Builds a size tree of files and directories by reading a FAT12, FAT16 or FAT32 volume's raw
 * bytes, without going through the file system. ReadGeometry parses and checks the boot sector,
 * Fat looks up cluster-chain links through a bounded page cache, and DirectoryParser turns 32-byte
 * directory slots into names. ScanImage walks directories through a priority queue ordered by
 * first cluster, and can also record every cluster's owner in a ClusterMapBuilder. At the end it
 * re-reads the volume serial and throws if it changed.
 */
using System.Text;
using System.Runtime.InteropServices;
namespace RENDAREN.Storage;

/// <summary>Walks a FAT12/16/32 volume directly.</summary>
internal static class FatSpaceIndex
{
    /// <summary>
    /// Caps one directory at 2 MiB, which is 65,536 slots of 32 bytes; DirectoryRuns still allows a
    /// single cluster when one cluster is larger than this.
    /// </summary>
    private const long MaximumDirectory = 2 * 1024 * 1024;

    internal static SpaceScanResult Scan(string rootPath, IProgress<SpaceScanProgress>? progress,
        CancellationToken token, int? limit, System.Diagnostics.Stopwatch elapsed)
    {
        // The reader is disposed when the scan returns or throws, so nothing it returns keeps the
        // volume open.
        using var reader = new RawVolumeReader(rootPath);
        return ScanImage(rootPath, reader, reader.Sector, reader.Length, progress, token, limit, elapsed);
    }

    /// <summary>
    /// Runs the same walk only to fill owners, with no entry limit; the SpaceScanResult is
    /// discarded.
    /// </summary>
    internal static void CollectOwners(string rootPath, IRawVolumeReader reader, int sector,
        long volumeLength, ClusterMapBuilder owners, IProgress<SpaceScanProgress>? progress,
        CancellationToken token)
        => ScanImage(rootPath, reader, sector, volumeLength, progress, token, null,
            System.Diagnostics.Stopwatch.StartNew(), owners);

    internal static SpaceScanResult ScanImage(string rootPath, IRawVolumeReader reader,
        int sector, long volumeLength, IProgress<SpaceScanProgress>? progress,
        CancellationToken token, int? limit, System.Diagnostics.Stopwatch elapsed,
        ClusterMapBuilder? owners = null)
    {
        // A limit of 0 or below is rejected, while null means unlimited.
        token.ThrowIfCancellationRequested();
        if (limit is < 1) throw new ArgumentOutOfRangeException(nameof(limit));
        var geometry = ReadGeometry(reader, sector, volumeLength);
        var fat = new Fat(reader, geometry);
        var root = new SpaceNode(rootPath, true);
        ulong nextKey = 1;
        // The root always has key 1; each entry found later takes the next key, and the
        // bad-cluster record takes the key after the last entry.
        owners?.DescribeRoot(nextKey, rootPath);
        // FAT has no B-tree. Directories are visited in the order of their
        // first cluster, so reads move forward across the volume.
        var work = new PriorityQueue<Work, uint>();
        // On FAT32 the root is an ordinary cluster chain starting at RootCluster; on FAT12/16
        // First 0 marks the fixed root region. Priority 0 makes the root come off the queue first.
        work.Enqueue(new Work(root, geometry.Bits == 32 ? geometry.RootCluster : 0, nextKey), 0);
        // Shared by every DirectoryRuns call, so a cluster reached by two directory chains throws
        // rather than being parsed twice.
        var active = new HashSet<uint>();
        var transfer = new byte[64 * 1024];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        int emitted = 0;
        bool truncated = false;
        progress?.Report(new SpaceScanProgress(0, "fat"));
        while (!truncated && work.TryDequeue(out var current, out _))
        {
            token.ThrowIfCancellationRequested();
            // Read one directory's cluster runs in bounded chunks, then
            // continue with the child queue.
            var ranges = current.First == 0
                ? new List<(long, long)> { (geometry.RootOffset, geometry.RootEntries * 32L) }
                : DirectoryRuns(current.First, geometry, fat, active, token)
                    .Select(r => { owners?.Add(current.Key, ClusterUse.Index, r.First - 2, r.Count);
                        // ToList runs the lambda right away, so each directory's Index ownership
                        // is recorded before its bytes are read. Owner cluster numbers are
                        // zero-based, hence First - 2.
                        return (geometry.Offset(r.First), r.Count * geometry.Cluster); }).ToList();
            // A new parser for each directory keeps partial long-name state from carrying over
            // into another directory.
            var parser = new DirectoryParser(geometry);
            foreach (var (offset, total) in ranges)
            {
                bool end = false;
                for (long done = 0; done < total && !end && !truncated; )
                {
                    token.ThrowIfCancellationRequested();
                    // Root regions and clusters are multiples of 32 bytes, so each chunk holds
                    // whole slots and the inner loop never splits an entry.
                    int n = (int)Math.Min(transfer.Length, total - done);
                    reader.Read(offset + done, transfer, 0, n); done += n;
                    for (int slot = 0; slot + 32 <= n; slot += 32)
                    {
                        var entry = transfer.AsSpan(slot, 32);
                        // A first byte of 0 ends the directory, so later chunks and runs of it are
                        // skipped through end.
                        if (entry[0] == 0) { end = true; break; }
                        var e = parser.Accept(entry);
                        if (e == null) continue;
                        // Truncation is only flagged when an entry beyond the limit is actually
                        // found. With limit 3 and exactly 3 entries, truncated stays false.
                        if (limit is { } max && emitted >= max) { truncated = true; break; }
                        emitted++;
                        var node = new SpaceNode(Path.Combine(current.Node.Path, e.Name), e.Directory, e.Length) { Parent = current.Node };
                        current.Node.children.Add(node);
                        ulong key = ++nextKey;
                        owners?.Describe(key, current.Key, e.Name, e.Directory);
                        // Subdirectories are queued by first cluster, so they are visited in
                        // ascending cluster order whatever their depth.
                        if (e.Directory) work.Enqueue(new Work(node, e.First, key), e.First);
                        else if (owners != null && e.Length > 0)
                            AddChain(owners, key, e.First, (e.Length + geometry.Cluster - 1) / geometry.Cluster,
                                geometry, fat, token);
                    }
                    // Progress is reported at most about every 200 ms and only between chunks.
                    if (clock.ElapsedMilliseconds >= 200)
                    {
                        progress?.Report(new SpaceScanProgress(emitted, "fat")); clock.Restart();
                    }
                }
                if (end || truncated) break;
            }
        }
        token.ThrowIfCancellationRequested();
        // Runs only after the whole walk, so bad clusters are recorded once for the volume.
        if (owners != null) AddBadClusters(owners, ++nextKey, fat, geometry, token);
        // The selected FAT volume may be concurrently unmounted or remounted.
        // Never accept its bytes without proving the boot sector identity.
        byte[] boot = new byte[sector]; reader.Read(0, boot, 0, sector);
        // The serial read at the start is compared with a fresh read, so a volume swapped mid-scan
        // fails instead of yielding a mixed tree.
        if (NtfsRecord.U32(boot, geometry.SerialOffset) != geometry.Serial)
            throw new IOException("FAT volume identity changed during scanning.");
        // Runs only after the identity check passes.
        SpaceScan.Sum(root, token);
        return new SpaceScanResult(root, "fat", emitted, 0, truncated, elapsed.Elapsed);
    }

    private static Geometry ReadGeometry(IRawVolumeReader reader, int sector, long length)
    {
        // Sector size must be a power of two from 512 to 4096 and must match the size stored in
        // the boot sector.
        if (sector is < 512 or > 4096 || (sector & (sector - 1)) != 0)
            throw new IOException("Invalid FAT sector size.");
        var boot = new byte[sector]; reader.Read(0, boot, 0, sector);
        int spc = boot[13]; int reserved = NtfsRecord.U16(boot, 14); int fats = boot[16];
        int rootEntries = NtfsRecord.U16(boot, 17);
        // The 16-bit fields hold 0 when the value needs the 32-bit field instead.
        long total = NtfsRecord.U16(boot, 19) is 0 ? NtfsRecord.U32(boot, 32) : NtfsRecord.U16(boot, 19);
        long spf = NtfsRecord.U16(boot, 22) is 0 ? NtfsRecord.U32(boot, 36) : NtfsRecord.U16(boot, 22);
        // Cluster size is capped at 256 KiB, and the volume must fit inside the reported device
        // length.
        if (NtfsRecord.U16(boot, 510) != 0xAA55 || NtfsRecord.U16(boot, 11) != sector ||
            spc == 0 || (spc & (spc - 1)) != 0 || (long)spc * sector > 256 * 1024 ||
            reserved == 0 || fats is < 1 or > 2 || total == 0 || spf == 0 ||
            total * sector > length) throw new IOException("Invalid or unsupported FAT boot sector.");
        // Root sectors round up. For example, 512 entries × 32 = 16,384 bytes, which is 32 sectors
        // of 512.
        long rootBlocks = (rootEntries * 32L + sector - 1) / sector;
        // First data sector, counted from the volume start.
        long first = reserved + fats * spf + rootBlocks;
        if (first >= total) throw new IOException("Invalid FAT layout.");
        long clusters = (total - first) / spc;
        // The FAT type comes from the cluster count alone. For example, 60,000 clusters gives 16
        // bits, and 70,000 gives 32.
        int bits = clusters < 4085 ? 12 : clusters < 65525 ? 16 : 32;
        // The table must have room for every entry, counting the two reserved ones: (clusters + 2)
        // × bits must not exceed the FAT's size in bits.
        if (clusters < 1 || clusters > 0x0FFFFFF5 || (clusters + 2) * bits > spf * sector * 8)
            throw new IOException("Invalid FAT allocation geometry.");
        if (bits == 32 ? rootEntries != 0 || NtfsRecord.U16(boot, 22) != 0 : rootEntries == 0)
            throw new IOException("FAT root directory does not match the FAT type.");
        int mirror = bits == 32 ? NtfsRecord.U16(boot, 40) : 0;
        // When bit 0x80 of the FAT32 flags is set, the low nibble picks the one FAT to use;
        // otherwise FAT 0 is read. FatOffset points at that copy.
        int activeFat = (mirror & 0x80) != 0 ? mirror & 0x0F : 0;
        uint rootCluster = bits == 32 ? NtfsRecord.U32(boot, 44) : 0;
        if (activeFat >= fats || (bits == 32 && (rootCluster < 2 || rootCluster - 2 >= clusters)))
            throw new IOException("Invalid FAT32 extended boot sector.");
        // The serial sits in a different place in the FAT32 boot sector than in the FAT12/16 one;
        // its offset is stored so the final identity check reads the same field.
        int serialOffset = bits == 32 ? 67 : 39;
        return new Geometry(sector, sector * spc, bits, (reserved + activeFat * spf) * sector,
            spf * sector, (reserved + fats * spf) * sector, rootEntries, first * sector,
            (uint)clusters, rootCluster, NtfsRecord.U32(boot, serialOffset), serialOffset);
    }

    private static List<Run> DirectoryRuns(uint first, Geometry geometry, Fat fat, HashSet<uint> visited,
        CancellationToken token)
    {
        var runs = new List<Run>(); long seen = 0;
        // uint.MaxValue is the end-of-chain value from Fat.Next.
        for (uint cluster = first; cluster != uint.MaxValue; cluster = fat.Next(cluster))
        {
            token.ThrowIfCancellationRequested();
            // Called only for its range check, which throws for clusters outside the data area.
            geometry.Offset(cluster);
            if (!visited.Add(cluster)) throw new IOException("Cyclic or cross-linked FAT directories.");
            if ((seen += geometry.Cluster) > Math.Max(MaximumDirectory, geometry.Cluster))
                throw new IOException("FAT directory exceeds 65,536 entries.");
            // Joins clusters that follow each other on disk into runs. For example, chain 5, 6, 7,
            // 10 becomes (5, 3) and (10, 1).
            if (runs.Count > 0 && runs[^1].First + runs[^1].Count == cluster) runs[^1] = runs[^1] with { Count = runs[^1].Count + 1 };
            else runs.Add(new Run(cluster, 1));
        }
        return runs;
    }

    private static void AddChain(ClusterMapBuilder owners, ulong key, uint first, long clusters,
        Geometry geometry, Fat fat, CancellationToken token)
    {
        // start is both the first cluster of the current run and, after each step, the chain
        // cursor; prev keeps the run's first cluster and off its index within the file.
        uint start = first, prev = first; long off = 0, len = 0;
        // Walks exactly the number of clusters the file size needs; a size of 10,000 with
        // 4,096-byte clusters walks 3. Links after the last needed cluster are never followed.
        for (long i = 0; i < clusters; i++)
        {
            if ((i & 4095) == 0) token.ThrowIfCancellationRequested();
            uint cluster = start;
            geometry.Offset(cluster); // Validates a FAT chain against the cluster heap.
            if (len > 0 && cluster == prev + len) len++;
            else { if (len > 0) owners.Add(key, ClusterUse.Data, prev - 2, len, off); start = cluster; off = i; len = 1; prev = start; }
            if (i + 1 == clusters) break;
            start = fat.Next(start);
            // A chain that ends before the file size is covered throws instead of recording a
            // partial file.
            if (start == uint.MaxValue) throw new IOException("Truncated FAT cluster chain.");
        }
        if (len > 0) owners.Add(key, ClusterUse.Data, prev - 2, len, off);
    }

    private static void AddBadClusters(ClusterMapBuilder owners, ulong key, Fat fat, Geometry geometry,
        CancellationToken token)
    {
        // Parent key 1 attaches the bad-cluster record under the root.
        owners.Describe(key, 1, "bad-clusters", false, false, "bad-clusters");
        long start = -1, end = geometry.Clusters + 2;
        // Checks each FAT entry from cluster 2 to the last, joining neighbouring bad entries into
        // one range.
        for (long c = 2; c < end; c++)
        {
            if ((c & 65535) == 0) token.ThrowIfCancellationRequested();
            bool bad = fat.Entry((uint)c) == geometry.BadMark;
            if (bad && start < 0) start = c;
            if (!bad && start >= 0) { owners.Add(key, ClusterUse.Bad, start - 2, c - start); start = -1; }
        }
        if (start >= 0) owners.Add(key, ClusterUse.Bad, start - 2, end - start);
    }

    private sealed record Geometry(int Sector, int Cluster, int Bits, long FatOffset, long FatLength,
        long RootOffset, int RootEntries, long DataOffset, uint Clusters, uint RootCluster,
        uint Serial, int SerialOffset)
    {
        internal long Offset(uint cluster)
        {
            // Cluster 2 maps to DataOffset. With 4,096-byte clusters, cluster 5 lies at DataOffset
            // + 12,288. The subtraction is unsigned, so clusters 0 and 1 wrap and fail the same
            // test.
            if (cluster < 2 || cluster - 2 >= Clusters) throw new IOException("FAT cluster lies outside the data area.");
            return checked(DataOffset + ((long)cluster - 2) * Cluster);
        }
        internal uint BadMark => Bits == 12 ? 0xFF7u : Bits == 16 ? 0xFFF7u : 0x0FFFFFF7u;
        /// <summary>
        /// Any value at or above the end mark ends a chain.
        /// </summary>
        internal bool IsEnd(uint value) => value >= (Bits == 12 ? 0xFF8 : Bits == 16 ? 0xFFF8 : 0x0FFFFFF8);
    }
    private sealed record Work(SpaceNode Node, uint First, ulong Key);
    private sealed record Run(uint First, uint Count);
    private sealed record Entry(string Name, bool Directory, uint First, long Length);
    private sealed class Fat
    {
        private IRawVolumeReader r; private Geometry g;
        private const int PageSize = 64 * 1024;
        private readonly Dictionary<long, byte[]> pages;
        public Fat(IRawVolumeReader reader, Geometry geometry)
        { r = reader; g = geometry; pages = new Dictionary<long, byte[]>(); }
        private byte[] Page(long offset, out int within)
        {
            long key = offset / PageSize;
            if (!pages.TryGetValue(key, out var data))
            {
                long start = key * PageSize;
                if (start >= g.FatLength) throw new IOException("FAT entry exceeds the table.");
                // Clearing everything at 256 pages keeps the cache at 16 MiB or less, whatever the
                // table size. Pages are then read again as needed.
                if (pages.Count >= 256) pages.Clear(); // Constant memory beneath adversarial FAT32 tables.
                // The last page may be shorter than 64 KiB, and the length check below covers
                // entries that would run past it.
                data = new byte[(int)Math.Min(PageSize, g.FatLength - start)];
                r.Read(g.FatOffset + start, data, 0, data.Length);
                pages.Add(key, data);
            }
            within = (int)(offset % PageSize);
            if (within + (g.Bits == 32 ? 4 : g.Bits == 16 ? 2 : 1) > data.Length)
                throw new IOException("FAT entry exceeds the table.");
            return data;
        }
        internal uint Entry(uint cluster)
        {
            if (cluster >= g.Clusters + 2) throw new IOException("FAT entry exceeds the table.");
            switch (g.Bits)
            {
                case 12:
                    // FAT12 entries take 1.5 bytes each. For cluster 3, n = 4; bytes 4 and 5 form
                    // the pair, and odd clusters take its top 12 bits. Cluster 2 (n = 3) takes the
                    // low 12 bits.
                    long n = cluster + cluster / 2; int w, i;
                    // The two bytes are fetched separately because a pair can cross a page
                    // boundary.
                    var p = Page(n, out w); var q = Page(n + 1, out i);
                    int pair = p[w] | (q[i] << 8);
                    return (cluster & 1) == 0 ? (uint)(pair & 0xFFF) : (uint)(pair >> 4);
                default:
                    int bytes = g.Bits == 16 ? 2 : 4;
                    var data = Page(cluster * bytes, out int where);
                    return bytes == 2
                        ? NtfsRecord.U16(data, where)
                        : NtfsRecord.U32(data, where) & 0x0FFFFFFF;
            }
        }
        internal uint Next(uint cluster)
        {
            uint value = Entry(cluster);
            if (g.IsEnd(value)) return uint.MaxValue;
            // 0, 1 and values past the last cluster throw. The bad mark is always past the last
            // cluster for each FAT type, so bad clusters also throw.
            if (value < 2 || value - 2 >= g.Clusters) throw new IOException("Invalid, free or bad cluster in a FAT chain.");
            return value;
        }
    }

    private sealed class DirectoryParser
    {
        private Geometry g; private readonly char[] name;
        private int expected, length; private byte checksum;
        public DirectoryParser(Geometry geometry) { g = geometry; name = new char[260]; expected = -1; }
        internal Entry? Accept(ReadOnlySpan<byte> entry)
        {
            byte first = entry[0], attributes = entry[11];
            // A deleted slot drops any long name being built.
            if (first == 0xE5) { expected = -1; return null; }
            if ((attributes & 0x3F) == 0x0F)
            {
                int ordinal = first & 0x1F;
                // Long-name slots come in reverse order; the one flagged 0x40 comes first and sets
                // the count, checksum and length.
                if ((first & 0x40) != 0)
                {
                    // At most 20 slots × 13 characters fill the 260-char buffer exactly, so writes
                    // stay in range.
                    if (ordinal is < 1 or > 20) { expected = -1; return null; }
                    expected = ordinal; checksum = entry[13]; length = ordinal * 13;
                }
                else if (expected < 1 || ordinal != expected || entry[13] != checksum)
                { expected = -1; return null; }
                // Each slot puts 13 UTF-16 characters at (ordinal − 1) × 13; ordinal 2 fills
                // name[13..25].
                int start = (ordinal - 1) * 13;
                for (int i = 0; i < 5; i++) name[start + i] = (char)NtfsRecord.U16(entry, 1 + i * 2);
                for (int i = 0; i < 6; i++) name[start + 5 + i] = (char)NtfsRecord.U16(entry, 14 + i * 2);
                for (int i = 0; i < 2; i++) name[start + 11 + i] = (char)NtfsRecord.U16(entry, 28 + i * 2);
                expected--; return null;
            }
            // The long name is used only when every expected slot arrived in order and the
            // checksum matches the short name; otherwise the short name is used.
            bool valid = expected == 0 && Checksum(entry[..11]) == checksum;
            expected = -1;
            if ((attributes & 8) != 0) return null; // Volume labels are not paths.
            string value = valid ? LongName() : ShortName(entry);
            if (value is "." or "..") return null;
            // Rejecting separators and control characters means Path.Combine in ScanImage only
            // ever adds one component. A bad name throws and ends the scan.
            if (value.Length == 0 || value.Any(c => c < ' ' || "\"*/:<>?\\|".Contains(c)))
                throw new IOException("Invalid FAT path component.");
            bool directory = (attributes & 0x10) != 0;
            uint cluster = (uint)(NtfsRecord.U16(entry, 26) | (g.Bits == 32 ? NtfsRecord.U16(entry, 20) << 16 : 0));
            // Directories report size 0 here; their sizes are not read from the entry.
            long logical = directory ? 0 : NtfsRecord.U32(entry, 28);
            // Cluster 0 is accepted only for empty files.
            if (cluster == 0 && (directory || logical > 0)) throw new IOException("FAT directory entry without clusters.");
            if (cluster != 0) g.Offset(cluster);
            return new Entry(value, directory, cluster, logical);
        }
        private string LongName()
        {
            // The name ends at the first NUL within the declared length; a name filling every slot
            // has no NUL and uses the full length.
            int end = Array.IndexOf(name, '\0', 0, length);
            return new string(name, 0, end < 0 ? length : end);
        }
        private static string ShortName(ReadOnlySpan<byte> entry)
        {
            Span<byte> raw = stackalloc byte[11]; entry[..11].CopyTo(raw);
            // A leading 0x05 byte stands for 0xE5, since 0xE5 in that position marks a deleted
            // slot.
            if (raw[0] == 0x05) raw[0] = 0xE5;
            string body = Oem.GetString(raw[..8]).TrimEnd(' ');
            string ext = Oem.GetString(raw[8..]).TrimEnd(' ');
            // These flag bits ask for the base name and extension to be shown in lower case.
            if ((entry[12] & 0x08) != 0) body = body.ToLowerInvariant();
            if ((entry[12] & 0x10) != 0) ext = ext.ToLowerInvariant();
            return ext.Length == 0 ? body : body + "." + ext;
        }
        private static byte Checksum(ReadOnlySpan<byte> shortName)
        {
            byte value = 0;
            foreach (byte b in shortName)
                value = (byte)(((value & 1) << 7) + (value >> 1) + b);
            return value;
        }
        // FAT 8.3 names are decoded with the system's OEM code page.
        // Latin-1 is the fallback where that code page is unavailable.
        [DllImport("kernel32.dll")] private static extern uint GetOEMCP();
        private static Encoding OemEncoding()
        {
            try
            {
                // Registration makes the OEM code pages available on .NET, where they are not
                // built in.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return OperatingSystem.IsWindows() ? Encoding.GetEncoding((int)GetOEMCP()) : Encoding.Latin1;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                return Encoding.Latin1;
            }
        }
        private static readonly Encoding Oem = OemEncoding();
    }
}
