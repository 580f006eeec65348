using System.Collections.Generic;

namespace RENDAREN.Storage;

/// <summary>
/// One reading, its level and the meaning of that level.
/// </summary>
public sealed record HealthCheck(string Label, string Value, CheckLevel Level, string Meaning);

/// <summary>
/// The verdict on a drive's health together with the figures it was judged by and the
/// reasons.
/// </summary>
public sealed record HealthReport(
    HealthVerdict Verdict,
    string Reason,
    int? WearUsedPercent,
    int? TemperatureCelsius,
    TemperatureZone? Temperature,
    ulong? PowerOnHours,
    ulong? WrittenBytes,
    IReadOnlyList<HealthCheck> Checks,
    HealthDataGap Gap,
    bool HardDisk)
{
    /// <summary>
    /// Where a temperature warning begins. A hard disk is judged with lower thresholds
    /// than a flash drive.
    /// </summary>
    public int WarmFrom => HardDisk ? 50 : 60;
    public int HotFrom => HardDisk ? 55 : 70;
}
