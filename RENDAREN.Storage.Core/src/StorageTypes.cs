namespace RENDAREN.Storage;

/// <summary>Cluster classes of the allocation map; the value is the slot in <see cref="ClusterMapResult.Counts"/> (slot 1 is unused).</summary>
public enum ClusterKind { Free, Files = 2, Fragmented, System, FileSystem, Bad }

/// <summary>What an extent holds, before the owner decides its kind.</summary>
internal enum ClusterUse { Data, Stream, Index, Bad }

public enum BenchmarkPhase { SequentialWrite, SequentialRead, RandomRead, RandomWrite }

public sealed record BenchmarkProgress(BenchmarkPhase Phase, double Fraction, double Rate);

public enum BenchmarkAccessState { Ready, NeedsElevation, NoWritableVolume }

/// <summary>Level of one health check; the order ranks them, Unknown below Good so it never decides a verdict.</summary>
public enum CheckLevel { Unknown, Good, Watch, Bad, Neutral = Good, Warn = Watch }

public enum HealthVerdict { Good, Watch, Replace, Unknown }

public enum TemperatureZone { Normal, Warm, Hot }

public enum HealthDataGap { None, NotReported, VirtualDisk, NeedsAdministrator, UsbBridge, NvmeNotReadable }

public enum OptimizationOutcome { Completed, Failed }

public enum StorageFindingLevel { Info, Notice, Warning, Critical }

public sealed record StorageFinding(StorageFindingLevel Level, string Text);

public enum ReclaimKind
{
    RecycleBin, WindowsUpdate, DeliveryOptimization, TempFiles, CrashDumps, PreviousWindows,
    Hibernation, PageFile, ShadowCopies, ComponentStore, Downloads, ThumbnailCache, DirectXShaders
}

public sealed record ReclaimItem(ReclaimKind Kind, string Volume, long? Bytes, long Count, bool Partial,
    string? Unavailable, string? Path, long? OldBytes);

/// <summary>One file or folder of a space scan; folder sizes are the sums of their children.</summary>
public sealed class SpaceNode(string path, bool directory, long bytes = 0)
{
    internal readonly List<SpaceNode> children = [];
    public string Path { get; } = path;
    public bool Directory { get; } = directory;
    public long Bytes { get; set; } = bytes;
    public SpaceNode? Parent { get; init; }
    public IReadOnlyList<SpaceNode> Children => children;
}
