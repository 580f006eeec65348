/*
 * Immutable record types hold drive health data: SMART attribute readings, an NVMe health
 * snapshot, and timestamped diagnostic events tagged with a kind, with no parsing or validation.
 */
using System;
using System.Collections.Generic;

namespace RENDAREN.Storage;

/// <summary>One SMART attribute as reported by the drive.</summary>
public sealed record SmartAttribute(
    byte Id,
    string Name,
    byte Current,
    byte Worst,
    byte Threshold,
    ulong Raw,
    bool Prefail,
    string RawText);

/// <summary>NVMe SMART / health log page (0x02).</summary>
public sealed record NvmeHealth(
    byte CriticalWarning,
    int TemperatureCelsius,
    byte AvailableSpare,
    byte AvailableSpareThreshold,
    byte PercentageUsed,
    ulong DataUnitsRead,
    ulong DataUnitsWritten,
    ulong HostReadCommands,
    ulong HostWriteCommands,
    ulong ControllerBusyMinutes,
    ulong PowerCycles,
    ulong PowerOnHours,
    ulong UnsafeShutdowns,
    ulong MediaErrors,
    ulong ErrorLogEntries)
{
    /// <summary>
    /// These counters are outside the positional constructor, so they are set through an object
    /// initializer and stay 0 when omitted.
    /// </summary>
    public uint WarningTemperatureMinutes { get; init; }
    public uint CriticalTemperatureMinutes { get; init; }
    public uint LightThrottleCount { get; init; }
    public uint LightThrottleSeconds { get; init; }
    public uint HeavyThrottleCount { get; init; }
    public uint HeavyThrottleSeconds { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a snapshot built without sensor readings reports none instead
    /// of null.
    /// </summary>
    public IReadOnlyList<int> SensorCelsius { get; init; } = Array.Empty<int>();
}

/// <summary>Kind of a storage/device diagnostic event.</summary>
public enum StorageEventKind
{
    /// <summary>
    /// Declaration order fixes the underlying values, Informational being 0, so inserting a member
    /// renumbers every later one.
    /// </summary>
    Informational,
    Warning,
    Error,
    BadBlock,
    IoRetried,
    IoFailed,
    PagingError,
    NotReady,
    ControllerError,
    ControllerReset,
    PredictedFailure,
    FileSystem
}

/// <summary>A point on the drive's event timeline.</summary>
public sealed record StorageEvent(
    DateTime TimeUtc,
    StorageEventKind Kind,
    string Source,
    int Id,
    string? Volume = null);
