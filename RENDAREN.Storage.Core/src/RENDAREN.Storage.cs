/*
 * Holds the finished cluster map of a volume and answers which owners occupy a given cluster span.
 * The constructor copies sizes and counts from a ClusterMapBuilder and sums per-unit counts into
 * per-kind totals. It also splits the extent tuples into parallel arrays plus a running maximum of
 * extent ends. OwnersIn uses that maximum to binary-search the first extent that can touch a span
 * and adds up overlap per owner index. Owner then turns the top owners into ClusterOwner records,
 * rebuilding paths in PathOf by walking the node parent chain.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace RENDAREN.Storage;

/// <summary>One owner of at least one cluster. The special states describe data that cannot match a normal file, without inventing one.</summary>
public sealed record ClusterOwner(string? Path, ClusterKind Kind, long Clusters, int Fragments, bool Directory, string? Special);

/// <summary>Exact end of a file that physically occupies a drive's tail.</summary>
public sealed record ClusterTail(ClusterOwner Owner, long EndCluster);

/// <summary>Extent list with a sparse run-end lookup. Every written cluster is stored once, independent of display resolution.</summary>
public sealed class ClusterMapResult
{
  public const int KindCount = 7;
  /// <summary>
  /// Parallel arrays indexed by extent: start cluster, length, and reach, the largest end among
  /// this and all earlier extents.
  /// </summary>
  private readonly long[] starts, lengths, reach;
  /// <summary>
  /// Index into nodes for each extent's owner.
  /// </summary>
  private readonly int[] owners;
  private readonly ClusterKind[] kinds;
  private readonly ClusterMapBuilder.Node[] nodes;
  private readonly int rootIndex;

  public string Root { get; }
  public string FileSystem { get; }
  public string Method { get; }
  public long Clusters { get; }
  public int ClusterBytes { get; }
  public long ClustersPerUnit { get; }
  public int Units { get; }
  /// <summary>Cluster counts per display unit and kind; the index modulo <see cref="KindCount"/> is the <see cref="ClusterKind"/>.</summary>
  public uint[] Counts { get; }
  /// <summary>Per-kind totals, index = <see cref="ClusterKind"/>. Displayed percentages are always these totals, never re-derived from a bitmap.</summary>
  public long[] Totals { get; }
  public int Files { get; }
  public int FragmentedFiles { get; }
  public string? OwnerFallback { get; }
  public int Skipped { get; }
  public long SharedClusters { get; }
  public bool UnownedIsMetadata { get; }
  public TimeSpan Elapsed { get; }
  /// <summary>Null unless an on-disk structure actually reaches the end of the volume.</summary>
  public ClusterTail? Tail { get; internal set; }

  internal ClusterMapResult(string root, string fileSystem, string method, ClusterMapBuilder builder,
    uint[] counts, ClusterMapBuilder.Node[] nodes, int rootIndex, (long, long, int, ClusterKind)[] extents,
    int files, int fragmented, string? fallback, TimeSpan elapsed)
  {
    (Root, FileSystem, Method, OwnerFallback, Elapsed) = (root, fileSystem, method, fallback, elapsed);
    (Clusters, ClusterBytes, ClustersPerUnit, Units, Skipped) = (
      builder.Clusters, builder.ClusterBytes, builder.PerUnit, builder.Units, builder.Skipped);
    (SharedClusters, UnownedIsMetadata) = (builder.SharedClusters, builder.UnownedIsMetadata);
    (Counts, Files, FragmentedFiles) = (counts, files, fragmented);
    Totals = new long[KindCount];
    // Counts is flattened with KindCount slots per unit, so for example index 15 adds to kind 1,
    // since 15 mod 7 is 1.
    for (int i = 0; i < counts.Length; i++) Totals[i % KindCount] += counts[i];
    (this.nodes, this.rootIndex) = (nodes, rootIndex);

    starts = new long[extents.Length];
    lengths = new long[extents.Length];
    reach = new long[extents.Length];
    owners = new int[extents.Length];
    kinds = new ClusterKind[extents.Length];
    long best = 0;
    for (int i = 0; i < extents.Length; i++)
      (starts[i], lengths[i], owners[i], kinds[i]) = extents[i];
    // Reach never decreases, which makes the binary search in OwnersIn valid: extents (0,10),
    // (5,2), (20,5) give reach 10, 10, 25.
    for (int i = 0; i < extents.Length; i++) reach[i] = best = Math.Max(best, starts[i] + lengths[i]);
  }

  /// <summary>Cluster span covered by display units, clamped at the last cluster.</summary>
  public (long First, long End) ClusterRange(int firstUnit, int endUnit) =>
    (Math.Min(Clusters, firstUnit * ClustersPerUnit), Math.Min(Clusters, endUnit * ClustersPerUnit));

  /// <summary>Touching owners in clusters rather than values of a coarse bitmap: the contributors always describe exactly the glance under the pointer. <paramref name="max"/> bounds the result, not the dominant kind, which comes from the whole range.</summary>
  public IReadOnlyList<ClusterOwner> OwnersIn(long first, long end, int max, out int total)
  {
    // The extent covering `first` is found by its end, never by its start, or a long file that the pointer is inside could fall away.
    int lo = 0, hi = starts.Length;
    while (lo < hi) {
      int mid = (lo + hi) / 2;
      // With the reach above, first = 8 stops at extent 0 because 10 > 8, which keeps the file
      // that began at 0; first = 12 moves on to extent 2.
      if (reach[mid] <= first) lo = mid + 1; else hi = mid;
    }
    var per = new Dictionary<int, (long Clusters, ClusterKind Kind, long Largest)>();
    // The scan stops at the first extent starting at or past end, so extents are expected in
    // ascending start order.
    for (int i = lo; i < starts.Length && starts[i] < end; i++) {
      // Overlap is clipped on both sides: an extent at 5 of length 10 against the span 8 to 12
      // contributes 4 clusters.
      long n = Math.Min(end, starts[i] + lengths[i]) - Math.Max(first, starts[i]);
      // Extents after lo can still end before first, because lo was set by the reach of an
      // earlier, longer extent; their overlap is zero or negative and they are skipped.
      if (n <= 0) continue;
      per.TryGetValue(owners[i], out var p);
      // The kind with the longest single overlap names the owner's kind.
      per[owners[i]] = (p.Clusters + n, n > p.Largest ? kinds[i] : p.Kind, Math.Max(n, p.Largest));
    }
    // Total counts every distinct owner touching the span, before max trims the list.
    total = per.Count;
    // Ties in cluster count fall back to the lower owner index so the order is stable, and a
    // negative max yields an empty list.
    return per.OrderByDescending(p => p.Value.Clusters).ThenBy(p => p.Key).Take(Math.Max(0, max))
      .Select(p => Owner(p.Key, p.Value.Kind, p.Value.Clusters)).ToList();
  }

  internal ClusterOwner Owner(int index, ClusterKind kind, long clusters)
  {
    var node = nodes[index];
    // Special owners get no path, so a special state is never shown as a file location.
    return new(node.Special == null ? PathOf(index) : null, kind, clusters, node.Fragments, node.Directory, node.Special);
  }

  private string? PathOf(int index)
  {
    var parts = new List<string>();
    // The guard bounds the walk at 4096 parent steps.
    for (int guard = 0; guard < 4096; guard++) {
      if (index == rootIndex) {
        parts.Reverse();
        // Names are collected leaf first, so node b under a under the root gives parts b, a, which
        // are reversed to Root\a\b; the root itself returns Root.
        return parts.Count == 0 ? Root : Path.Combine([Root, .. parts]);
      }
      var node = nodes[index];
      // A nameless node or a missing parent before the root is reached means no path can be built.
      if (node.Name == null || node.ParentIndex < 0) return null;
      parts.Add(node.Name);
      index = node.ParentIndex;
    }
    return null; // A stale or cyclic parent reference must never manufacture a plausible path
  }
}
