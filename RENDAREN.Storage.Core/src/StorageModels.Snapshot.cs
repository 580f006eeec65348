/*
 * Plain data models describing one capture of a machine's storage state. A StorageSnapshot holds
 * StorageDrive objects, and each drive carries its StorageVolume entries, SMART attributes and
 * events, plus optional NVMe health data. Nullable members stay null when no value was set for
 * them. BenchmarkResult is a separate flat record for one benchmark run.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RENDAREN.Storage;

public sealed record VolumeOptimization(DateTime TimeUtc, string Operation, OptimizationOutcome Outcome, string? Reason = null);

/// <summary>
/// Every field is nullable, so each maintenance setting can independently be left unset.
/// </summary>
public sealed record StorageMaintenance(
    bool? ScheduleEnabled,
    DateTime? ScheduleLastRunUtc,
    bool? TrimDisabledNtfs,
    bool? TrimDisabledRefs
);

public sealed record StorageVolume(
    string DriveLetter,
    string Label,
    string FileSystem,
    ulong Size,
    ulong Free,
    bool BootVolume,
    bool SystemVolume)
{
    public bool? DirtyBitSet { get; init; }
    public int? DirtyQueryError { get; init; }
    public string VolumeId { get; init; } = "";
    /// <summary>
    /// Unlike the init-only members above, both optimization entries have setters, so they can be
    /// filled in after the volume is constructed.
    /// </summary>
    public VolumeOptimization? LastOptimization { get; set; }
    public VolumeOptimization? LastCompletedOptimization { get; set; }
}

public sealed class StorageDrive
{
    public int Number { get; init; }
    public string Model { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string FirmwareRevision { get; init; } = "";
    public ulong Size { get; init; }
    public uint BytesPerSector { get; init; }
    public string InterfaceType { get; init; } = "";
    public string MediaType { get; init; } = "";
    public string PnpDeviceId { get; init; } = "";
    public string Status { get; init; } = "";
    public bool? TrimEnabled { get; set; }
    public bool? IncursSeekPenalty { get; set; }
    public bool? IsOffline { get; set; }
    public bool? IsReadOnly { get; set; }
    public bool? IsBoot { get; set; }
    public bool? IsSystem { get; set; }
    public uint? LogicalSectorSize { get; set; }
    public uint? PhysicalSectorSize { get; set; }
    public string PartitionStyle { get; set; } = "";
    public bool? PredictFailure { get; set; }
    public int? TemperatureCelsius { get; set; }
    public ulong? PowerOnHours { get; set; }
    public ulong? ReadErrors { get; set; }
    public ulong? WriteErrors { get; set; }
    public ulong? StartStopCycles { get; set; }
    public int? WearPercent { get; set; }
    public NvmeHealth? Nvme { get; set; }
    public HealthDataGap? HealthGap { get; set; }
    public int? Port { get; set; }
    public int? EventDays { get; set; }
    public string? EventsUnavailable { get; set; }
    /// <summary>
    /// These lists are get-only: callers add items to the existing list and cannot replace it.
    /// </summary>
    public List<SmartAttribute> Smart { get; } = [];
    public List<StorageVolume> Volumes { get; } = [];
    public List<StorageEvent> Events { get; } = [];

    /// <summary>
    /// For example, Model " X1 " yields "X1", while a blank Model with Number 2 yields
    /// "PhysicalDrive2".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Model) ? $"PhysicalDrive{Number}" : Model.Trim();
    /// <summary>
    /// True if any of the three strings contains NVMe, ignoring case. For example, InterfaceType
    /// "SCSI" with a PnpDeviceId containing "nvme" still counts.
    /// </summary>
    public bool IsNvme => InterfaceType.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ||
                          Model.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ||
                          PnpDeviceId.Contains("NVME", StringComparison.OrdinalIgnoreCase);
}

public sealed class StorageSnapshot
{
    /// <summary>
    /// Both defaults are evaluated when the object is created, so a snapshot built without them
    /// records its creation time and the local machine name.
    /// </summary>
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
    public string ComputerName { get; init; } = Environment.MachineName;
    public List<StorageDrive> Drives { get; init; } = [];
    public StorageMaintenance? Maintenance { get; set; }
}

public sealed record BenchmarkResult(
    DateTime StartedAtUtc,
    string Target,
    long TestBytes,
    double SequentialWriteMiBs,
    double SequentialReadMiBs,
    double RandomReadIops,
    double RandomWriteIops,
    double AverageReadLatencyMs,
    double AverageWriteLatencyMs
);
