/*
 * Turns one drive's health data into a list of findings, each with a level and a text. For checks
 * the drive in a fixed order and appends findings in that order: failure prediction, the NVMe log,
 * S.M.A.R.T. attributes, Windows wear and temperature, volume dirty bits and free space, grouped
 * event-log entries, and then TRIM and optimisation state when maintenance data is passed. Two
 * private helpers look up one S.M.A.R.T. attribute by id and report its nonzero raw count. HasRisk
 * reruns For and tests for any Warning or Critical finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.Storage;

/// <summary>
/// Evidence-based warnings derived from S.M.A.R.T., NVMe, the storage reliability
/// counters, free space and the event log. This is deliberately conservative: absence
/// of a warning never means that a drive is healthy.
/// </summary>
public static class StorageFindings
{
    /// <summary>
    /// The list keeps the order in which the checks ran and is not sorted by level, so callers that
    /// rank findings must sort them themselves.
    /// </summary>
    public static IReadOnlyList<StorageFinding> For(StorageDrive drive,
        StorageMaintenance? maintenance = null)
    {
        var result = new List<StorageFinding>();

        // PredictFailure is nullable, so comparing it with true adds nothing when it is false or
        // unknown.
        if (drive.PredictFailure == true)
        {
            result.Add(new StorageFinding(StorageFindingLevel.Critical,
                "S.M.A.R.T. predicts drive failure. Back up data before stressing or repairing the drive."));
        }

        var nvme = drive.Nvme;
        if (nvme != null)
        {
            // Any nonzero bit counts as critical, and the byte is printed as two hex digits, so 4
            // prints as 0x04.
            if (nvme.CriticalWarning != 0)
                result.Add(new StorageFinding(StorageFindingLevel.Critical,
                    $"NVMe Critical Warning is 0x{nvme.CriticalWarning:X2}."));
            // The comparison is strict, so a spare of 10 % against a threshold of 10 % gives no
            // finding.
            if (nvme.AvailableSpare < nvme.AvailableSpareThreshold)
                result.Add(new StorageFinding(StorageFindingLevel.Critical,
                    $"NVMe available spare is {nvme.AvailableSpare} %, below the {nvme.AvailableSpareThreshold} % threshold."));
            // The endurance figure can exceed 100. A value of 100 or more is a Warning, 80 to 99
            // is a Notice, and anything below 80 adds nothing.
            if (nvme.PercentageUsed >= 100)
                result.Add(new StorageFinding(StorageFindingLevel.Warning,
                    $"NVMe reports {nvme.PercentageUsed} % of its endurance estimate used."));
            else if (nvme.PercentageUsed >= 80)
                result.Add(new StorageFinding(StorageFindingLevel.Notice,
                    $"NVMe reports {nvme.PercentageUsed} % of its endurance estimate used."));
            if (nvme.MediaErrors > 0)
                result.Add(new StorageFinding(StorageFindingLevel.Warning,
                    $"NVMe reports {nvme.MediaErrors:N0} media/data-integrity error(s)."));
            if (nvme.UnsafeShutdowns > 0)
                result.Add(new StorageFinding(StorageFindingLevel.Info,
                    $"NVMe records {nvme.UnsafeShutdowns:N0} unsafe shutdown(s)."));
            if (nvme.CriticalTemperatureMinutes > 0)
                result.Add(new StorageFinding(StorageFindingLevel.Warning,
                    StorageTexts.MeaningHeatCritical(TimeSpan.FromMinutes(nvme.CriticalTemperatureMinutes))));
            // Either counter alone triggers this finding. The text carries only the seconds, so a
            // nonzero count with zero seconds passes TimeSpan.Zero.
            if (nvme.HeavyThrottleCount > 0 || nvme.HeavyThrottleSeconds > 0)
                result.Add(new StorageFinding(StorageFindingLevel.Notice,
                    StorageTexts.MeaningThrottleHeavy(TimeSpan.FromSeconds(nvme.HeavyThrottleSeconds))));
            // A temperature of 80 °C or more is a Warning, 70 to 79 °C is a Notice, and anything
            // lower adds nothing.
            if (nvme.TemperatureCelsius >= 80)
                result.Add(new StorageFinding(StorageFindingLevel.Warning,
                    $"NVMe temperature is {nvme.TemperatureCelsius} °C."));
            else if (nvme.TemperatureCelsius >= 70)
                result.Add(new StorageFinding(StorageFindingLevel.Notice,
                    $"NVMe temperature is {nvme.TemperatureCelsius} °C."));
        }

        foreach (var attribute in drive.Smart)
        {
            // A threshold of zero is skipped as having no failing point. Otherwise, a current
            // value at or below the threshold is Critical; for example, a current value of 36
            // against a threshold of 36 triggers.
            if (attribute.Threshold > 0 && attribute.Current <= attribute.Threshold)
                result.Add(new StorageFinding(StorageFindingLevel.Critical,
                    $"S.M.A.R.T. {attribute.Name} (0x{attribute.Id:X2}) reached its threshold: current {attribute.Current}, threshold {attribute.Threshold}, raw {attribute.RawText}."));
        }

        // These raw checks are independent of the threshold loop above, so one attribute can yield
        // both a Critical threshold finding and a raw-count finding.
        AddRawWarning(drive, result, 0x05, "reallocated sector");
        AddRawWarning(drive, result, 0xC5, "pending sector");
        AddRawWarning(drive, result, 0xC6, "offline uncorrectable sector");
        // Attribute 199 (0xC7) is a link-side signal, not reliable evidence of media failure.
        AddRawNotice(drive, result, 0xC7, "UltraDMA CRC error",
            "This may point to the SATA cable, connector or link rather than the media itself.");
        AddRawWarning(drive, result, 0xBB, "reported uncorrectable error");

        // The pattern is false for null, so a missing wear value adds nothing. Wear of 75 to 89 %
        // is a Notice.
        if (drive.WearPercent is >= 90)
            result.Add(new StorageFinding(StorageFindingLevel.Warning, $"Windows reports {drive.WearPercent} % wear."));
        else if (drive.WearPercent is >= 75)
            result.Add(new StorageFinding(StorageFindingLevel.Notice, $"Windows reports {drive.WearPercent} % wear."));
        if (drive.TemperatureCelsius is >= 60)
            result.Add(new StorageFinding(StorageFindingLevel.Warning,
                $"Storage reliability counter reports {drive.TemperatureCelsius} °C."));

        foreach (var volume in drive.Volumes)
        {
            if (volume.DirtyBitSet == true)
                result.Add(new StorageFinding(StorageFindingLevel.Warning,
                    StorageTexts.DirtyCheck(volume.DriveLetter) + ": " + StorageTexts.DirtyMeaning(volume)));
            // A zero-size volume still gets its dirty-bit check above but no free-space finding.
            if (volume.Size == 0)
                continue;
            // For example, 40 free out of 500 gives 8.0 %, a Notice, and 20 out of 500 gives 4.0
            // %, a Warning.
            var freePercent = 100.0 * volume.Free / volume.Size;
            if (freePercent < 5)
                result.Add(new StorageFinding(StorageFindingLevel.Warning,
                    $"{volume.DriveLetter} has only {freePercent:0.0} % free space."));
            else if (freePercent < 10)
                result.Add(new StorageFinding(StorageFindingLevel.Notice,
                    $"{volume.DriveLetter} has {freePercent:0.0} % free space."));
        }
        // Events are reported only when EventDays has a value, which also supplies the number of
        // days shown in the text.
        if (drive.EventDays is int days)
        {
            // Each event kind gets one finding, in enum order, and that kind's count decides its
            // level through StorageHealth.EventLevel. Watch becomes a Warning only for bad-block
            // and I/O-failure kinds; other kinds become a Notice.
            foreach (var group in drive.Events.GroupBy(e => e.Kind).OrderBy(g => g.Key))
            {
                var level = StorageHealth.EventLevel(group.Key, group.Count()) switch
                {
                    CheckLevel.Bad => StorageFindingLevel.Critical,
                    CheckLevel.Watch => group.Key is StorageEventKind.BadBlock or StorageEventKind.IoFailed
                        ? StorageFindingLevel.Warning : StorageFindingLevel.Notice,
                    _ => StorageFindingLevel.Info,
                };
                result.Add(new StorageFinding(level,
                    StorageTexts.FindingEvents(group.Key, group.Count(), days)));
            }
        }

        // A TRIM or optimisation signal is only meaningful once the media class is known.
        // A drive whose media class is unknown produces no finding at all.
        // Virtual disks are skipped as a whole.
        if (maintenance != null && drive.HealthGap != HealthDataGap.VirtualDisk)
        {
            // A seek penalty on a drive classified as flash contradicts itself, so it is reported
            // as a mismatch.
            if (drive.IncursSeekPenalty == true && StorageHealth.IsFlash(drive))
                result.Add(new StorageFinding(StorageFindingLevel.Notice, StorageTexts.MeaningMediaMismatch));

            // Both values must be explicitly false; a null in either leaves this finding out.
            if (drive.IncursSeekPenalty == false && drive.TrimEnabled == false)
                result.Add(new StorageFinding(StorageFindingLevel.Notice, StorageTexts.MeaningTrimUnsupported));

            foreach (var volume in drive.Volumes)
            {
                var last = volume.LastOptimization;
                // The property pattern is false when LastOptimization is null, so a volume with no
                // recorded optimisation adds nothing.
                if (last is { Outcome: OptimizationOutcome.Failed })
                    result.Add(new StorageFinding(StorageFindingLevel.Notice,
                        StorageTexts.FindingOptimizeFailed(volume.DriveLetter, last)));
            }
        }

        // This fallback means callers never receive an empty list.
        if (result.Count == 0)
            result.Add(new StorageFinding(StorageFindingLevel.Info,
                "No warning was derived from the health data available to Windows. This does not prove that the drive is fault-free."));
        return result;
    }

    /// <summary>
    /// For is called without maintenance data, so the TRIM and optimisation checks never run here.
    /// Those checks only produce Notices anyway.
    /// </summary>
    public static bool HasRisk(StorageDrive drive) =>
        For(drive).Any(f => f.Level is StorageFindingLevel.Warning or StorageFindingLevel.Critical);

    private static void AddRawWarning(StorageDrive d, List<StorageFinding> result, byte id, string label)
    {
        // FirstOrDefault takes the first attribute with this id; any later duplicates are ignored,
        // and a missing attribute fails the pattern below.
        var attribute = d.Smart.FirstOrDefault(a => a.Id == id);
        if (attribute is { Raw: > 0 })
            result.Add(new StorageFinding(StorageFindingLevel.Warning,
                $"S.M.A.R.T. reports {attribute.Raw:N0} {label}(s) ({attribute.Name}, 0x{id:X2})."));
    }

    /// <summary>
    /// This does the same lookup as AddRawWarning but reports at Notice level. It appends the
    /// suffix and leaves the attribute name and id out of the text.
    /// </summary>
    private static void AddRawNotice(StorageDrive d, List<StorageFinding> result,
        byte id, string label, string suffix)
    {
        var attribute = d.Smart.FirstOrDefault(a => a.Id == id);
        if (attribute is { Raw: > 0 })
            result.Add(new StorageFinding(StorageFindingLevel.Notice,
                $"S.M.A.R.T. reports {attribute.Raw:N0} {label}(s). {suffix}"));
    }
}
