/*
 * Supplies the localized text for the cluster allocation map, reading every string from one
 * resource set. Some members pick a resource key from an enum value, an owner marker or a scan
 * phase. Result, Range and Owners build a message from a ClusterMapResult or from counts,
 * appending optional parts only when the result carries them.
 */
using System;
using System.Resources;
using System.Windows.Forms;

using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using RENDAREN.ExternalTools;
using RENDAREN.Management;
using RENDAREN.SDK;
using TextForms;

namespace RENDAREN.Storage;

/// <summary>Strings of the volume space and allocation map.</summary>
internal static class AllocationTexts
{
    /// <summary>
    /// Every property and method below looks up its key in this single resource set, found by its
    /// base name in this assembly.
    /// </summary>
    static readonly StorageTextResources Texts = new("RENDAREN.Storage.AllocationStrings", typeof(AllocationTexts).Assembly);

    internal static string Title => Texts.Get(nameof(Title));
    internal static string Elevate => Texts.Get(nameof(Elevate));
    internal static string Reveal => Texts.Get(nameof(Reveal));
    internal static string Intro => Texts.Get(nameof(Intro));
    internal static string NeedsElevation => Texts.Get(nameof(NeedsElevation));
    internal static string Offline => Texts.Get(nameof(Offline));
    internal static string Note => Texts.Get(nameof(Note));

    /// <summary>
    /// Each known kind maps to a numbered key, and any other value falls to the _7 key.
    /// </summary>
    internal static string Kind(ClusterKind kind) => kind switch
    {
        ClusterKind.Files => Texts.Get(nameof(Kind)),
        ClusterKind.Free => Texts.Get($"{nameof(Kind)}_2"),
        ClusterKind.System => Texts.Get($"{nameof(Kind)}_3"),
        ClusterKind.Bad => Texts.Get($"{nameof(Kind)}_4"),
        ClusterKind.Fragmented => Texts.Get($"{nameof(Kind)}_5"),
        ClusterKind.FileSystem => Texts.Get($"{nameof(Kind)}_6"),
        _ => Texts.Get($"{nameof(Kind)}_7"),
    };
    internal static string Name => Texts.Get(nameof(Name));
    internal static string KindColumn => Texts.Get(nameof(KindColumn));
    internal static string InBlock => Texts.Get(nameof(InBlock));
    internal static string Fragments => Texts.Get(nameof(Fragments));

    /// <summary>
    /// Special markers name file system structures that have their own keys. An owner without a
    /// marker shows its Path, and the _4 key is used when Path is null as well.
    /// </summary>
    internal static string Owner(ClusterOwner owner) => owner.Special switch
    {
        "bad-clusters" => Texts.Get(nameof(Owner)),
        "allocation-bitmap" => Texts.Get($"{nameof(Owner)}_2"),
        "upcase-table" => Texts.Get($"{nameof(Owner)}_3"),
        _ => owner.Path ?? Texts.Get($"{nameof(Owner)}_4"),
    };

    /// <summary>
    /// Only the entry-walking phases pass p.Entries into the text. The bitmap and classify phases
    /// use fixed strings, and an unknown phase gets the _7 key.
    /// </summary>
    internal static string Progress(SpaceScanProgress p) => p.Phase switch
    {
        "bitmap" => Texts.Get(nameof(Progress)),
        "classify" => Texts.Get($"{nameof(Progress)}_2"),
        "mft" => Texts.Format($"{nameof(Progress)}_3", p.Entries),
        "exfat" => Texts.Format($"{nameof(Progress)}_4", p.Entries),
        "fat" => Texts.Format($"{nameof(Progress)}_5", p.Entries),
        "refs" => Texts.Format($"{nameof(Progress)}_6", p.Entries),
        _ => Texts.Get($"{nameof(Progress)}_7"),
    };

    internal static string Result(ClusterMapResult r)
    {
        // The share of free clusters. An empty map gives 0 instead of dividing by zero.
        double freePercent = r.Clusters == 0 ? 0 : 100.0 * r.Totals[(int)ClusterKind.Free] / r.Clusters;
        string text = Texts.Format("Result", r.FileSystem, r.Clusters, SpaceTexts.Bytes(r.ClusterBytes), freePercent, r.Elapsed.TotalSeconds);
        // A bitmap scan reports either the file system or the OwnerFallback text. Other methods
        // report file and fragmented-file counts.
        text += r.Method == "bitmap"
            ? (r.OwnerFallback == null ? Texts.Format($"{nameof(Result)}_2", r.FileSystem) : Texts.Format($"{nameof(Result)}_3", r.OwnerFallback))
            : Texts.Format($"{nameof(Result)}_4", r.Files, r.FragmentedFiles);
        // Shared space is the cluster count times the cluster size, so 10 clusters of 4096 bytes
        // show as 40960 bytes.
        if (r.SharedClusters > 0)
            text += Texts.Format($"{nameof(Result)}_5", SpaceTexts.Bytes(r.SharedClusters * r.ClusterBytes));
        if (r.UnownedIsMetadata)
            text += Texts.Get($"{nameof(Result)}_6");
        // The tail's end is shown as a percentage of the volume, so a tail ending at cluster 900
        // of 1000 reads 90.
        if (r.Tail is { } tail)
            text += Texts.Format($"{nameof(Result)}_7", Owner(tail.Owner), 100.0 * tail.EndCluster / r.Clusters);
        return text;
    }

    /// <summary>
    /// End is exclusive, so the last cluster shown is end minus one. It is clamped to first, so an
    /// empty range 5..5 reads 5 to 5 rather than 5 to 4.
    /// </summary>
    internal static string Range(ClusterMapResult r, long first, long end)
        => Texts.Format("Range", first, Math.Max(first, end - 1), 100.0 * first / r.Clusters, 100.0 * end / r.Clusters);

    /// <summary>
    /// Picks one of four texts: none at all, a truncated list giving total and shown, a single
    /// owner, or a full list with its count.
    /// </summary>
    internal static string Owners(int shown, int total)
        => total == 0
            ? Texts.Get(nameof(Owners))
            : shown < total
                ? Texts.Format($"{nameof(Owners)}_2", total, shown)
                : total == 1
                    ? Texts.Get($"{nameof(Owners)}_3")
                    : Texts.Format($"{nameof(Owners)}_4", total);
}
