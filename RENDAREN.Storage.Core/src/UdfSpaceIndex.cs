/*
 * Builds a size tree of a UDF volume by reading its descriptors straight from raw sectors instead
 * of going through the file system. Scan opens the device and may fetch a total for progress, then
 * hands off to ScanImage, whose Reader finds an anchor and reads the volume descriptor sequence.
 * The Reader then sets the block size, builds partition maps and starts walking from the file
 * set's root ICB. ICBs are read in merged batches in disc order, with directories before files.
 * Parsed records and prefetched directory bodies are shared with DirectoryData. Descriptors pass
 * ValidateTag, and bad structure raises IOException while unsupported layouts raise
 * NotSupportedException.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RENDAREN.Storage;

internal static class UdfSpaceIndex
{
    /// <summary>
    /// Filled once by CreateCrcTable when the type initializes, so Crc can index it directly.
    /// </summary>
    private static readonly ushort[] CrcTable = CreateCrcTable();
    internal static SpaceScanResult Scan(string root, IProgress<SpaceScanProgress>? progress,
        CancellationToken token, int? limit, Stopwatch elapsed)
    {
        using var reader = new RawVolumeReader(root);
        long? total = null;
        try
        {
            // Only the first 16 bytes of the reply are used, as two 64-bit values; a
            // Win32Exception from the query leaves total null, and the scan does not depend on it.
            var metadata = reader.Query(590140, 1024, out var actual);
            if (actual >= 16)
            {
                var offset = NtfsRecord.I64(metadata, 0); var length = NtfsRecord.I64(metadata, 8);
                // The sum must fit in long; e.g. offset 4096 and length 1000 give total 5095.
                if (offset > 0 && length >= 0 && length <= long.MaxValue - offset)
                    total = offset + length - 1;
            }
        }
        catch (Win32Exception) { }
        // The reader is disposed when Scan returns, after ScanImage has finished with it.
        return ScanImage(root, reader, reader.Sector, reader.Length, progress,
            token, limit, elapsed, total);
    }
    /// <summary>
    /// Accepts any IRawVolumeReader and builds a fresh Reader per call, so no scan state carries
    /// over between calls.
    /// </summary>
    internal static SpaceScanResult ScanImage(string root, IRawVolumeReader reader, int sector,
        long length, IProgress<SpaceScanProgress>? progress, CancellationToken token,
        int? limit, Stopwatch elapsed, long? total = null)
        => new Reader(reader, sector, length, token).Scan(root, progress, limit, elapsed, total);
    /// <summary>
    /// Partition indexes Reader.maps; Block counts logical blocks of blockSize bytes.
    /// </summary>
    private readonly record struct Address(ushort Partition, uint Block);

    /// <summary>
    /// Start is the logical byte offset in the file where this extent begins, the running total of
    /// the earlier extents' lengths; Length is in bytes.
    /// </summary>
    private sealed record Extent(long Start, long Length, Address Address);
    /// <summary>
    /// Start and Sectors are in device sectors; Sequence decides which copy of a partition
    /// descriptor wins.
    /// </summary>
    private sealed record Partition(uint Start, uint Sectors, uint Sequence);
    /// <summary>
    /// With Metadata null, blocks map straight into Physical; otherwise a block address is a byte
    /// offset into the metadata file whose extents are listed here.
    /// </summary>
    private sealed record Map(Partition Physical, IReadOnlyList<Extent>? Metadata = null);

    // Immutable allocation metadata for one ICB.
    private sealed record FileRecord(
        Address Address, byte Type, long Length, IReadOnlyList<Extent> Extents, byte[]? Inline);

    /// <summary>
    /// Parent is null only for the root item; Directory comes from the parent's identifier flag and
    /// is checked later against the ICB type.
    /// </summary>
    private sealed record Work(Address Address, SpaceNode? Parent, string Name, bool Directory);

    /// <summary>
    /// Partitions is keyed by partition number; LogicalVolume holds the raw chosen logical-volume
    /// descriptor, read later at fixed offsets.
    /// </summary>
    private sealed record Sequence(
        IReadOnlyDictionary<ushort, Partition> Partitions, byte[] LogicalVolume);

    /// <summary>
    /// Holds all per-scan state. Anchor, sequence, blockSize and BuildMaps must be done before any
    /// Translate, ReadBlock or Enqueue, since those depend on blockSize and maps.
    /// </summary>
    private sealed class Reader
    {
        private readonly IRawVolumeReader reader;
        private readonly int sector; private readonly long length; private readonly CancellationToken token;
        /// <summary>
        /// Size of the ICB batch buffer, the upper bound for a prefetched directory body, and the
        /// window size for sequence and directory reads.
        /// </summary>
        private const int BatchBytes = 1_048_576;
        // Set by Scan from the logical-volume descriptor.
        private int blockSize;
        /// <summary>
        /// Indexed by Address.Partition; a null entry is a metadata map whose file is not resolved
        /// yet, and Locate rejects it.
        /// </summary>
        private readonly List<Map?> maps = new();
        /// <summary>
        /// Parsed ICBs by address, so an ICB reached through several identifiers is read and parsed
        /// once.
        /// </summary>
        private readonly Dictionary<Address, FileRecord> records = new();
        /// <summary>
        /// A directory ICB may be entered once; a second visit fails the scan as a cycle or alias.
        /// </summary>
        private readonly HashSet<Address> visitedDirectories = new();
        // Directories scan before plain files. A predominately file-heavy
        // volume can thereby be abandoned at the limit without missing a
        // directory that a FIFO queue still had buffered below it.
        private readonly PriorityQueue<Work, long> pending = new();
        /// <summary>
        /// Both queues use the ICB's absolute byte offset as priority, so each dequeues in disc
        /// order.
        /// </summary>
        private readonly PriorityQueue<Work, long> pendingFiles = new();
        /// <summary>
        /// Reused for every batch; batch item i occupies bytes i*blockSize up to (i+1)*blockSize.
        /// </summary>
        private readonly byte[] batch = new byte[BatchBytes];
        /// <summary>
        /// Directory bodies read ahead by PrefetchDirectories, used by DirectoryData.Read, and
        /// removed once that directory has been listed.
        /// </summary>
        private readonly Dictionary<Address, byte[]> directoryCache = new();

        public Reader(IRawVolumeReader reader, int sector, long volumeLength, CancellationToken token)
        {
            this.reader = reader; this.sector = sector; length = volumeLength; this.token = token;
        }

        internal SpaceScanResult Scan(string rootPath, IProgress<SpaceScanProgress>? progress,
            int? limit, Stopwatch elapsed, long? total)
        {
            // Zero or negative limits are rejected; null means no limit.
            if (limit is < 1) throw new ArgumentOutOfRangeException(nameof(limit));
            token.ThrowIfCancellationRequested();
            // Sector size must be a power of two from 512 to 65536, and the volume needs at least
            // 257 sectors so sector 256 exists; with 2048-byte sectors that is 526,336 bytes.
            if (sector is < 512 or > 65536 || (sector & (sector - 1)) != 0
                || length < 257L * sector)
                throw new IOException("Invalid UDF volume geometry.");
            progress?.Report(new SpaceScanProgress(0, "udf", total));
            // Anchor failures are authoritative corruption, not an invitation to
            // trust fixed offsets or duplicate recorded volume-descriptor data.
            var anchor = ReadAnchor();
            Sequence sequence;
            // Try the main and reserve sequence locations independently instead
            // of considering a failed main sequence to be the end of the attempt.
            try
            {
                // Anchor bytes 16-23 give the main sequence length and location, and 24-31 give
                // the reserve; only an IOException from the main one falls back to the reserve.
                sequence = ReadSequence(NtfsRecord.U32(anchor, 20),
                    NtfsRecord.U32(anchor, 16));
            }
            catch (IOException)
            {
                sequence = ReadSequence(NtfsRecord.U32(anchor, 28),
                    NtfsRecord.U32(anchor, 24));
            }
            var lvd = sequence.LogicalVolume;
            // Must be a power of two between the sector size and 65536, which also keeps
            // batch.Length / blockSize at 16 or more.
            blockSize = checked((int)NtfsRecord.U32(lvd, 212));
            if (blockSize < sector || blockSize > 65536 || (blockSize & (blockSize - 1)) != 0)
                throw new NotSupportedException("Unsupported UDF logical block size.");
            var domain = Encoding.ASCII.GetString(lvd, 217, 23).TrimEnd('\0');
            if (domain != "*OSTA UDF Compliant")
                throw new NotSupportedException("The logical volume is not OSTA UDF compliant.");
            BuildMaps(sequence);
            // The file set descriptor must carry tag 256 with at least 416 CRC-covered bytes; the
            // root ICB address sits at offset 400.
            var fileSet = LongAddress(lvd.AsSpan(248, 16));
            var fileSetData = ReadBlock(fileSet);
            ValidateTag(fileSetData, 256, fileSet.Block, 416);
            var rootIcb = LongAddress(fileSetData.AsSpan(400, 16));
            // The projected root always exists even when it contains no
            // recognized children.
            var root = new SpaceNode(rootPath, true, 0);
            // blockSize and maps are set by now, so Enqueue can compute the root's disc position.
            Enqueue(new(rootIcb, null, "", true));
            // count counts attached non-root nodes, skipped counts type 12 ICBs, and lastProgress
            // throttles progress reports.
            var count = 0; var skipped = 0; var truncated = false; var lastProgress = Stopwatch.StartNew();
            while (pending.Count != 0 || pendingFiles.Count != 0)
            {
                // A file-heavy volume cannot reach the limit until its
                // directories are exhausted. Scheduling those directories
                // first lets tiny share views exit immediately.
                var heap = pending.Count != 0 ? pending : pendingFiles;
                heap.TryDequeue(out var first, out _);
                if (first is null) throw new IOException("Missing UDF work item.");
                token.ThrowIfCancellationRequested();
                // Use all available queue order rather than one per I/O. This
                // bounds the number of seeks by the batch, while retaining
                // deterministic directory and space semantics below.
                var dueForRecord = new List<Work> { first };
                var batchRequests = new List<RawRead>();
                var batchWork = new List<Work>();
                // At most 32 items, and fewer when the buffer holds fewer blocks: with 65536-byte
                // blocks only 16 fit. All items come from one queue, so a batch never mixes
                // directories and files.
                while (dueForRecord.Count < Math.Min(32, batch.Length / blockSize)
                    && heap.TryDequeue(out var item, out _))
                    dueForRecord.Add(item);
                foreach (var item in dueForRecord)
                {
                    // Addresses already parsed or already in this batch get no read; their records
                    // are looked up below.
                    if (records.ContainsKey(item.Address)
                        || batchWork.Any(m => m.Address == item.Address)) continue;
                    var offset = Translate(item.Address, blockSize);
                    var destination = batchWork.Count * blockSize;
                    // A block starting where the previous request ends extends that request, and
                    // since destination also grows by blockSize per item, the bytes still land in
                    // the right slot; e.g. 2048-byte blocks at offsets 8192 and 10240 become one
                    // 4096-byte read.
                    if (batchRequests.Count > 0
                        && batchRequests[^1].Offset + batchRequests[^1].Count == offset)
                        batchRequests[^1] = batchRequests[^1] with { Count = batchRequests[^1].Count + blockSize };
                    else batchRequests.Add(new RawRead(offset, batch, destination, blockSize));
                    batchWork.Add(item);
                }
                ReadBatch(batchRequests);
                // Parsed in normal mode, so only type 4 ICBs keep extents; other types keep just
                // their information length.
                for (var i = 0; i < batchWork.Count; i++)
                    records[batchWork[i].Address] = ParseFile(
                        batch.AsSpan(i * blockSize, blockSize), batchWork[i].Address, false);
                // Bodies of this group's directories are fetched together before any is listed.
                PrefetchDirectories(dueForRecord);
                foreach (var item in dueForRecord)
                {
                    token.ThrowIfCancellationRequested();
                    // The root never counts against the limit; once count reaches it, the rest of
                    // the group and both queues are abandoned.
                    if (item.Parent is not null && limit is { } maximum && count >= maximum)
                    { truncated = true; break; }
                    var file = records[item.Address];
                    if (file.Type == 12) { skipped++; continue; }
                    if (file.Type is not (4 or 5)) throw new NotSupportedException(
                        "Unsupported UDF tree entry type.");
                    var directory = file.Type == 4;
                    // The identifier's directory flag must agree with the ICB type, or the scan
                    // fails.
                    if (directory != item.Directory) throw new IOException(
                        "UDF directory/ICB type mismatch.");
                    // Files take their information length as size; directories start at 0.
                    var node = item.Parent is null ? root : new SpaceNode(
                        Path.Combine(item.Parent.Path, item.Name), directory, directory ? 0 : file.Length)
                    { Parent = item.Parent };
                    if (item.Parent is not null)
                    { item.Parent.children.Add(node); count++; }
                    if (directory)
                    {
                        // Checked only for directories, so several identifiers sharing one file
                        // ICB each still produce a node.
                        if (!visitedDirectories.Add(item.Address))
                            throw new IOException("Cyclic or aliased UDF directories.");
                        // ReadDirectory enqueues children while this loop runs; new directories
                        // are taken before any remaining files on later passes.
                        ReadDirectory(file, node);
                        // The prefetched listing is no longer needed once the
                        // directory has been read.
                        directoryCache.Remove(item.Address);
                    }
                    // At most one report per 200 ms, carrying the running count.
                    if (lastProgress.ElapsedMilliseconds >= 200)
                    { progress?.Report(new SpaceScanProgress(count, "udf", total)); lastProgress.Restart(); }
                }
                if (truncated) break;
            }
            // Runs once, whether the walk finished or was truncated.
            SpaceScan.Sum(root, token);
            return new(root, "udf", count, skipped, truncated, elapsed.Elapsed);
        }

        /// <summary>
        /// Translate also rejects a child address whose block would cross its partition or extent
        /// end, so such a child fails here, at enqueue time.
        /// </summary>
        private void Enqueue(Work work)
            => (work.Directory ? pending : pendingFiles).Enqueue(work, Translate(work.Address, blockSize));
        /// <summary>
        /// An IRawMetadataBatch reader gets all requests in one call; otherwise each request goes
        /// through Read in order, which bounds-checks it.
        /// </summary>
        private void ReadBatch(IReadOnlyList<RawRead> requests)
        {
            if (requests.Count == 0) return;
            token.ThrowIfCancellationRequested();
            if (reader is IRawMetadataBatch batchReader)
            {
                batchReader.ReadBatch(requests, token);
                return;
            }
            foreach (var request in requests)
                Read(request.Offset, request.Buffer, request.Destination, request.Count);
        }

        /// <summary>
        /// Prefetches only directories that are not embedded, not empty, at most BatchBytes minus
        /// one sector long, and have exactly one extent; everything else uses DirectoryData's
        /// windowed reads.
        /// </summary>
        private void PrefetchDirectories(IEnumerable<Work> group)
        {
            // Directory reads are independent. Parent order is restored later,
            // while the seek optimizer may service the batch in disc order.
            var requests = new List<RawRead>();
            foreach (var item in group)
            {
                var file = records[item.Address];
                if (file.Type != 4 || file.Inline is not null || file.Length == 0
                    || file.Length > BatchBytes - sector || file.Extents.Count != 1
                    || directoryCache.ContainsKey(item.Address)) continue;
                var extent = file.Extents[0];
                var (offset, available) = Locate(extent.Address, 0);
                // The extent and the contiguous space at its start must both cover the whole body,
                // so a single read can fetch it.
                if (available < file.Length || extent.Length < file.Length) continue;
                var bytes = new byte[(int)file.Length];
                directoryCache.Add(item.Address, bytes);
                requests.Add(new RawRead(offset, bytes, 0, bytes.Length));
            }
            ReadBatch(requests);
        }
        /// <summary>
        /// Every device read passes here; a negative offset or a range ending past the volume
        /// throws before the reader is called.
        /// </summary>
        private void Read(long offset, byte[] bytes, int at, int count)
        {
            token.ThrowIfCancellationRequested();
            if (offset < 0 || offset > length - count) throw new IOException(
                "UDF metadata exceeds the volume.");
            reader.Read(offset, bytes, at, count);
        }

        /// <summary>
        /// Tries sector 256, the last sector, and the one 256 before it, e.g. 256, 999,999 and
        /// 999,743 on a 1,000,000-sector volume. The first that validates as tag 2 with its own
        /// sector number as location is returned.
        /// </summary>
        private byte[] ReadAnchor()
        {
            foreach (var candidate in new[] { 256L, length / sector - 1, length / sector - 257 }
                .Distinct())
            {
                // Sectors outside the 32-bit tag location range are skipped.
                if (candidate < 0 || candidate > uint.MaxValue) continue;
                var bytes = new byte[sector];
                try
                {
                    Read(candidate * sector, bytes, 0, bytes.Length);
                    ValidateTag(bytes, 2, (uint)candidate, 32);
                    return bytes;
                }
                catch (IOException) { }
            }
            throw new IOException("No valid UDF anchor descriptor found.");
        }

        /// <summary>
        /// Reads descriptor extents breadth-first from the anchor's. Type 3 adds an extent, and
        /// type 8 stops the current extent and marks the sequence terminated, while queued extents
        /// are still read.
        /// </summary>
        private Sequence ReadSequence(uint first, uint length)
        {
            // length is in bytes and hides the field, which is why the volume length is referred
            // to as this.length below.
            if (length == 0 || length % sector is not 0)
                throw new IOException("Invalid UDF volume descriptor sequence.");
            var partitions = new Dictionary<ushort, Partition>();
            byte[]? logical = null; uint logicalSequence = 0;
            var extents = new Queue<(uint Start, uint Length)>();
            extents.Enqueue((first, length));
            var visited = new HashSet<uint>(); var terminated = false;
            while (extents.TryDequeue(out var extent))
            {
                // A repeated extent start, an empty or unaligned length, or a range past the
                // volume fails the walk.
                if (!visited.Add(extent.Start) || extent.Length == 0
                    || extent.Length % sector != 0 || (long)extent.Start * sector
                        + extent.Length > this.length)
                    throw new IOException("Cyclic or invalid UDF descriptor sequence.");
                var bytes = new byte[(int)Math.Min(BatchBytes, extent.Length)];
                var bufferPosition = -1L; var bufferLength = 0;
                // Copies count bytes from an extent-relative position, refilling the window at
                // that position with at most bytes.Length bytes, capped at the extent end.
                void Copy(long position, byte[] destination, int destinationOffset, int count)
                {
                    while (count > 0)
                    {
                        if (position < bufferPosition
                            || position >= bufferPosition + bufferLength)
                        {
                            bufferPosition = position;
                            bufferLength = (int)Math.Min(bytes.Length,
                                extent.Length - position);
                            Read((long)extent.Start * sector + position, bytes,
                                0, bufferLength);
                        }
                        var chunk = (int)Math.Min(count, bufferPosition + bufferLength - position);
                        Buffer.BlockCopy(bytes, (int)(position - bufferPosition),
                            destination, destinationOffset, chunk);
                        count -= chunk; position += chunk; destinationOffset += chunk;
                    }
                }
                for (var offset = 0L; offset < extent.Length;)
                {
                    token.ThrowIfCancellationRequested();
                    // Sector number of this descriptor, which is the tag location it must record.
                    var block = checked(extent.Start + (uint)(offset / sector));
                    // Only the tag and CRC can establish the variable descriptor
                    // length. Copy the image/descriptor through a bounded buffer
                    // instead of reading a maliciously enormous descriptor at once.
                    var head = new byte[sector];
                    Copy(offset, head, 0, head.Length);
                    // Tag plus CRC length, rounded up to whole sectors: with 2048-byte sectors,
                    // CRC length 496 gives 512, stored as 2048, and 3000 gives 3016, stored as
                    // 4096.
                    var raw = (16 + NtfsRecord.U16(head, 10) + sector - 1) / sector * sector;
                    if (raw > extent.Length - offset) throw new IOException(
                        "Truncated UDF volume descriptor.");
                    var data = head;
                    if (raw > sector)
                    {
                        data = new byte[raw];
                        head.CopyTo(data, 0);
                        Copy(offset + sector, data, sector, raw - sector);
                    }
                    var type = NtfsRecord.U16(data, 0);
                    // This check verifies location, checksum and CRC for any type; the per-type
                    // calls below raise the required covered length.
                    ValidateTag(data, type, block, 16);
                    if (type == 5)
                    {
                        ValidateTag(data, 5, block, 196);
                        var id = NtfsRecord.U16(data, 22); var start = NtfsRecord.U32(data, 188);
                        var count = NtfsRecord.U32(data, 192); var seq = NtfsRecord.U32(data, 16);
                        // Partition start and length are in sectors and must lie inside the
                        // volume.
                        if (count == 0 || ((long)start + count) * sector > this.length)
                            throw new IOException("UDF partition exceeds volume.");
                        // For one partition number the highest sequence wins, and on a tie the
                        // later descriptor replaces the earlier.
                        if (!partitions.TryGetValue(id, out var current) || seq >= current.Sequence)
                            partitions[id] = new(start, count, seq);
                    }
                    else if (type == 6)
                    {
                        ValidateTag(data, 6, block, 440);
                        var dataLength = NtfsRecord.U32(data, 264); var logicalSeq = NtfsRecord.U32(data, 16);
                        // Prevent 32-bit offset wraparound and require the
                        // complete map table within the descriptor read above.
                        if (dataLength > data.Length - 440)
                            throw new IOException("Truncated UDF partition maps.");
                        // The CRC must cover the 440 fixed bytes plus the whole map table.
                        ValidateTag(data, 6, block, checked(440 + (int)dataLength));
                        if (logical is null || logicalSeq >= logicalSequence)
                        { logical = data; logicalSequence = logicalSeq; }
                    }
                    else if (type == 3)
                    {
                        ValidateTag(data, 3, block, 28);
                        // Offsets 20 and 24 hold the next extent's length and location.
                        extents.Enqueue((NtfsRecord.U32(data, 24), NtfsRecord.U32(data, 20)));
                    }
                    else if (type == 8) { terminated = true; break; }
                    else if (type is not (1 or 4 or 7)) throw new NotSupportedException(
                        "Unknown UDF volume descriptor type.");
                    // Advancing by the rounded size keeps each descriptor on a sector boundary.
                    offset += raw;
                }
            }
            // In Scan this IOException makes the reserve sequence the next try.
            if (!terminated || logical is null || partitions.Count == 0)
                throw new IOException("Incomplete UDF volume descriptor sequence.");
            return new(partitions, logical);
        }
        /// <summary>
        /// First pass walks the map table at 440 and appends one map per entry, with metadata
        /// entries as null placeholders. Second pass reads each metadata file through a physical
        /// map of its backing partition.
        /// </summary>
        private void BuildMaps(Sequence sequence)
        {
            var descriptor = sequence.LogicalVolume;
            var mapTableLength = checked((int)NtfsRecord.U32(descriptor, 264));
            var mapCount = checked((int)NtfsRecord.U32(descriptor, 268));
            var table = 440; var cursor = table;
            var metadata = new List<(int Map, ushort Partition, uint Location, uint Mirror)>();
            for (var map = 0; map < mapCount; map++)
            {
                token.ThrowIfCancellationRequested();
                // Each entry's two-byte header and its full length must lie inside the table.
                if (cursor + 2 > table + mapTableLength) throw new IOException("Truncated UDF partition map.");
                var length = descriptor[cursor + 1];
                if (length < 2 || length > table + mapTableLength - cursor)
                    throw new IOException("Invalid UDF partition map length.");
                var raw = descriptor.AsSpan(cursor, length);
                // Type 1 entries must be 6 bytes and name, at offset 4, a partition found in the
                // sequence.
                if (raw[0] == 1 && length == 6)
                {
                    var id = NtfsRecord.U16(raw, 4);
                    if (!sequence.Partitions.TryGetValue(id, out var physical))
                        throw new IOException("Missing UDF physical partition.");
                    maps.Add(new(physical));
                }
                else if (raw[0] == 2 && length == 64 && Encoding.ASCII.GetString(raw.Slice(5, 23))
                    .TrimEnd('\0') == "*UDF Metadata Partition")
                {
                    // Keeps the backing partition (38), file location (40) and mirror location
                    // (44); the null placeholder keeps map indexes equal to table positions.
                    metadata.Add((map, NtfsRecord.U16(raw, 38), NtfsRecord.U32(raw, 40), NtfsRecord.U32(raw, 44)));
                    maps.Add(null);
                }
                else throw new NotSupportedException("UDF virtual/sparable or unknown partition maps require the Windows fallback.");
                cursor += length;
            }
            // Entries must use up the table length exactly.
            if (cursor != table + mapTableLength || maps.Count == 0)
                throw new IOException("Invalid UDF map table.");
            foreach (var metadataMap in metadata)
            {
                if (!sequence.Partitions.TryGetValue(metadataMap.Partition, out var physical))
                    throw new IOException("Missing UDF metadata backing partition.");
                // Reuses a physical map for that partition or appends one after the table entries;
                // e.g. a table with only a metadata entry at index 0 gets a physical map at index
                // 1, and the file is read through reference 1.
                var mapIndex = maps.FindIndex(m => m?.Physical == physical && m.Metadata is null);
                if (mapIndex < 0) { mapIndex = maps.Count; maps.Add(new(physical)); }
                if (mapIndex > ushort.MaxValue) throw new NotSupportedException("Too many UDF partition maps.");
                FileRecord record;
                // Metadata mode requires file type 250 or 251. The mirror is tried only after an
                // IOException, and only when its location is not uint.MaxValue.
                try { record = ReadMetadataFile(new((ushort)mapIndex, metadataMap.Location)); }
                catch (IOException) when (metadataMap.Mirror != uint.MaxValue)
                { record = ReadMetadataFile(new((ushort)mapIndex, metadataMap.Mirror)); }
                if (record.Inline is not null || record.Length == 0
                    || record.Extents.Sum(e => e.Length) < record.Length)
                    throw new IOException("Invalid UDF metadata partition allocation.");
                // Replaces the placeholder, so references to this map now translate through the
                // metadata file's extents.
                maps[metadataMap.Map] = new(physical, record.Extents);
            }
        }

        private FileRecord ReadMetadataFile(Address address)
            => ParseFile(ReadBlock(address), address, true);
        private byte[] ReadBlock(Address address)
        {
            var bytes = new byte[blockSize];
            Read(Translate(address, blockSize), bytes, 0, bytes.Length);
            return bytes;
        }
        /// <summary>
        /// Returns the absolute offset and requires count contiguous bytes there.
        /// </summary>
        private long Translate(Address address, int count)
        {
            var (offset, available) = Locate(address, 0);
            if (count > available) throw new IOException(
                "UDF metadata block crosses an allocation boundary.");
            return offset;
        }
        /// <summary>
        /// Returns an absolute offset and the contiguous bytes available. Metadata maps find the
        /// file extent covering the offset and recurse into that extent's address, capping
        /// availability at the extent's end.
        /// </summary>
        private (long Offset, long Available) Locate(Address address, long within)
        {
            if (address.Partition >= maps.Count || maps[address.Partition] is not { } map)
                throw new IOException("Invalid UDF partition reference.");
            var offset = checked((long)address.Block * blockSize + within);
            if (within < 0) throw new IOException("Negative UDF extent offset.");
            if (map.Metadata is { } file)
            {
                // E.g. 2048-byte blocks and extents (0, 65536) then (65536, 65536): block 40 is
                // offset 81,920, so it lies in the second extent at 16,384 bytes in.
                var extent = file.FirstOrDefault(e => offset >= e.Start && offset < e.Start + e.Length)
                    ?? throw new IOException("UDF metadata address is outside its partition file.");
                var (physical, available) = Locate(extent.Address, offset - extent.Start);
                return (physical, Math.Min(available, extent.Length - (offset - extent.Start)));
            }
            // E.g. partition Start 300, Sectors 1000, 2048-byte sectors and blocks, block 10:
            // remaining is 2,048,000 - 20,480 = 2,027,520 and the result offset is 614,400 +
            // 20,480 = 634,880.
            var remaining = (long)map.Physical.Sectors * sector - offset;
            if (remaining <= 0) throw new IOException("UDF logical block exceeds partition.");
            return (checked((long)map.Physical.Start * sector + offset), remaining);
        }
        /// <summary>
        /// Tag 261 has a 176-byte fixed part and 266 a 216-byte one, with both length fields in its
        /// last 8 bytes. Only strategy 4 is accepted. In normal mode, file types other than 4 stop
        /// after reading the information length.
        /// </summary>
        private FileRecord ParseFile(ReadOnlySpan<byte> data, Address address, bool allowMetadata)
        {
            var tag = NtfsRecord.U16(data, 0);
            if (tag is not (261 or 266))
                throw new NotSupportedException("Unsupported indirect/terminal UDF ICB strategy.");
            var extended = tag == 261;
            var fixedLength = extended ? 176 : 216;
            var allocationLengths = extended ? 168 : 208;
            ValidateTag(data, tag, address.Block, fixedLength);
            if (NtfsRecord.U16(data, 20) != 4) throw new NotSupportedException(
                "Unsupported UDF ICB strategy.");
            var fileType = data[27];
            if (allowMetadata && fileType is not 250 and not 251)
                throw new IOException("Invalid UDF metadata file type.");
            var length = checked((long)NtfsRecord.U64(data, 56));
            if (!allowMetadata && fileType != 4)
                return new(address, fileType, length, Array.Empty<Extent>(), null);
            var extendedAttributes = checked((int)NtfsRecord.U32(data, allocationLengths));
            var allocations = checked((int)NtfsRecord.U32(data, allocationLengths + 4));
            // Both lengths must fit in the block after the fixed part; the subtraction form avoids
            // overflow.
            if (extendedAttributes > data.Length - fixedLength
                || allocations > data.Length - fixedLength - extendedAttributes)
                throw new IOException("Truncated UDF allocation descriptors.");
            // CRC-covered allocation descriptors include any EAs. A variable
            // ICB may also contain implementation-use bytes beyond the
            // descriptors, which are deliberately outside this accounting.
            if (16 + NtfsRecord.U16(data, 10)
                < checked(fixedLength + extendedAttributes + allocations))
                throw new IOException("UDF allocation descriptors are not CRC protected.");
            // The low three flag bits choose the form: 3 is data embedded here, while 0 and 1 are
            // 8- and 16-byte descriptor lists.
            var kind = NtfsRecord.U16(data, 34) & 7;
            var allocation = data.Slice(fixedLength + extendedAttributes, allocations);
            if (kind == 3)
            {
                // Embedded data must fit the allocation area, and only the first length bytes are
                // kept.
                if (length > allocation.Length) throw new IOException(
                    "Truncated embedded UDF directory.");
                return new(address, fileType, length, Array.Empty<Extent>(),
                    allocation[..(int)length].ToArray());
            }
            // Short descriptors take their partition reference from this ICB.
            var extents = ReadAllocations(allocation, kind, address.Partition);
            // A parser is free to allocate more than the logical information.
            // A shorter recorded allocation is impossible and must not accept
            // rows beyond the physically recorded directory bytes.
            if (extents.Sum(e => e.Length) < length)
                throw new IOException("UDF directory/metadata allocation is shorter than its information length.");
            return new(address, fileType, length, extents, null);
        }
        /// <summary>
        /// Each entry's first word holds its type in the top two bits and its byte length in the
        /// low 30, and zero-length entries are skipped. A type 3 entry must come last and replaces
        /// the list with the continuation block's list.
        /// </summary>
        private IReadOnlyList<Extent> ReadAllocations(
            ReadOnlySpan<byte> initial, int kind, ushort partition)
        {
            if (kind is not (0 or 1))
                throw new NotSupportedException("Unsupported UDF extended allocation descriptor format.");
            // Long entries carry their own partition reference at offset 8.
            var entry = kind == 0 ? 8 : 16;
            var result = new List<Extent>();
            // This set follows UDF continuation chains. It is deliberately
            // separate from directory identity: one FE may describe several
            // directories, all of which must remain schedulable.
            var continuations = new HashSet<Address>();
            // Work with a materialized copy: a continuation cannot be allowed
            // to overwrite the tag bytes while parser state is being inspected.
            var current = initial.ToArray();
            bool restart;
            do
            {
                restart = false;
                if (current.Length % entry != 0) throw new IOException(
                    "Invalid UDF allocation descriptor length.");
                for (var offset = 0; offset < current.Length; offset += entry)
                {
                    token.ThrowIfCancellationRequested();
                    var length = NtfsRecord.U32(current, offset);
                    // E.g. 0x0000_1000 is a type 0 extent of 4096 bytes; 0xC000_0800 is type 3
                    // with 2048 bytes.
                    var recorded = length & 0x3fff_ffff; var type = length >> 30;
                    if (recorded == 0) continue;
                    var address = new Address(kind == 0 ? partition : NtfsRecord.U16(current, offset + 8),
                        NtfsRecord.U32(current, offset + 4));
                    if (type == 3)
                    {
                        // A repeated continuation address, or a continuation that is not the last
                        // entry, throws, which ends looping chains.
                        if (!continuations.Add(address) || offset + entry != current.Length)
                            throw new IOException("Cyclic/invalid UDF allocation continuation.");
                        // The block must carry tag 258. Its list length is at 20 and the list
                        // starts at 24; with CRC length 8 only the 24-byte header must be covered.
                        var child = ReadBlock(address);
                        var size = checked((int)NtfsRecord.U32(child, 20));
                        if (size > child.Length - 24) throw new IOException(
                            "Truncated UDF allocation continuation.");
                        // Like the FE, an AED can contain implementation use
                        // beyond its CRC-covered bytes; do not validate those
                        // bytes merely because they follow the tag.
                        ValidateTag(child, 258, address.Block,
                            NtfsRecord.U16(child, 10) == 8 ? 24 : 24 + size);
                        // The list is replaced and the outer loop starts again at its first entry;
                        // extents added so far are kept.
                        current = child.AsSpan(24, size).ToArray();
                        restart = true;
                        break;
                    }
                    // Only type 0 entries become extents.
                    if (type != 0)
                        throw new IOException("Unrecorded or unallocated UDF directory metadata.");
                    // A valid internal partition-map location can still be
                    // outside its backing partition. Reject instead of
                    // fabricating an oversized node from the parser's offset.
                    for (var checkedBytes = 0L; checkedBytes < recorded;)
                    {
                        token.ThrowIfCancellationRequested();
                        // Steps through the extent in pieces of what Locate reports as contiguous,
                        // so every byte must map somewhere, and running past a partition throws.
                        checkedBytes += Math.Min(recorded - checkedBytes,
                            Locate(address, checkedBytes).Available);
                    }
                    // Start is the previous extent's end, or 0, so Start values are offsets within
                    // the file.
                    result.Add(new(result.LastOrDefault() is { } previous ? previous.Start + previous.Length : 0,
                        recorded, address));
                }
            } while (restart);
            return result;
        }

        /// <summary>
        /// Reads identifiers one after another from offset 0 to the information length, enqueueing
        /// children that have neither flag 4 nor flag 8.
        /// </summary>
        private void ReadDirectory(FileRecord file, SpaceNode node)
        {
            var data = new DirectoryData(this, file);
            var cursor = 0L; var header = new byte[38];
            while (cursor < file.Length)
            {
                token.ThrowIfCancellationRequested();
                // An FID has fixed 38-byte rules plus prefix/name fields and
                // four-byte padding. Length must advance within the directory.
                if (file.Length - cursor < header.Length) throw new IOException(
                    "Truncated UDF file identifier.");
                data.Read(cursor, header, 0, header.Length);
                // Name length is the byte at 19; implementation-use length is the 16-bit value at
                // 36.
                var prefix = header[19]; var implementation = NtfsRecord.U16(header, 36);
                // 38 header bytes plus both lengths, padded to four: no implementation use and an
                // 11-byte name give 49, rounded to 52.
                var length = (38 + implementation + prefix + 3) / 4 * 4;
                // An identifier may not exceed one logical block or run past the directory end.
                if (length > blockSize || length > file.Length - cursor)
                    throw new IOException("Invalid UDF identifier length.");
                var bytes = new byte[length]; data.Read(cursor, bytes, 0, length);
                // The expected tag location is the block holding the identifier's first byte.
                ValidateTag(bytes, 257, data.BlockAt(cursor), length);
                var characteristics = bytes[18];
                // Any flag bit other than 1, 2, 4, 8 or 16 makes the directory unsupported.
                if ((characteristics & ~(1 | 2 | 4 | 8 | 16)) != 0) throw new NotSupportedException(
                    "Unknown UDF identifier flags.");
                if ((characteristics & (4 | 8)) == 0)
                {
                    // Flag 2 marks a directory; the name follows the implementation-use bytes, and
                    // the child ICB address sits at 20-35.
                    var directory = (characteristics & 2) != 0;
                    var name = DecodeName(bytes.AsSpan(38 + implementation, prefix));
                    Enqueue(new(LongAddress(bytes.AsSpan(20, 16)), node, name, directory));
                }
                cursor += length;
            }
        }

        /// <summary>
        /// Serves directory bytes from the embedded copy, then a prefetched body, then a window
        /// read through owner.Locate, checked in that order.
        /// </summary>
        private sealed class DirectoryData
        {
            private readonly Reader owner; private readonly FileRecord file;
            private readonly byte[] buffer;
            private long cachedAt = -1; private int cachedLength;
            public DirectoryData(Reader owner, FileRecord file)
            {
                this.owner = owner; this.file = file;
                // Embedded or empty directories get an empty buffer and never reach the windowed
                // path.
                buffer = file.Inline is null && file.Length > 0
                    ? new byte[(int)Math.Min(BatchBytes, file.Length)] : Array.Empty<byte>();
            }

            /// <summary>
            /// E.g. offset 5000 in an extent starting at 0 at block 100, with 2048-byte blocks,
            /// gives block 102; embedded data reports the ICB's own block.
            /// </summary>
            internal uint BlockAt(long offset)
            {
                if (file.Inline is not null) return file.Address.Block;
                var extent = Find(offset);
                return checked(extent.Address.Block +
                    (uint)((offset - extent.Start) / owner.blockSize));
            }
            private Extent Find(long offset)
                => file.Extents.FirstOrDefault(e => offset >= e.Start && offset < e.Start + e.Length)
                    ?? throw new IOException("Missing UDF directory extent.");
            internal void Read(long position, byte[] bytes, int at, int count)
            {
                // The requested range must lie within the information length.
                if (position < 0 || position > file.Length - count) throw new IOException(
                    "UDF identifier exceeds directory data.");
                if (file.Inline is not null)
                {
                    Buffer.BlockCopy(file.Inline, (int)position, bytes, at, count);
                    return;
                }
                // A prefetched body holds the whole information length, so any in-range position
                // copies directly.
                if (owner.directoryCache.TryGetValue(file.Address, out var cached))
                {
                    Buffer.BlockCopy(cached, (int)position, bytes, at, count);
                    return;
                }
                while (count > 0)
                {
                    // Directory identifiers can also span multiple blocks.
                    owner.token.ThrowIfCancellationRequested();
                    if (position < cachedAt || position >= cachedAt + cachedLength)
                    {
                        var extent = Find(position); cachedAt = position;
                        var (physical, available) = owner.Locate(extent.Address, position - extent.Start);
                        // Capped by the buffer size, Locate's contiguous bytes, the bytes left in
                        // the file and in the extent, so one read never crosses an extent or
                        // partition end.
                        cachedLength = (int)Math.Min(buffer.Length, Math.Min(available,
                            Math.Min(file.Length - position, extent.Start + extent.Length - position)));
                        owner.Read(physical, buffer, 0, cachedLength);
                    }
                    var chunk = (int)Math.Min(count, cachedAt + cachedLength - position);
                    Buffer.BlockCopy(buffer, (int)(position - cachedAt), bytes, at, chunk);
                    position += chunk; at += chunk; count -= chunk;
                }
            }
        }
    }
    /// <summary>
    /// The first word must be nonzero with its top two bits clear; the block is at 4 and the
    /// partition reference at 8.
    /// </summary>
    private static Address LongAddress(ReadOnlySpan<byte> data)
    {
        var block = NtfsRecord.U32(data, 0);
        if (block == 0 || block >> 30 != 0) throw new IOException("Invalid UDF recorded ICB extent.");
        return new(NtfsRecord.U16(data, 8), NtfsRecord.U32(data, 4));
    }

    /// <summary>
    /// Tag identifier must equal type, version must be 2 or 3, and location at 12 must match. The
    /// checksum at 4 is the low byte of the other fifteen tag bytes' sum. The CRC length at 10 must
    /// fit in data and be at least minimum - 16, and the CRC over those bytes must match the value
    /// at 8.
    /// </summary>
    internal static void ValidateTag(ReadOnlySpan<byte> data, ushort type,
        uint location, int minimum)
    {
        if (data.Length < 16 || NtfsRecord.U16(data, 0) != type
            || NtfsRecord.U16(data, 2) is not (2 or 3) || NtfsRecord.U32(data, 12) != location)
            throw new IOException("Invalid UDF descriptor tag/location.");
        var sum = 0;
        for (var i = 0; i < 16; i++) if (i != 4) sum += data[i];
        var crcLength = NtfsRecord.U16(data, 10);
        var failure = (byte)sum != data[4] ? "tag checksum"
            : crcLength > data.Length - 16 ? $"CRC length {crcLength} beyond {data.Length - 16} bytes"
            : crcLength + 16 < minimum ? $"CRC length {crcLength} below {minimum - 16}"
            : Crc(data.Slice(16, crcLength)) != NtfsRecord.U16(data, 8) ? "CRC" : null;
        if (failure is not null) throw new IOException(
            $"UDF descriptor checksum/CRC mismatch ({failure}; tag {type} at block {location}).");
    }

    /// <summary>
    /// Table-driven CRC-16, most significant bit first, starting at zero with no final XOR.
    /// </summary>
    internal static ushort Crc(ReadOnlySpan<byte> bytes)
    {
        ushort value = 0;
        foreach (var b in bytes) value = (ushort)(value << 8 ^ CrcTable[(value >> 8 ^ b) & 0xff]);
        return value;
    }
    /// <summary>
    /// Entry i is i in the high byte, run through eight shifts that XOR 0x1021 whenever the top bit
    /// falls out.
    /// </summary>
    private static ushort[] CreateCrcTable()
    {
        var table = new ushort[256];
        for (var i = 0; i < table.Length; i++)
        {
            var value = (ushort)(i << 8);
            for (var bit = 0; bit < 8; bit++)
                value = (ushort)((value & 0x8000) != 0 ? value << 1 ^ 0x1021 : value << 1);
            table[i] = value;
        }
        return table;
    }

    /// <summary>
    /// Needs a compression byte and at least one payload byte: 8 decodes bytes as Latin-1, and 16
    /// decodes big-endian UTF-16 with an even payload. E.g. 8, 0x61, 0x62 gives "ab".
    /// </summary>
    internal static string DecodeName(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2) throw new IOException("Empty UDF file identifier.");
        string value;
        if (data[0] == 8) value = Encoding.Latin1.GetString(data[1..]);
        else if (data[0] == 16 && (data.Length - 1) % 2 == 0)
            value = Encoding.BigEndianUnicode.GetString(data[1..]);
        else throw new NotSupportedException("Unsupported UDF compressed-Unicode identifier.");
        // The name becomes a Path.Combine segment in Scan, so dot names, control characters and
        // the listed characters are refused.
        if (value is "." or ".." || value.Any(c => c < 32 || "\"*/:<>?\\|".Contains(c)))
            throw new IOException("Invalid UDF path component.");
        return value;
    }
}
