/*
 * Builds a per-drive health report by running a series of checks over SMART attributes, NVMe
 * health data, wear, temperature, volume dirty bits, logged system events and, when given,
 * maintenance settings and a sample history. Every check goes through the local Add, which records
 * it and tracks the worst level together with the first meaning seen at that level. After all
 * checks have run, the worst level becomes the verdict, unless no measurement source exists and no
 * volume is dirty. The helpers Wear, Temperature, Hours and Written each try their sources in a
 * fixed order and return null when none applies.
 */
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.Storage;

/// <summary>
/// Die Gesundheitsbewertung einer Platte: jede Prüfung bekommt einen Wert, eine
/// Stufe und eine Erklärung, und aus der schlechtesten Stufe folgt das Urteil.
/// </summary>
public static class StorageHealth
{
    /// <summary>
    /// Das Urteil als Text.
    /// </summary>
    public static string VerdictText(HealthVerdict verdict) { return StorageTexts.Verdict(verdict); }

    /// <summary>
    /// Bewertet eine Platte.
    ///
    /// <paramref name="maintenance"/> und <paramref name="history"/> sind optional;
    /// fehlen sie, entfallen die Wartungs- und Verlaufsprüfungen. Ohne
    /// <paramref name="asOfUtc"/> gilt die aktuelle Zeit.
    /// </summary>
    public static HealthReport Evaluate(
        StorageDrive d, StorageMaintenance? maintenance = null,
        IReadOnlyList<HealthSample>? history = null, System.DateTime? asOfUtc = null)
    {
        // worst starts at Good and reason at null, so a drive where no check rises above Good
        // keeps reason null until the fallback text is chosen after the checks.
        var checks = new List<HealthCheck>();
        CheckLevel worst = CheckLevel.Good;
        string? reason = null;

        void Add(HealthCheck check)
        {
            checks.Add(check);
            // The comparison is strict and relies on the ordering of the CheckLevel values, so the
            // first check at the highest level keeps its meaning as the reason; a later check at
            // the same level never replaces it.
            if (check.Level > worst) { worst = check.Level; reason = check.Meaning; }
        }
        // Returns the first attribute with the given id, or null when the drive lacks it, in which
        // case the matching check is skipped entirely.
        SmartAttribute? attr(byte id) => d.Smart.FirstOrDefault(a => a.Id == id);

        // Only an explicit true counts; a null (not reported) or false prediction adds no check.
        if (d.PredictFailure == true)
            Add(new(StorageTexts.CheckPredict, StorageTexts.Yes, CheckLevel.Bad, StorageTexts.MeaningPredict));

        // Erst die SMART-Schwellen des Laufwerks selbst.
        foreach (var a in d.Smart.Where(a => a.Threshold > 0 && a.Current <= a.Threshold))
            Add(new(a.Name, $"{a.Current} ≤ {a.Threshold}", CheckLevel.Bad, StorageTexts.MeaningThreshold));

        // Nonzero counts are graded: 0 is Good, 1 to 100 is Watch, and 101 or more is Bad, so 101
        // already turns the verdict to Replace.
        var realloc = attr(5);
        if (realloc is not null)
            Add(new(StorageTexts.CheckReallocated, realloc.Raw.ToString("N0"),
                realloc.Raw == 0 ? CheckLevel.Good : realloc.Raw > 100 ? CheckLevel.Bad : CheckLevel.Watch,
                realloc.Raw == 0 ? StorageTexts.MeaningReallocatedNone : StorageTexts.MeaningReallocated));

        // Unlike the reallocated count, any nonzero pending count is Bad at once.
        var pending = attr(197);
        if (pending is not null)
            Add(new(StorageTexts.CheckPending, pending.Raw.ToString("N0"),
                pending.Raw == 0 ? CheckLevel.Good : CheckLevel.Bad,
                pending.Raw == 0 ? StorageTexts.MeaningPendingNone : StorageTexts.MeaningPending));

        // Any nonzero uncorrectable count is Bad, graded like the pending count.
        var uncorrectable = attr(198);
        if (uncorrectable is not null)
            Add(new(StorageTexts.CheckUncorrectable, uncorrectable.Raw.ToString("N0"),
                uncorrectable.Raw == 0 ? CheckLevel.Good : CheckLevel.Bad,
                uncorrectable.Raw == 0 ? StorageTexts.MeaningUncorrectableNone : StorageTexts.MeaningUncorrectable));

        // The reported count and the cable count below only ever reach Watch when nonzero, never
        // Bad.
        var reportedUncorrectable = attr(187);
        if (reportedUncorrectable is not null)
            Add(new(StorageTexts.CheckReported, reportedUncorrectable.Raw.ToString("N0"),
                reportedUncorrectable.Raw == 0 ? CheckLevel.Good : CheckLevel.Watch,
                reportedUncorrectable.Raw == 0 ? StorageTexts.MeaningReportedNone : StorageTexts.MeaningReported));

        var cableCrc = attr(199);
        if (cableCrc is not null)
            Add(new(StorageTexts.CheckCable, cableCrc.Raw.ToString("N0"),
                cableCrc.Raw == 0 ? CheckLevel.Good : CheckLevel.Watch,
                cableCrc.Raw == 0 ? StorageTexts.MeaningCableNone : StorageTexts.MeaningCable));

        if (d.Nvme is { } nv)
        {
            // A nonzero critical warning is shown as a two-digit hex byte and is always Bad.
            Add(new(StorageTexts.CheckNvmeWarning, nv.CriticalWarning == 0 ? StorageTexts.None : $"0x{nv.CriticalWarning:X2}",
                nv.CriticalWarning == 0 ? CheckLevel.Good : CheckLevel.Bad,
                nv.CriticalWarning == 0 ? StorageTexts.MeaningNvmeWarningNone : StorageTexts.MeaningNvmeWarning));
            // The spare is Bad only when it is strictly below the drive's own threshold; a spare
            // equal to the threshold still counts as Good.
            Add(new(StorageTexts.CheckSpare, $"{nv.AvailableSpare} %", nv.AvailableSpare < nv.AvailableSpareThreshold ? CheckLevel.Bad : CheckLevel.Good,
                nv.AvailableSpare < nv.AvailableSpareThreshold ? StorageTexts.MeaningSpareLow : StorageTexts.MeaningSpare));
            Add(new(StorageTexts.CheckMediaErrors, nv.MediaErrors.ToString("N0"),
                nv.MediaErrors == 0 ? CheckLevel.Good : CheckLevel.Watch,
                nv.MediaErrors == 0 ? StorageTexts.MeaningMediaErrorsNone : StorageTexts.MeaningMediaErrors));
            // The temperature totals come in minutes and the throttle totals in seconds, so each
            // is converted with its own TimeSpan factory before the two kinds are summed.
            var heatDuration = System.TimeSpan.FromMinutes(nv.WarningTemperatureMinutes);
            var criticalDuration = System.TimeSpan.FromMinutes(nv.CriticalTemperatureMinutes);
            var lightThrottleDuration = System.TimeSpan.FromSeconds(nv.LightThrottleSeconds);
            var heavyThrottleDuration = System.TimeSpan.FromSeconds(nv.HeavyThrottleSeconds);
            // Either a nonzero event count or a nonzero duration marks the drive as throttled, so
            // counters that report only one of the two still trigger the check.
            bool throttled = nv.LightThrottleCount + nv.HeavyThrottleCount > 0
                || lightThrottleDuration + heavyThrottleDuration > System.TimeSpan.Zero;
            bool heavyThrottled = nv.HeavyThrottleCount > 0 || heavyThrottleDuration > System.TimeSpan.Zero;
            // Any time spent above the warning or critical temperature gives a single Watch entry
            // holding the summed duration; the meaning describes critical time whenever there is
            // any.
            if (heatDuration + criticalDuration > System.TimeSpan.Zero)
                Add(new(StorageTexts.CheckHeatWarning, StorageTexts.LongDuration(heatDuration + criticalDuration), CheckLevel.Watch,
                    criticalDuration > System.TimeSpan.Zero
                        ? StorageTexts.MeaningHeatCritical(criticalDuration)
                        : StorageTexts.MeaningHeatWarning(heatDuration)));
            // Light throttling alone is listed at Good for information, and only heavy throttling
            // raises the entry to Watch.
            if (throttled)
                Add(new(StorageTexts.CheckThrottle,
                    StorageTexts.ThrottleValue(lightThrottleDuration + heavyThrottleDuration, nv.LightThrottleCount + nv.HeavyThrottleCount),
                    heavyThrottled ? CheckLevel.Watch : CheckLevel.Good,
                    heavyThrottled
                        ? StorageTexts.MeaningThrottleHeavy(heavyThrottleDuration)
                        : StorageTexts.MeaningThrottleLight));
            // The explicit "never hot" entry appears only when neither a heat entry nor a throttle
            // entry was added, so the NVMe section always contains some temperature statement.
            if (heatDuration + criticalDuration == System.TimeSpan.Zero && !throttled)
                Add(new(StorageTexts.CheckHeat, StorageTexts.HeatNever, CheckLevel.Good, StorageTexts.MeaningHeatNone));
        }

        // A null wear fails both comparisons, so an unknown wear adds no check; 80 to 99 gives
        // Watch, and 100 or more gives Bad.
        var wear = Wear(d);
        if (wear >= 100) Add(new(StorageTexts.CheckWear, $"{wear} %", CheckLevel.Bad, StorageTexts.MeaningWornOut));
        else if (wear >= 80) Add(new(StorageTexts.CheckWear, $"{wear} %", CheckLevel.Watch, StorageTexts.MeaningWearHigh));

        var temp = Temperature(d);
        // Only the Hot zone adds a check; Warm is returned in the report but never affects the
        // verdict.
        var zone = temp is null ? (TemperatureZone?)null : Zone(d, temp.Value);
        if (zone == TemperatureZone.Hot && temp is not null)
            Add(new(StorageTexts.CheckTemperature, $"{temp} °C", CheckLevel.Watch, StorageTexts.MeaningHot));

        var hours = Hours(d);
        var written = Written(d);

        // Ohne jeden verwertbaren Messwert ist "alles in Ordnung" keine Aussage, sondern
        // nur die Abwesenheit einer Warnung.
        bool unmeasured = d.Smart.Count == 0 && d.Nvme is null
            && d.TemperatureCelsius is null && d.WearPercent is null && d.PredictFailure is null;

        // Das Dirty-Bit jedes Volumes steht als eigene Prüfung.
        foreach (var v in d.Volumes)
            Add(new(StorageTexts.DirtyCheck(v.DriveLetter), StorageTexts.DirtyValue(v.DirtyBitSet),
                v.DirtyBitSet == true ? CheckLevel.Watch : (v.DirtyBitSet == false ? CheckLevel.Good : CheckLevel.Unknown),
                StorageTexts.DirtyMeaning(v)));

        // Die Ereignisse aus dem Systemprotokoll, nach Sorte gruppiert. Ohne Ereignisse
        // steht ausdrücklich da, dass im Zeitraum nichts gefunden wurde.
        if (d.EventDays is { } days)
        {
            // Events are grouped by kind and ordered by the kind's value, so each kind becomes one
            // check in a stable order.
            var accounts = d.Events
                .GroupBy(e => e.Kind)
                .OrderBy(g => g.Key)
                .ToList();
            // With the event period known but no events, an explicit Good entry states that the
            // period was searched and found clean.
            if (accounts.Count == 0)
                Add(new(StorageTexts.CheckEvents(days), StorageTexts.None, CheckLevel.Good,
                    StorageTexts.MeaningEventsNone(days)));
            // Each group reports its count and latest time; its level comes from EventLevel, and
            // its meaning receives every event's volume.
            foreach (var group in accounts)
                Add(new(StorageTexts.EventKind(group.Key),
                    StorageTexts.EventCount(group.Count(), group.Max(e => e.TimeUtc)),
                    EventLevel(group.Key, group.Count()),
                    StorageTexts.EventMeaning(group.Key, group.Select(e => e.Volume))));
        }
        else if (d.EventsUnavailable is { } unavailable)
            Add(new(StorageTexts.CheckEvents(30), StorageTexts.Unknown, CheckLevel.Unknown,
                StorageTexts.EventsUnavailable(unavailable)));

        // The local Add is handed over as the delegate, so maintenance checks also take part in
        // the worst-level and reason tracking.
        if (maintenance is not null)
            AddMaintenance(d, maintenance, Add);

        // Der Verlauf kommt nach dem Augenblicksbild.
        if (history is not null)
            foreach (var check in HealthTrend.Checks(history, d, asOfUtc ?? System.DateTime.UtcNow))
                Add(check);

        bool measured = !unmeasured;
        var dirty = d.Volumes.Any(v => v.DirtyBitSet == true);
        HealthVerdict verdict;
        // A set dirty bit counts as evidence even without sensor data; otherwise a drive with no
        // measurement source is Unknown, whatever its event or maintenance checks say.
        if (!measured && !dirty)
            verdict = HealthVerdict.Unknown;
        else
            verdict = worst switch
            {
                CheckLevel.Bad => HealthVerdict.Replace,
                CheckLevel.Watch => HealthVerdict.Watch,
                _ => HealthVerdict.Good,
            };
        // A reason is still null only when no check rose above Good; a Good verdict then states
        // that everything is fine, and an Unknown verdict explains the data gap, with None
        // replaced by NotReported so that some explanation is always given.
        reason ??= verdict == HealthVerdict.Good ? StorageTexts.MeaningAllGood : StorageTexts.HealthGap(d.HealthGap == HealthDataGap.None ? HealthDataGap.NotReported : d.HealthGap);
        // With a dirty volume but no measurements, the reason comes from the dirty-bit check and
        // the data-gap explanation is appended so the missing sensor data is still stated.
        if (dirty && !measured)
            reason += " " + StorageTexts.HealthGap(d.HealthGap == HealthDataGap.None ? HealthDataGap.NotReported : d.HealthGap);
        // A null seek-penalty flag is passed on as false.
        return new(verdict, reason, wear, temp, zone, hours, written, checks, d.HealthGap ?? HealthDataGap.None, d.IncursSeekPenalty == true);
    }

    /// <summary>
    /// Wie hart eine Ereignissorte das Urteil trifft: ein vorhergesagter Ausfall ist
    /// rot, Block-, E/A- und Dateisystemfehler sind gelb, alle anderen Sorten werden
    /// erst ab drei Treffern gelb.
    /// </summary>
    internal static CheckLevel EventLevel(StorageEventKind kind, int count) => kind switch
    {
        StorageEventKind.PredictedFailure => CheckLevel.Bad,
        StorageEventKind.BadBlock or StorageEventKind.IoFailed or StorageEventKind.FileSystem => CheckLevel.Watch,
        _ => count < 3 ? CheckLevel.Good : CheckLevel.Watch,
    };

    /// <summary>
    /// Ob die Platte Flash-Speicher ist: NVMe, ein Verschleißwert oder flash-typische SMART-Werte.
    /// </summary>
    internal static bool IsFlash(StorageDrive d) =>
        d.IsNvme || d.Nvme is not null || d.WearPercent is not null
        || d.Smart.Any(a => a.Id is 177 or 202 or 231 or 233);

    /// <summary>
    /// Die Wartungsprüfungen: Medientyp, TRIM, die letzte Optimierung je Volume und
    /// der Zeitplan. Medientyp und TRIM entfallen bei der virtuellen Platte.
    /// </summary>
    private static void AddMaintenance(StorageDrive d, StorageMaintenance maintenance, System.Action<HealthCheck> add)
    {
        // Media type and TRIM checks are skipped for the virtual disk, and its failed
        // optimizations are left unrated below.
        bool virtualDisk = d.HealthGap == HealthDataGap.VirtualDisk;

        if (d.IncursSeekPenalty is { } hdd && !virtualDisk)
        {
            // A drive that reports a seek penalty while showing flash signs from IsFlash is
            // flagged as a mismatch at Watch; otherwise the reported media type is listed at Good.
            add(hdd && IsFlash(d)
                ? new(StorageTexts.CheckMedia, StorageTexts.MediaHdd, CheckLevel.Watch, StorageTexts.MeaningMediaMismatch)
                : new(StorageTexts.CheckMedia, hdd ? StorageTexts.MediaHdd : StorageTexts.MediaSsd, CheckLevel.Good,
                    hdd ? StorageTexts.MeaningMediaHdd : StorageTexts.MeaningMediaSsd));

            if (!hdd)
            {
                // Collects the file systems of this drive's volumes whose system-wide TRIM switch
                // is off, compared case-insensitively and listed once each, so two NTFS volumes
                // yield "NTFS" once.
                var disabled = d.Volumes.Select(v => v.FileSystem)
                    .Where(fs => (fs.Equals("NTFS", System.StringComparison.OrdinalIgnoreCase) && maintenance.TrimDisabledNtfs == true)
                              || (fs.Equals("ReFS", System.StringComparison.OrdinalIgnoreCase) && maintenance.TrimDisabledRefs == true))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Precedence is system-wide off, then drive unsupported, then on; if TrimEnabled
                // is null and nothing is disabled, no TRIM entry appears.
                if (disabled.Count > 0)
                    add(new(StorageTexts.CheckTrim, StorageTexts.TrimSystemOff, CheckLevel.Watch,
                        StorageTexts.MeaningTrimDisabled(string.Join(", ", disabled))));
                else if (d.TrimEnabled == false)
                    add(new(StorageTexts.CheckTrim, StorageTexts.TrimUnsupported, CheckLevel.Watch,
                        StorageTexts.MeaningTrimUnsupported));
                else if (d.TrimEnabled == true)
                    add(new(StorageTexts.CheckTrim, StorageTexts.TrimOn, CheckLevel.Good, StorageTexts.MeaningTrimOn));
            }
        }

        foreach (var v in d.Volumes.Where(v => StorageEvents.Optimizes(v.FileSystem)))
        {
            var label = StorageTexts.CheckOptimize(v.DriveLetter);
            var last = v.LastOptimization;
            // A failed last run takes precedence over any older completed run for that volume.
            if (last is not null && last.Outcome == OptimizationOutcome.Failed)
            {
                // Der letzte Lauf ist fehlgeschlagen; bei der virtuellen Platte bleibt das ohne Wertung.
                add(new(label, StorageTexts.OptimizeFailedValue(last),
                    virtualDisk ? CheckLevel.Unknown : CheckLevel.Watch,
                    StorageTexts.MeaningOptimizeFailed(last, virtualDisk)));
                continue;
            }
            var done = v.LastCompletedOptimization;
            if (done is not null)
            {
                // Whole days since the last completed run, truncated and measured against the
                // current clock; 60.9 days counts as 60.
                int days = (int)(System.DateTime.UtcNow - done.TimeUtc).TotalDays;
                // Age alone is never a warning: the entry goes stale only past 60 days when the
                // schedule is explicitly off, so 90 days with an unknown schedule stays Good.
                bool stale = days > 60 && maintenance.ScheduleEnabled == false;
                add(new(label, StorageTexts.OptimizeDone(done), stale ? CheckLevel.Watch : CheckLevel.Good,
                    stale ? StorageTexts.MeaningOptimizeOld(days) : StorageTexts.MeaningOptimizeDone(done)));
            }
            else
                add(new(label, StorageTexts.NotLogged,
                    maintenance.ScheduleEnabled == false ? CheckLevel.Watch : CheckLevel.Unknown,
                    StorageTexts.MeaningOptimizeNone(maintenance.ScheduleEnabled)));
        }

        // A null schedule state adds no schedule entry.
        if (maintenance.ScheduleEnabled is { } on)
            add(new(StorageTexts.CheckSchedule, on ? StorageTexts.ScheduleOn : StorageTexts.ScheduleOff,
                on ? CheckLevel.Good : CheckLevel.Watch,
                on ? StorageTexts.MeaningScheduleOn(maintenance.ScheduleLastRunUtc) : StorageTexts.MeaningScheduleOff));
    }

    /// <summary>Die Einschaltdauer: NVMe als eigene Zahl, sonst von Windows oder über SMART.</summary>
    internal static System.Nullable<ulong> Hours(StorageDrive d)
    {
        // NVMe data wins whenever present, even if Windows also reports hours; SMART attribute 9's
        // raw value is the last resort, and null means none was found.
        if (d.Nvme is { } nv) return nv.PowerOnHours;
        if (d.PowerOnHours is not null) return d.PowerOnHours;
        return d.Smart.FirstOrDefault(a => a.Id == 9)?.Raw;
    }

    /// <summary>Auf NVMe sind es Einheiten zu 512 000 Byte, bei SATA Sektoren zu 512 Byte.</summary>
    internal static System.Nullable<ulong> Written(StorageDrive d)
    {
        // For example, 1,000 NVMe data units give 512,000,000 bytes.
        if (d.Nvme is { } nv) return nv.DataUnitsWritten * 512000;
        var attr = d.Smart.FirstOrDefault(a => a.Id == 241);
        // The SATA byte count is raw × 512, so raw 2,000,000 gives 1,024,000,000 bytes; a zero raw
        // value or a product at or above the fixed cap yields null.
        return attr is null || attr.Raw == 0 || attr.Raw * 512 >= 56_294_995_342_131_200
            ? (System.Nullable<ulong>)null
            : attr.Raw * 512;
    }

    /// <summary>
    /// Die Temperatur in Grad Celsius: NVMe zuerst, dann der Wert von Windows,
    /// zuletzt das niedrigste Byte von SMART 194 oder 190.
    /// </summary>
    internal static System.Nullable<int> Temperature(StorageDrive d)
    {
        // An NVMe reading of zero or less falls through to the other sources.
        if (d.Nvme is { } nv && nv.TemperatureCelsius > 0) return nv.TemperatureCelsius;
        if (d.TemperatureCelsius is { } c) return c;
        // Attribute 194 is preferred over 190; only the low byte of the raw value is used, so raw
        // 300 reads as 44, and a zero raw value yields null.
        var attr = d.Smart.FirstOrDefault(a => a.Id == 194) ?? d.Smart.FirstOrDefault(a => a.Id == 190);
        return attr is null || attr.Raw == 0 ? (System.Nullable<int>)null : (int)(attr.Raw & 0xFF);
    }

    /// <summary>
    /// Der verbrauchte Anteil der Lebensdauer in Prozent: NVMe, der Wert von Windows,
    /// SMART 202 oder der Restwert aus SMART 231, 233 oder 177.
    /// </summary>
    internal static System.Nullable<int> Wear(StorageDrive d)
    {
        // NVMe's percentage used is returned as is, cast to int, before any other source is
        // considered.
        if (d.Nvme is { } nv) return (int)nv.PercentageUsed;
        if (d.WearPercent is not null) return d.WearPercent;

        var lifetime = d.Smart.FirstOrDefault(a => a.Id == 202);
        // Attribute 202's raw value is used directly only when it is at most 200; otherwise the
        // remaining-life attributes are tried.
        if (lifetime is not null && lifetime.Raw <= 200) return (int)lifetime.Raw;

        // The ids are tried in this order, and the first whose current value lies in 1 to 100
        // wins; a current of 85 gives 15 % worn, while 0 or values above 100 are skipped.
        foreach (byte id in new byte[] { 231, 233, 177 })
        {
            var attr = d.Smart.FirstOrDefault(a => a.Id == id);
            if (attr is not null && attr.Current > 0 && attr.Current <= 100) return 100 - attr.Current;
        }
        return null;
    }

    /// <summary>
    /// Mechanik reagiert früher auf Wärme als Flash, daran hängen auch die Schwellen.
    /// </summary>
    private static TemperatureZone Zone(StorageDrive d, int celsius)
    {
        // Only an explicit seek penalty selects the mechanical limits; a null flag uses the flash
        // limits.
        bool mechanical = d.IncursSeekPenalty == true;
        int warm = mechanical ? 50 : 60;
        int hot = mechanical ? 55 : 70;
        // Both limits are inclusive: a mechanical drive is Warm at 51 to 55 and Hot from 56, and a
        // flash drive is Warm at 61 to 70, so 65 °C is Warm.
        return celsius <= hot ? (celsius <= warm ? TemperatureZone.Normal : TemperatureZone.Warm) : TemperatureZone.Hot;
    }
}
