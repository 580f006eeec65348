/*
 * Turns a volume's allocation bitmap and its per-file extent lists into a coarse cluster map made
 * of units of PerUnit clusters. ClusterMapScan.Run reads the bitmap first. The first bitmap
 * callback creates the builder, and every chunk adds per-unit used counts through AddBitmap. Run
 * then hands the same builder to an owner pass chosen by file system format. If that pass throws
 * one of the handled exception types, the owners are cleared and only the bitmap counts remain.
 * Build must come last: it links parents, classifies each node, counts fragments and scales each
 * unit's per-kind totals so they add up to the bitmap's used count.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace RENDAREN.Storage
{
    // Builds the cluster map from a volume's allocation bitmap and the
    // owners found in its metadata.
    internal sealed class ClusterMapBuilder
    {
        /// <summary>
        /// IsSystem matches these names case-insensitively, and only for nodes whose parent is the
        /// root.
        /// </summary>
        private static readonly string[] PagingFiles = ["pagefile.sys", "hiberfil.sys", "swapfile.sys"];
        /// <summary>
        /// IsSystem looks for this text as a substring of names inside a System Volume Information
        /// directory directly under the root.
        /// </summary>
        private const string ShadowCopyStorage = "{3808876b-c176-4e48-b7ae-04046e6cc752}";
        private readonly List<Node> nodes = [];
        /// <summary>
        /// Maps each caller key to its position in nodes. Index adds to both together, so they stay
        /// in step until ClearOwners empties both.
        /// </summary>
        private readonly Dictionary<ulong, int> keys = [];
        /// <summary>
        /// Kept in arrival order. Build sorts index arrays over it, and only the output list is
        /// reordered by Lcn.
        /// </summary>
        private readonly List<Extent> extents = [];
        /// <summary>
        /// Holds the set-bit count per unit from AddBitmap. ClearOwners leaves it untouched, so a
        /// bitmap-only map still has its counts.
        /// </summary>
        private readonly long[] used;
        private int rootIndex = -1;
        /// <summary>
        /// Once any bitmap chunk has arrived, Build takes each unit's target from used rather than
        /// from the owner totals.
        /// </summary>
        private bool bitmap;
        /// <summary>
        /// Counts the extents that Add rejected as empty or lying outside the volume.
        /// </summary>
        internal int Skipped;
        internal long SharedClusters;
        /// <summary>
        /// Decides whether used clusters that no extent accounts for are weighted as FileSystem or
        /// as Files in Build.
        /// </summary>
        internal bool UnownedIsMetadata;

        internal long Clusters { get; }
        internal int ClusterBytes { get; }
        internal long PerUnit { get; }
        internal int Units { get; }

        internal sealed class Node
        {
            internal ulong Parent;
            internal string? Name;
            internal bool Directory, Metadata, Unfragmentable;
            internal bool Described, Provisional, Owns;
            internal string? Special;
            internal int Fragments;
            /// <summary>
            /// Build resolves this from Parent. It stays -1 for the root, for undescribed nodes,
            /// for self-parented nodes and for parents never seen.
            /// </summary>
            internal int ParentIndex = -1;
            internal ClusterKind Kind = ClusterKind.Files;
        }

        private readonly record struct Extent(long Lcn, long Count, long Vcn, int Owner, ClusterUse Use);

        internal ClusterMapBuilder(long clusters, int clusterBytes, int maxUnits = 65536)
        {
            if (clusters <= 0 || clusterBytes <= 0 || maxUnits <= 0) throw new IOException("Invalid volume cluster geometry.");
            Clusters = clusters;
            ClusterBytes = clusterBytes;
            // PerUnit is the clusters per unit, rounded up so that at most maxUnits units are
            // needed, and Units counts them, also rounded up. For 1,000,001 clusters and 65536
            // units, PerUnit is 16 and Units is 62501, with the last unit holding one cluster.
            PerUnit = (clusters + maxUnits - 1) / maxUnits;
            Units = (int)((clusters + PerUnit - 1) / PerUnit);
            used = new long[Units];
        }

        /// <summary>
        /// Gets or creates the node for a key, so any call naming an unknown key, including Add and
        /// MarkUnfragmentable, creates an undescribed node.
        /// </summary>
        private int Index(ulong key)
        {
            if (!keys.TryGetValue(key, out int index))
            {
                index = nodes.Count;
                nodes.Add(new Node());
                keys.Add(key, index);
            }
            return index;
        }

        internal void DescribeRoot(ulong key, string path)
        {
            rootIndex = Index(key);
            nodes[rootIndex].Name = path;
            nodes[rootIndex].Directory = true;
            nodes[rootIndex].Described = true;
        }

        // A known name replaces a provisional one; a provisional name never
        // replaces a name already given.
        internal void Describe(ulong key, ulong parent, string? name, bool directory,
            bool metadata = false, string? special = null, bool provisional = false)
        {
            var node = nodes[Index(key)];
            if (node.Described && (!node.Provisional || provisional)) return;
            node.Parent = parent;
            node.Name = name;
            node.Directory = directory;
            node.Metadata = metadata;
            node.Special = special;
            node.Described = true;
            node.Provisional = provisional;
        }

        internal void MarkUnfragmentable(ulong key) => nodes[Index(key)].Unfragmentable = true;

        internal void Add(ulong key, ClusterUse use, long lcn, long count, long vcn = 0)
        {
            // The bound is written as lcn > Clusters - count so that lcn + count cannot overflow.
            // An extent ending exactly at Clusters is accepted.
            if (count <= 0 || lcn < 0 || lcn > Clusters - count)
            {
                Skipped++;
                return;
            }
            extents.Add(new Extent(lcn, count, vcn, Index(key), use));
        }

        // Removes the owners and keeps the geometry and bitmap counts, so a
        // failed owner pass can fall back to the bitmap alone.
        internal void ClearOwners()
        {
            nodes.Clear();
            keys.Clear();
            extents.Clear();
            rootIndex = -1;
            Skipped = 0;
            SharedClusters = 0;
            UnownedIsMetadata = false;
        }

        /// <summary>
        /// bits holds one bit per cluster starting at first, least significant bit first. The range
        /// is cut at Clusters and split at unit boundaries, so each unit is credited only with its
        /// own set bits.
        /// </summary>
        internal void AddBitmap(long first, ReadOnlySpan<byte> bits, long count)
        {
            bitmap = true;
            long end = Math.Min(first + count, Clusters);
            for (long position = first; position < end;)
            {
                int unit = (int)(position / PerUnit);
                long unitEnd = Math.Min(end, (unit + 1) * PerUnit);
                used[unit] += CountBits(bits, position - first, unitEnd - first);
                position = unitEnd;
            }
        }

        /// <summary>
        /// Counts set bits from position from (inclusive) to position to (exclusive), where bit i
        /// is bit i&amp;7 of byte i&gt;&gt;3. It takes single bits up to a byte boundary, then
        /// 64-bit words, then whole bytes, then the remaining bits. For from 3 and to 20 that is
        /// five single bits, one byte covering 8 to 15, and four single bits.
        /// </summary>
        internal static long CountBits(ReadOnlySpan<byte> bits, long from, long to)
        {
            long total = 0;
            while (from < to && (from & 7) != 0) { total += (bits[(int)(from >> 3)] >> (int)(from & 7)) & 1; from++; }
            // Reading the word little-endian keeps the bit order of the single-bit loops, because
            // the byte at the lowest address supplies the lowest eight bits.
            while (to - from >= 64) { total += BitOperations.PopCount(BinaryPrimitives.ReadUInt64LittleEndian(bits[(int)(from >> 3)..])); from += 64; }
            while (to - from >= 8) { total += BitOperations.PopCount(bits[(int)(from >> 3)]); from += 8; }
            while (from < to) { total += (bits[(int)(from >> 3)] >> (int)(from & 7)) & 1; from++; }
            return total;
        }

        internal ClusterMapResult Build(string root, string fileSystem, string method, string? fallback,
            TimeSpan elapsed, CancellationToken token)
        {
            // The root is skipped so that it tops every chain, and a self-parent is skipped so a
            // node never links to itself.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (i != rootIndex && nodes[i].Described && keys.TryGetValue(nodes[i].Parent, out int parent) && parent != i)
                    nodes[i].ParentIndex = parent;
            }

            // Holds one value per node: -1 for unresolved, 1 when the node or an ancestor is
            // metadata, 0 otherwise. Each walk stops at a cached answer and writes its result to
            // every node it passed, so later walks end early.
            var metadataBelow = new sbyte[nodes.Count];
            Array.Fill(metadataBelow, (sbyte)-1);
            var chain = new List<int>();
            for (int start = 0; start < nodes.Count; start++)
            {
                token.ThrowIfCancellationRequested();
                chain.Clear();
                int node = start;
                sbyte found = 0;
                while (true)
                {
                    if (metadataBelow[node] >= 0) { found = metadataBelow[node]; break; }
                    if (nodes[node].Metadata) { found = 1; break; }
                    // The cap ends any walk longer than 4096 steps, including one caught in a
                    // parent cycle, with 0.
                    if (nodes[node].ParentIndex < 0 || chain.Count > 4096) break;
                    chain.Add(node);
                    node = nodes[node].ParentIndex;
                }
                metadataBelow[node] = found;
                foreach (int descendant in chain) metadataBelow[descendant] = found;
            }

            // Data extents are sorted by owner and then by Vcn, so each owner's pieces sit next to
            // each other in file order for the fragment count below.
            var data = Enumerable.Range(0, extents.Count).Where(i => extents[i].Use == ClusterUse.Data)
                .OrderBy(i => extents[i].Owner).ThenBy(i => extents[i].Vcn).ToArray();
            // Stream extents of a fragmented owner are shown as Files, not as Fragmented. This
            // reads the node's Kind, so it is only called after the classification loop has set
            // it.
            ClusterKind KindOf(Extent extent) => extent.Use switch
            {
                ClusterUse.Bad => ClusterKind.Bad,
                ClusterUse.Index => ClusterKind.FileSystem,
                ClusterUse.Stream when nodes[extent.Owner].Kind == ClusterKind.Fragmented => ClusterKind.Files,
                _ => nodes[extent.Owner].Kind,
            };
            for (int order = 0; order < data.Length; order++)
            {
                var extent = extents[data[order]];
                var node = nodes[extent.Owner];
                // An owner's first data extent starts the count at 1, and each later one adds a
                // fragment unless it starts where the previous one ends. Extents at Lcn 100 count
                // 10 and Lcn 110 count 5 make one fragment, and a third at Lcn 200 makes two.
                if (order == 0 || extents[data[order - 1]].Owner != extent.Owner)
                {
                    node.Fragments = 1;
                    continue;
                }
                var previous = extents[data[order - 1]];
                if (previous.Lcn + previous.Count != extent.Lcn) node.Fragments++;
            }
            // Owns is set for extents of any use, not only for data.
            foreach (var extent in extents) nodes[extent.Owner].Owns = true;

            int deleted = 0, fragments = 0;
            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                // The order of precedence is metadata ancestry, then the IsSystem names, then more
                // than one fragment without MarkUnfragmentable, and otherwise Files.
                node.Kind = metadataBelow[i] == 1 ? ClusterKind.FileSystem
                    : IsSystem(i) ? ClusterKind.System
                    : node.Fragments > 1 && !node.Unfragmentable ? ClusterKind.Fragmented
                    : ClusterKind.Files;
                // Only nodes that own extents and are not directories, not special and not under
                // metadata are counted. fragments is the fragmented share of them.
                if (!node.Owns || node.Directory || node.Special != null || metadataBelow[i] == 1) continue;
                deleted++;
                if (node.Kind == ClusterKind.Fragmented) fragments++;
            }

            const int kinds = 7;
            // Holds the clusters per unit and kind, indexed as unit * kinds + kind, with extents
            // split at unit boundaries as AddBitmap does.
            var totals = new long[Units * kinds];
            var list = new (long Lcn, long Count, int Owner, ClusterKind Kind)[extents.Count];
            int tailIndex = -1;
            for (int i = 0; i < extents.Count; i++)
            {
                var extent = extents[i];
                var kind = KindOf(extent);
                list[i] = (extent.Lcn, extent.Count, extent.Owner, kind);
                for (long position = extent.Lcn, end = extent.Lcn + extent.Count; position < end;)
                {
                    int unit = (int)(position / PerUnit);
                    long unitEnd = Math.Min(end, (unit + 1) * PerUnit);
                    totals[unit * kinds + (int)kind] += unitEnd - position;
                    position = unitEnd;
                }
                // The tail is the furthest-reaching extent of bad clusters,
                // metadata other than indexes, or system files.
                if (extent.Use == ClusterUse.Bad || metadataBelow[extent.Owner] == 1 && extent.Use != ClusterUse.Index
                    || nodes[extent.Owner].Kind == ClusterKind.System)
                    if (tailIndex < 0 || extent.Lcn + extent.Count > list[tailIndex].Lcn + list[tailIndex].Count) tailIndex = i;
            }
            // Copied before the sort, because tailIndex refers to list in extent order.
            var tailSource = tailIndex >= 0 ? list[tailIndex] : default;
            Array.Sort(list, (a, b) => a.Lcn.CompareTo(b.Lcn));
            var weights = new uint[Units * kinds];
            for (int unit = 0; unit < Units; unit++)
            {
                // The last unit may be short: for 1,000,001 clusters at 16 per unit, unit 62500
                // spans one cluster.
                long span = Math.Min(PerUnit, Clusters - unit * PerUnit);
                long parsed = 0;
                // Only kinds 2 through 6 count as parsed and get scaled. Slot 0 is set below to
                // the clusters beyond target, and slot 1 gets no scaled share.
                for (int kind = 2; kind < kinds; kind++) parsed += totals[unit * kinds + kind];
                // Target is the bitmap's used count when a bitmap was read, and otherwise the
                // owner total, and it never exceeds span.
                long target = Math.Min(span, bitmap ? used[unit] : parsed);
                long assigned = 0;
                int largest = -1;
                for (int kind = 2; kind < kinds; kind++)
                {
                    // When owners claim more than target, each kind is scaled by target / parsed
                    // and truncated. For totals 10 and 5 with target 12, this gives 8 and 4.
                    long value = parsed > target ? (long)(totals[unit * kinds + kind] * (double)target / parsed) : totals[unit * kinds + kind];
                    weights[unit * kinds + kind] = (uint)value;
                    assigned += value;
                    if (largest < 0 || totals[unit * kinds + kind] > totals[unit * kinds + largest]) largest = kind;
                }
                // The loss from truncation goes to the kind with the largest total, the lowest
                // index winning ties. With totals 1, 1 and 1 and a target of 2, each scales to 0,
                // so kind 2 gets 2.
                if (parsed > target && assigned < target)
                {
                    weights[unit * kinds + largest] += (uint)(target - assigned);
                    assigned = target;
                }
                // When owners cover less than the bitmap says is used, the gap goes to FileSystem
                // or Files according to UnownedIsMetadata. Otherwise this adds zero.
                weights[unit * kinds + (UnownedIsMetadata ? (int)ClusterKind.FileSystem : (int)ClusterKind.Files)] += (uint)Math.Max(0, target - assigned);
                // The free slot receives the clusters the unit spans beyond target.
                weights[unit * kinds] = (uint)(span - target);
            }
            var map = new ClusterMapResult(root, fileSystem, method, this, weights, nodes.ToArray(), rootIndex, list, deleted, fragments, fallback, elapsed);
            // The tail position is the cluster just past the end of the chosen extent.
            if (tailIndex >= 0) map.Tail = new ClusterTail(map.Owner(tailSource.Owner, tailSource.Kind, tailSource.Count), tailSource.Lcn + tailSource.Count);
            return map;
        }

        private bool IsSystem(int index)
        {
            var node = nodes[index];
            // A node with no name or no resolved parent, the root included, is never a system
            // node.
            if (node.Name == null || node.ParentIndex < 0) return false;
            if (node.ParentIndex == rootIndex) return PagingFiles.Contains(node.Name, StringComparer.OrdinalIgnoreCase);
            var parent = nodes[node.ParentIndex];
            return parent.ParentIndex == rootIndex && string.Equals(parent.Name, @"System Volume Information", StringComparison.OrdinalIgnoreCase)
                && node.Name.Contains(ShadowCopyStorage, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ClusterMapScan
    {
        /// <summary>
        /// Because the token is passed to Task.Run, a token cancelled before the work starts gives
        /// a cancelled task without any scan.
        /// </summary>
        public static Task<ClusterMapResult> RunAsync(string root, IProgress<SpaceScanProgress>? progress = null,
            CancellationToken cancellationToken = default) => Task.Run(() => Run(root, progress, cancellationToken), cancellationToken);

        internal static ClusterMapResult Run(string root, IProgress<SpaceScanProgress>? progress, CancellationToken token)
        {
            root = Path.GetFullPath(root);
            // A path naming an existing file is mapped as a volume image, and anything else must
            // be a drive root.
            if (File.Exists(root)) return VolumeImage.Map(root, progress, token);
            if (!NtfsSpaceIndex.IsVolumeRoot(root)) throw new NotSupportedException("The allocation map needs a local drive root.");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            string format = new DriveInfo(root).DriveFormat;
            using var volume = new RawVolumeReader(root);
            ClusterMapBuilder? builder = null;
            progress?.Report(new SpaceScanProgress(0, "bitmap"));
            try
            {
                // The builder is created on the first callback, from the total cluster count it
                // reports and the raw reader's cluster size, and later chunks add to it.
                volume.ReadBitmap((total, first, bits, count) => (builder ??= new ClusterMapBuilder(total, volume.Cluster)).AddBitmap(first, bits, count), token);
            }
            catch (System.ComponentModel.Win32Exception native) when (native.NativeErrorCode is 1 or 50)
            {
                // Native error codes 1 and 50 from the bitmap read become NotSupportedException
                // naming the drive format, and other exceptions propagate.
                throw new NotSupportedException("Windows provides no allocation bitmap for " + format + ".", native);
            }
            // Any format other than these maps to bitmap, which runs no owner pass.
            string method = format.ToUpperInvariant() switch { "NTFS" => "mft", "EXFAT" => "exfat", "FAT" or "FAT32" => "fat", "REFS" => "refs", _ => "bitmap" };
            string? reason = null;
            try
            {
                switch (method)
                {
                    case "mft":
                        using (var index = new NtfsVolumeReader(root))
                        {
                            // The NTFS reader's cluster size must match the raw reader's, because
                            // both feed the same builder geometry. A mismatch throws IOException,
                            // which falls back to the bitmap.
                            if (index.Geometry.Cluster != volume.Cluster) throw new IOException("Inconsistent NTFS cluster size.");
                            NtfsSpaceIndex.CollectOwners(index, index.Geometry, root, builder!, progress, token);
                        }
                        break;
                    case "exfat": ExFatSpaceIndex.CollectOwners(root, volume, volume.Sector, volume.Length, builder!, progress, token); break;
                    case "fat": FatSpaceIndex.CollectOwners(root, volume, volume.Sector, volume.Length, builder!, progress, token); break;
                    case "refs": RefsSpaceIndex.CollectOwners(root, builder!, progress, token); break;
                }
            }
            // A failed owner pass is discarded rather than kept, and the map
            // falls back to the bitmap alone.
            catch (Exception error) when (error is IOException or NotSupportedException or OverflowException or ArgumentException or System.ComponentModel.Win32Exception)
            {
                // Only the listed exception types fall back. OperationCanceledException is not
                // among them, so cancellation during the owner pass still propagates.
                builder!.ClearOwners();
                reason = error.Message;
                method = "bitmap";
            }
            token.ThrowIfCancellationRequested();
            progress?.Report(new SpaceScanProgress(0, "classify"));
            // Build also checks the token for each node while resolving metadata ancestry.
            return builder!.Build(root, format, method, reason, clock.Elapsed, token);
        }
    }
}
