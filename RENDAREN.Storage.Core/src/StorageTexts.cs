/*
 * Turns the storage tool's states and measurements into display text: benchmark progress, health
 * verdicts, check rows, event groups, optimize runs, wear forecasts and reclaimable-space items.
 * Most phrases come by key from the single shared Texts resource holder, through Get for fixed
 * phrases and Format for phrases with placeholders. A few are literals that read the same in every
 * language. Small private helpers (Bytes, Size, Date, Duration, plus the public LongDuration,
 * EventKind and ReclaimName) are reused by the public members, so byte units, local dates and
 * rough durations look the same across all messages. The class keeps no state besides Texts, so
 * members can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.Storage;

/// <summary>
/// Localized UI texts, one call per phrase.
/// </summary>
internal static class StorageTexts
{
    /// <summary>Localized-string access for this class.</summary>
    private static readonly StorageTextResources Texts = new("RENDAREN.Storage.StorageStrings", typeof(StorageTexts).Assembly);

    /// <summary>
    /// Every member here is expression-bodied, so the resource lookup runs again on each read and
    /// nothing is cached in this class. Keys are plain strings, so renaming a resource entry means
    /// renaming the string here as well.
    /// </summary>
    public static string Title => Texts.Get("Title");
    /// <summary>
    /// Label used for snapshots taken from the command line, fetched by its own key like the title
    /// above.
    /// </summary>
    public static string Cli_Snapshot => Texts.Get("Cli_Snapshot");

    /// <summary>
    /// Toolbar and file-action labels; Benchmark returns a fixed literal instead of a resource
    /// entry, so it is not translated.
    /// </summary>
    public static string Refresh => Texts.Get("Refresh");
    public static string Benchmark => "Benchmark…";
    public static string Export => Texts.Get("Export");
    public static string Open => Texts.Get("Open");
    public static string Loaded => Texts.Get("Loaded");
    /// <summary>
    /// Messages for loading a report file: one for an unreadable diagnostics file, one for a file
    /// with no snapshot inside.
    /// </summary>
    public static string InvalidDiagnostics => Texts.Get("InvalidDiagnostics");
    public static string NoSnapshotInReport => Texts.Get("NoSnapshotInReport");

    /// <summary>
    /// Section headings; Details, Volumes and Smart return fixed literals and skip the resource
    /// lookup, while the others are localized.
    /// </summary>
    public static string Drives => Texts.Get("Drives");
    public static string Details => "Details";
    public static string Health => Texts.Get("Health");
    public static string Volumes => "Volumes";
    public static string Smart => "S.M.A.R.T. / NVMe";
    public static string Performance => Texts.Get("Performance");
    public static string NoDrives => Texts.Get("NoDrives");
    public static string Reading => Texts.Get("Reading");

    /// <summary>
    /// Benchmark refusal, progress and result messages, each fetched by its own key with no
    /// arguments.
    /// </summary>
    public static string BenchmarkElevation => Texts.Get("BenchmarkElevation");
    public static string BenchmarkUnavailable => Texts.Get("BenchmarkUnavailable");
    public static string BenchmarkHealthWarning => Texts.Get("BenchmarkHealthWarning");
    public static string BenchmarkCritical => Texts.Get("BenchmarkCritical");
    public static string BenchmarkNoVolume => Texts.Get("BenchmarkNoVolume");
    public static string BenchmarkDone => Texts.Get("BenchmarkDone");
    public static string BenchmarkFailed => Texts.Get("BenchmarkFailed");
    public static string SaveFailed => Texts.Get("SaveFailed");

    /// <summary>
    /// Severity labels for findings; Info is a literal, the other three are localized.
    /// </summary>
    public static string Critical => Texts.Get("Critical");
    public static string Warning => Texts.Get("Warning");
    public static string Notice => Texts.Get("Notice");
    public static string Info => "Info";
    public static string BenchmarkCancel => Texts.Get("BenchmarkCancel");
    public static string BenchmarkCancelled => Texts.Get("BenchmarkCancelled");
    public static string BenchmarkStarting => Texts.Get("BenchmarkStarting");

    /// <summary>The benchmark status text, with its rate in the phase's own unit.</summary>
    public static string BenchmarkStatus(BenchmarkPhase phase, double fraction, double rate)
    {
        // The fraction uses the P0 format, so 0.5 shows as fifty percent with no decimals, with
        // spacing and sign placement following the current culture.
        var text = $"{BenchmarkStep(phase)}: {fraction:P0}";
        // A rate of zero or below means nothing measurable yet, so only the step name and
        // percentage are shown and no unit is appended.
        if (rate <= 0) return text;
        // Only the two sequential phases report throughput in MiB/s; every other phase, random
        // read and anything the default covers, reports IOPS. N0 rounds to a whole number with
        // group separators, so 3456.7 shows as 3,457 under an English culture.
        return text + (phase is BenchmarkPhase.SequentialWrite or BenchmarkPhase.SequentialRead
            ? $" · {rate:N0} MiB/s" : $" · {rate:N0} IOPS");
    }

    /// <summary>
    /// The default arm catches every phase not listed above, so a phase added to the enum later
    /// falls to the fourth step text instead of failing.
    /// </summary>
    private static string BenchmarkStep(BenchmarkPhase phase) => phase switch
    {
        BenchmarkPhase.SequentialWrite => Texts.Get("BenchmarkStep"),
        BenchmarkPhase.SequentialRead => Texts.Get("BenchmarkStep_2"),
        BenchmarkPhase.RandomRead => Texts.Get("BenchmarkStep_3"),
        _ => Texts.Get("BenchmarkStep_4"),
    };

    /// <summary>
    /// Tab captions for the readable health view and the raw attribute view.
    /// </summary>
    public static string HealthTab => Texts.Get("HealthTab");
    public static string RawTab => Texts.Get("RawTab");

    /// <summary>Short heading with the overall assessment.</summary>
    public static string Verdict(HealthVerdict verdict) => verdict switch
    {
        HealthVerdict.Good => Texts.Get("Verdict"),
        HealthVerdict.Watch => Texts.Get("Verdict_2"),
        HealthVerdict.Replace => Texts.Get("Verdict_3"),
        _ => Texts.Get("Verdict_4"),
    };

    /// <summary>Percentage used in a tile — one phrase, not a number with a bare %.</summary>
    public static string TileLife => Texts.Get("TileLife");
    /// <summary>
    /// The percentage goes in as the only format argument, so the resource phrase decides where the
    /// number and the percent sign sit.
    /// </summary>
    public static string TileLifeUsed(int percent) => Texts.Format("TileLifeUsed", new object[]{percent});
    /// <summary>
    /// Used in place of TileLifeUsed when the drive reports no wear figure.
    /// </summary>
    public static string TileLifeUnknown => Texts.Get("TileLifeUnknown");
    public static string TileTemperature => Texts.Get("TileTemperature");
    /// <summary>
    /// Only Hot is localized; Warm returns the literal "warm", and every other zone, including any
    /// added later, returns the literal "normal".
    /// </summary>
    public static string Zone(TemperatureZone zone) =>
        zone == TemperatureZone.Warm ? "warm" : zone == TemperatureZone.Hot ? Texts.Get("Zone") : "normal";

    /// <summary>Power-on time — years once there are any, days below that, hours only while short.</summary>
    public static string TileAge => Texts.Get("TileAge");
    /// <summary>
    /// Three bands by power-on hours: under 48 the raw hours; 48 through 8759 whole days by integer
    /// division, so 100 h gives 4; from 8760 (365 × 24) fractional years as a double, so 13140 h
    /// gives 1.5 and the resource format decides the rounding.
    /// </summary>
    public static string Age(ulong hours) => hours < 8760
        ? (hours < 48 ? Texts.Format("Age_3", new object[]{hours}) : Texts.Format("Age_2", new object[]{hours / 24}))
        : Texts.Format("Age", new object[]{hours / 8760.0});

    /// <summary>
    /// Unlike Age, the exact hour count is passed through without any conversion.
    /// </summary>
    public static string AgeDetail(ulong hours) => Texts.Format("AgeDetail", new object[]{hours});
    public static string TileWritten => Texts.Get("TileWritten");
    /// <summary>
    /// Decimal units, not binary: below 10^12 bytes it prints whole gigabytes, so 500_000_000_000
    /// gives "500 GB"; from there it prints terabytes with one decimal, so 2_500_000_000_000 gives
    /// "2.5 TB". The separator follows the current culture.
    /// </summary>
    public static string Written(ulong bytes) => bytes < 1_000_000_000_000
        ? $"{bytes / 1e9:0} GB"
        : $"{bytes / 1e12:0.0} TB";

    /// <summary>
    /// Shown when a drive does not report a value at all.
    /// </summary>
    public static string NotReported => Texts.Get("NotReported");

    public static string ChecksTitle => Texts.Get("ChecksTitle");

    /// <summary>
    /// The volume name is the only placeholder in the check caption.
    /// </summary>
    public static string DirtyCheck(string volume) => Texts.Format("DirtyCheck", new object[]{volume});
    /// <summary>
    /// Tri-state: true and false each have their own text, and null, meaning the flag could not be
    /// read, gets a third.
    /// </summary>
    public static string DirtyValue(bool? dirty) => dirty == true ? Texts.Get("DirtyValue")
        : dirty == false ? Texts.Get("DirtyValue_2") : Texts.Get("DirtyValue_3");

    /// <summary>
    /// Explains a volume's dirty flag. A flag that was read takes priority; the error code is
    /// consulted only when no flag value came back.
    /// </summary>
    public static string DirtyMeaning(StorageVolume volume)
    {
        // The property pattern binds the bool only when DirtyBitSet has a value, so a set flag and
        // a clear flag each get their own explanation here.
        if (volume.DirtyBitSet is { } dirty)
            return dirty ? (Texts.Get("DirtyMeaning")) : (Texts.Get("DirtyMeaning_2"));

        // Codes 5, 1 and 50 have dedicated texts. Any other code is inserted as a number into a
        // generic message; a null code inserts the DirtyMeaning_5 phrase instead of an empty
        // string.
        return volume.DirtyQueryError switch
        {
            5 => Texts.Get("DirtyMeaning_3"), // ACCESS_DENIED
            1 or 50 => Texts.Get("DirtyMeaning_4"), // INCORRECT_FUNCTION / NOT_SUPPORTED
            _ => Texts.Format("DirtyMeaning_6", new object[]{volume.DirtyQueryError?.ToString() ?? Texts.Get("DirtyMeaning_5")}),
        };
    }

    /// <summary>
    /// Caption for the volume-check action, with the volume name as its only argument.
    /// </summary>
    public static string CheckVolume(string volume) => Texts.Format("CheckVolume", new object[]{volume});
    public static string DirtyElevate => Texts.Get("DirtyElevate");

    /// <summary>
    /// NTFS and non-NTFS volumes get different confirmation texts.
    /// </summary>
    public static string VolumeScanConfirm(bool ntfs) => ntfs
        ? (Texts.Get("VolumeScanConfirm"))
        : (Texts.Get("VolumeScanConfirm_2"));

    public static string VolumeScanFailed => Texts.Get("VolumeScanFailed");

    /// <summary>
    /// Generic affirmative and empty-value words shared by check rows.
    /// </summary>
    public static string Yes => Texts.Get("Yes");
    public static string None => Texts.Get("None");

    /// <summary>
    /// The check rows below come in groups: Check* names the row and Meaning* explains the outcome,
    /// with a *None variant where a zero count gets its own reassuring text.
    /// </summary>
    public static string CheckPredict => Texts.Get("CheckPredict");
    public static string MeaningPredict => Texts.Get("MeaningPredict");
    public static string MeaningThreshold => Texts.Get("MeaningThreshold");

    public static string CheckReallocated => Texts.Get("CheckReallocated");
    public static string MeaningReallocatedNone => Texts.Get("MeaningReallocatedNone");

    public static string MeaningReallocated => Texts.Get("MeaningReallocated");

    public static string CheckPending => Texts.Get("CheckPending");
    public static string MeaningPendingNone => Texts.Get("MeaningPendingNone");
    public static string MeaningPending => Texts.Get("MeaningPending");

    public static string CheckUncorrectable => Texts.Get("CheckUncorrectable");
    public static string MeaningUncorrectableNone => Texts.Get("MeaningUncorrectableNone");

    public static string MeaningUncorrectable => Texts.Get("MeaningUncorrectable");

    public static string CheckReported => Texts.Get("CheckReported");
    public static string MeaningReportedNone => Texts.Get("MeaningReportedNone");
    public static string MeaningReported => Texts.Get("MeaningReported");

    public static string CheckCable => Texts.Get("CheckCable");
    public static string MeaningCableNone => Texts.Get("MeaningCableNone");
    public static string MeaningCable => Texts.Get("MeaningCable");

    public static string CheckNvmeWarning => Texts.Get("CheckNvmeWarning");
    public static string MeaningNvmeWarningNone => Texts.Get("MeaningNvmeWarningNone");
    public static string MeaningNvmeWarning => Texts.Get("MeaningNvmeWarning");

    /// <summary>
    /// The spare row has a normal text and a separate text for low spare capacity.
    /// </summary>
    public static string CheckSpare => Texts.Get("CheckSpare");
    public static string MeaningSpare => Texts.Get("MeaningSpare");
    public static string MeaningSpareLow => Texts.Get("MeaningSpareLow");

    public static string CheckMediaErrors => Texts.Get("CheckMediaErrors");
    public static string MeaningMediaErrorsNone => Texts.Get("MeaningMediaErrorsNone");
    public static string MeaningMediaErrors => Texts.Get("MeaningMediaErrors");

    /// <summary>
    /// The wear row has two levels of concern: high wear and worn out.
    /// </summary>
    public static string CheckWear => Texts.Get("CheckWear");
    public static string MeaningWearHigh => Texts.Get("MeaningWearHigh");
    public static string MeaningWornOut => Texts.Get("MeaningWornOut");

    /// <summary>
    /// MeaningAllGood is kept under the temperature group, but nothing here ties it to temperature
    /// beyond its position.
    /// </summary>
    public static string CheckTemperature => Texts.Get("CheckTemperature");
    public static string MeaningHot => Texts.Get("MeaningHot");
    public static string MeaningAllGood => Texts.Get("MeaningAllGood");

    /// <summary>
    /// Speed class labels; callers can place one inside SpeedVerdict through its single
    /// placeholder.
    /// </summary>
    public static string ClassUsb => Texts.Get("ClassUsb");

    public static string ClassHdd => Texts.Get("ClassHdd");

    public static string ClassSata => Texts.Get("ClassSata");
    public static string ClassNvme3 => Texts.Get("ClassNvme3");
    public static string ClassNvme4 => Texts.Get("ClassNvme4");

    /// <summary>
    /// The speed class text is inserted as given; nothing here checks it against the Class* labels.
    /// </summary>
    public static string SpeedVerdict(string speedClass) => Texts.Format("SpeedVerdict", new object[]{speedClass});

    /// <summary>
    /// The time is converted to text by Duration first, so the resource phrase receives a finished
    /// string rather than a TimeSpan.
    /// </summary>
    public static string CopyTime(TimeSpan time) => Texts.Format("CopyTime", new object[]{Duration(time)});

    /// <summary>
    /// From two minutes up it prints rounded whole minutes, so 200 s gives "3 min"; below that it
    /// prints whole seconds, so 90 s gives "90 s". Both unit suffixes are literals, not localized.
    /// </summary>
    private static string Duration(TimeSpan t) => t.TotalMinutes >= 2
        ? $"{t.TotalMinutes:0} min"
        : $"{t.TotalSeconds:0} s";

    /// <summary>Whether small-file workloads will respond quickly.</summary>
    public static string Responsiveness(double randomReadIops) => randomReadIops switch
    {
        >= 5000 => Texts.Get("Responsiveness"),
        >= 1000 => Texts.Get("Responsiveness_2"),
        _ => Texts.Get("Responsiveness_3"),
    };

    /// <summary>
    /// Metric labels for the four benchmark measurements.
    /// </summary>
    public static string MetricSeqRead => Texts.Get("MetricSeqRead");

    public static string MetricSeqWrite => Texts.Get("MetricSeqWrite");

    public static string MetricRandomRead => Texts.Get("MetricRandomRead");

    public static string MetricRandomWrite => Texts.Get("MetricRandomWrite");

    /// <summary>
    /// Texts for the speed panel: empty state, measure prompt, history caption and note.
    /// </summary>
    public static string SpeedEmpty => Texts.Get("SpeedEmpty");
    public static string SpeedMeasure => Texts.Get("SpeedMeasure");
    public static string SpeedHistory => Texts.Get("SpeedHistory");
    public static string SpeedNote => Texts.Get("SpeedNote");
    /// <summary>
    /// SmartRow is a literal; SmartAttributes puts the attribute count into its phrase.
    /// </summary>
    public static string SmartRow => "S.M.A.R.T.";
    public static string SmartAttributes(int count) => Texts.Format("SmartAttributes", new object[]{count});
    public static string SmartNvme => Texts.Get("SmartNvme");
    public static string SmartUnavailable => Texts.Get("SmartUnavailable");

    /// <summary>
    /// Null and any gap not listed fall to the fifth text, so a drive with no recorded gap still
    /// gets a sentence.
    /// </summary>
    public static string HealthGap(HealthDataGap? gap) => gap switch
    {
        HealthDataGap.VirtualDisk => Texts.Get("HealthGap"),
        HealthDataGap.NeedsAdministrator => Texts.Get("HealthGap_2"),
        HealthDataGap.UsbBridge => Texts.Get("HealthGap_3"),
        HealthDataGap.NvmeNotReadable => Texts.Get("HealthGap_4"),
        _ => Texts.Get("HealthGap_5"),
    };

    /// <summary>A long duration in rough terms.</summary>
    public static string LongDuration(TimeSpan time)
    {
        // Anything under one minute, including zero and negative spans, prints this literal.
        if (time.TotalMinutes < 1) return "< 1 min";
        // From one day up only whole days and the remaining hour component are shown; minutes are
        // dropped, so 1 day 5 h 30 min passes 1 and 5.
        if (time.TotalDays >= 1) return Texts.Format("LongDuration", new object[]{(int)time.TotalDays, time.Hours});
        // Between one hour and one day, hours are truncated and the minutes component is added, so
        // 2 h 15 min 40 s gives "2 h 15 min"; the units are literals.
        if (time.TotalHours >= 1) return $"{(int)time.TotalHours} h {time.Minutes} min";
        // Reached only from one minute up to just under an hour, so Minutes alone is the full
        // count here.
        return $"{time.Minutes} min";
    }

    /// <summary>UTC time as a <i>local</i> date — what the user sees and compares against their work.</summary>
    private static string Date(DateTime utc) =>
        utc.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Generic fallback word when a value cannot be determined.
    /// </summary>
    public static string Unknown => Texts.Get("Unknown");

    /// <summary>
    /// The day count is the event look-back window shown in the caption and in the no-events text.
    /// </summary>
    public static string CheckEvents(int days) => Texts.Format("CheckEvents", new object[]{days});
    public static string MeaningEventsNone(int days) => Texts.Format("MeaningEventsNone", new object[]{days});
    /// <summary>
    /// The reason is inserted verbatim as the explanation for why events could not be read.
    /// </summary>
    public static string EventsUnavailable(string reason) => Texts.Format("EventsUnavailable", new object[]{reason});

    /// <summary>
    /// Unlisted kinds fall to the ninth text; FindingEvents reuses this method, so a kind's name is
    /// the same in the event list and in findings.
    /// </summary>
    public static string EventKind(StorageEventKind kind) => kind switch
    {
        StorageEventKind.BadBlock => Texts.Get("EventKind"),
        StorageEventKind.IoRetried => Texts.Get("EventKind_2"),
        StorageEventKind.IoFailed => Texts.Get("EventKind_3"),
        StorageEventKind.PagingError => Texts.Get("EventKind_4"),
        StorageEventKind.NotReady => Texts.Get("EventKind_5"),
        StorageEventKind.ControllerError => Texts.Get("EventKind_6"),
        StorageEventKind.ControllerReset => Texts.Get("EventKind_7"),
        StorageEventKind.PredictedFailure => Texts.Get("EventKind_8"),
        _ => Texts.Get("EventKind_9"),
    };

    /// <summary>The headline for a group of identical events — how often, and when the latest did.</summary>
    public static string EventCount(int count, DateTime lastUtc) =>
        Texts.Format("EventCount", new object[]{count, Date(lastUtc)});

    /// <summary>What a kind means; an unlisted kind names the distinct volumes involved.</summary>
    public static string EventMeaning(StorageEventKind kind, IEnumerable<string?> volumes) => kind switch
    {
        StorageEventKind.BadBlock => Texts.Get("EventMeaning"),
        StorageEventKind.IoRetried => Texts.Get("EventMeaning_2"),
        StorageEventKind.IoFailed => Texts.Get("EventMeaning_3"),
        StorageEventKind.PagingError => Texts.Get("EventMeaning_4"),
        StorageEventKind.NotReady => Texts.Get("EventMeaning_5"),
        StorageEventKind.ControllerError => Texts.Get("EventMeaning_6"),
        StorageEventKind.ControllerReset => Texts.Get("EventMeaning_7"),
        StorageEventKind.PredictedFailure => Texts.Get("EventMeaning_8"),
        _ => Texts.Format("EventMeaning_9", new object[]{string.Join(", ",
        volumes.Where(v => v is not null).Distinct())}),
    };

    /// <summary>The finding text — kind, count, window.</summary>
    public static string FindingEvents(StorageEventKind kind, int count, int days) =>
        Texts.Format("FindingEvents", new object[]{EventKind(kind), count, days});

    public static string CheckHeat => Texts.Get("CheckHeat");

    /// <summary>
    /// Texts for the heat row when the drive never ran hot.
    /// </summary>
    public static string HeatNever => Texts.Get("HeatNever");

    public static string MeaningHeatNone => Texts.Get("MeaningHeatNone");
    public static string CheckHeatWarning => Texts.Get("CheckHeatWarning");

    /// <summary>How long the drive ran hot.</summary>
    public static string MeaningHeatWarning(TimeSpan time) =>
        Texts.Format("MeaningHeatWarning", new object[]{LongDuration(time)});

    /// <summary>The over-threshold dwell time — how long the drive sat past the critical temperature.</summary>
    public static string MeaningHeatCritical(TimeSpan time) =>
        Texts.Format("MeaningHeatCritical", new object[]{LongDuration(time)});

    /// <summary>
    /// Caption for the throttling row.
    /// </summary>
    public static string CheckThrottle => Texts.Get("CheckThrottle");
    /// <summary>
    /// Combines the rough duration from LongDuration with the throttle count using group
    /// separators, so 1234 shows as "1,234×" under an English culture; the joining dot and the ×
    /// sign are literals.
    /// </summary>
    public static string ThrottleValue(TimeSpan time, uint count) => $"{LongDuration(time)} · {count:N0}×";
    /// <summary>
    /// Text for a light amount of throttling; MeaningThrottleHeavy below adds the duration.
    /// </summary>
    public static string MeaningThrottleLight => Texts.Get("MeaningThrottleLight");

    /// <summary>How long the drive was slowed down.</summary>
    public static string MeaningThrottleHeavy(TimeSpan time) =>
        Texts.Format("MeaningThrottleHeavy", new object[]{LongDuration(time)});

    /// <summary>
    /// Media-type row: SSD is a literal word, HDD is localized, and the mismatch text covers a
    /// reported type that disagrees with other evidence.
    /// </summary>
    public static string CheckMedia => Texts.Get("CheckMedia");

    public static string MediaSsd => "SSD";
    public static string MediaHdd => Texts.Get("MediaHdd");

    public static string MeaningMediaSsd => Texts.Get("MeaningMediaSsd");
    public static string MeaningMediaHdd => Texts.Get("MeaningMediaHdd");

    public static string MeaningMediaMismatch => Texts.Get("MeaningMediaMismatch");

    /// <summary>
    /// The TRIM row caption is a literal; its state texts below are localized.
    /// </summary>
    public static string CheckTrim => "TRIM";

    /// <summary>
    /// The three TRIM states: on, switched off by the system, and not supported by the drive.
    /// </summary>
    public static string TrimOn => Texts.Get("TrimOn");

    public static string TrimSystemOff => Texts.Get("TrimSystemOff");

    public static string TrimUnsupported => Texts.Get("TrimUnsupported");

    public static string MeaningTrimOn => Texts.Get("MeaningTrimOn");

    /// <summary>
    /// The file-system list is inserted as one ready-made string; joining the names is left to the
    /// caller.
    /// </summary>
    public static string MeaningTrimDisabled(string fileSystems) =>
        Texts.Format("MeaningTrimDisabled", new object[]{fileSystems});

    public static string MeaningTrimUnsupported => Texts.Get("MeaningTrimUnsupported");

    /// <summary>
    /// The volume name is the only argument to the optimize-row caption.
    /// </summary>
    public static string CheckOptimize(string volume) => Texts.Format("CheckOptimize", new object[]{volume});

    /// <summary>An Optimize run as text — what was done, and when.</summary>
    public static string OptimizeDone(VolumeOptimization run) => run.Operation + " · " + Date(run.TimeUtc);

    /// <summary>
    /// Only the operation name goes into the failure value; the date and reason appear in the
    /// longer MeaningOptimizeFailed text.
    /// </summary>
    public static string OptimizeFailedValue(VolumeOptimization run) =>
        Texts.Format("OptimizeFailedValue", new object[]{run.Operation});

    /// <summary>
    /// Shown when no optimize run has been logged for a volume.
    /// </summary>
    public static string NotLogged => Texts.Get("NotLogged");

    /// <summary>
    /// The run's UTC time is shown as a local date through Date.
    /// </summary>
    public static string MeaningOptimizeDone(VolumeOptimization run) =>
        Texts.Format("MeaningOptimizeDone", new object[]{Date(run.TimeUtc)});

    /// <summary>
    /// The day count is inserted as given; deciding when a run counts as old is left to the caller.
    /// </summary>
    public static string MeaningOptimizeOld(int days) => Texts.Format("MeaningOptimizeOld", new object[]{days});

    /// <summary>
    /// Two parts are concatenated: the formatted failure with its local date, where a null Reason
    /// is replaced by a fixed phrase, then a suffix chosen by whether the disk is virtual.
    /// </summary>
    public static string MeaningOptimizeFailed(VolumeOptimization run, bool virtualDisk) =>
        Texts.Format("MeaningOptimizeFailed_2", new object[]{Date(run.TimeUtc), run.Reason ?? (Texts.Get("MeaningOptimizeFailed"))})
        + (virtualDisk ? (Texts.Get("MeaningOptimizeFailed_3")) : (Texts.Get("MeaningOptimizeFailed_4")));

    /// <summary>
    /// The second sentence is appended only when scheduled is explicitly false; true and null,
    /// meaning unknown, both leave just the first.
    /// </summary>
    public static string MeaningOptimizeNone(bool? scheduled) =>
        (Texts.Get("MeaningOptimizeNone")) + (scheduled == false ? (Texts.Get("MeaningOptimizeNone_2")) : "");

    /// <summary>
    /// Four arguments in order: volume, operation, local date and reason, where a null reason is
    /// replaced by a fixed phrase as in MeaningOptimizeFailed.
    /// </summary>
    public static string FindingOptimizeFailed(string volume, VolumeOptimization run) =>
        Texts.Format("FindingOptimizeFailed_2", new object[]{volume, run.Operation, Date(run.TimeUtc), run.Reason ?? (Texts.Get("FindingOptimizeFailed"))});

    /// <summary>
    /// Texts for the row showing whether scheduled optimization is on.
    /// </summary>
    public static string CheckSchedule => Texts.Get("CheckSchedule");
    public static string ScheduleOn => Texts.Get("ScheduleOn");
    public static string ScheduleOff => Texts.Get("ScheduleOff");

    /// <summary>
    /// With a last-run time, the local date goes into the text; with null, a separate phrase
    /// without a date is used.
    /// </summary>
    public static string MeaningScheduleOn(DateTime? lastUtc) =>
        lastUtc is { } last ? Texts.Format("MeaningScheduleOn", new object[]{Date(last)}) : (Texts.Get("MeaningScheduleOn_2"));

    public static string MeaningScheduleOff => Texts.Get("MeaningScheduleOff");

    /// <summary>
    /// Button, title and confirmation texts for optimizing a volume. The media cases SSD, HDD,
    /// virtual and mismatch each have their own confirmation, all with the volume name as the only
    /// argument.
    /// </summary>
    public static string OptimizeButton(string volume) => Texts.Format("OptimizeButton", new object[]{volume});
    public static string OptimizeTitle(string volume) => Texts.Format("OptimizeTitle", new object[]{volume});
    public static string OptimizeConfirmSsd(string volume) => Texts.Format("OptimizeConfirmSsd", new object[]{volume});
    public static string OptimizeConfirmHdd(string volume) => Texts.Format("OptimizeConfirmHdd", new object[]{volume});
    public static string OptimizeConfirmVirtual(string volume) => Texts.Format("OptimizeConfirmVirtual", new object[]{volume});
    public static string OptimizeConfirmMismatch(string volume) => Texts.Format("OptimizeConfirmMismatch", new object[]{volume});
    /// <summary>
    /// Optimize refusal, health-warning and failure messages, taking no arguments.
    /// </summary>
    public static string OptimizeRefused => Texts.Get("OptimizeRefused");
    public static string OptimizeHealthWarning => Texts.Get("OptimizeHealthWarning");
    public static string OptimizeFailed => Texts.Get("OptimizeFailed");

    /// <summary>
    /// History file messages; the write-failure reason is inserted verbatim.
    /// </summary>
    public static string HistoryUnreadable => Texts.Get("HistoryUnreadable");
    public static string HistoryUnwritable(string reason) =>
        Texts.Format("HistoryUnwritable", new object[]{reason});

    /// <summary>
    /// Caption for the wear-forecast row.
    /// </summary>
    public static string CheckWearForecast => Texts.Get("CheckWearForecast");

    /// <summary>Local time — "when will this wear out" is asked in the user's clock, not UTC.</summary>
    public static string WearForecastValue(DateTime? atUtc) =>
        atUtc is { } at ? "≈ " + at.ToLocalTime().ToString("Y", System.Globalization.CultureInfo.CurrentCulture) : (Texts.Get("WearForecastValue"));

    /// <summary>
    /// Built from three concatenated parts: rate and local start date, then either the forecast
    /// month/year in local time ("Y" pattern) or a no-forecast phrase when atUtc is null, then a
    /// fixed closing phrase. perMonth is passed unformatted, so the resource format string decides
    /// its decimals.
    /// </summary>
    public static string MeaningWearForecast(double perMonth, DateTime sinceUtc, DateTime? atUtc) =>
        Texts.Format("MeaningWearForecast", new object[]{perMonth, Date(sinceUtc)}) +
        (atUtc is { } at
            ? Texts.Format("MeaningWearForecast_2", new object[]{at.ToLocalTime().ToString("Y", System.Globalization.CultureInfo.CurrentCulture)})
            : (Texts.Get("MeaningWearForecast_3")))
        + (Texts.Get("MeaningWearForecast_4"));

    /// <summary>
    /// Caption for the write-load row.
    /// </summary>
    public static string CheckWriteLoad => Texts.Get("CheckWriteLoad");

    /// <summary>Written per day.</summary>
    public static string PerDay(long bytes) => "≈ " + Bytes(bytes) + (Texts.Get("PerDay"));

    /// <summary>
    /// The start of the measuring period goes in as a local date.
    /// </summary>
    public static string MeaningWriteLoad(DateTime sinceUtc) =>
        Texts.Format("MeaningWriteLoad", new object[]{Date(sinceUtc)});

    /// <summary>
    /// The counter name is inserted as given into the trend label.
    /// </summary>
    public static string TrendLabel(string counter) => Texts.Format("TrendLabel", new object[]{counter});

    /// <summary>
    /// The rise and the start date of the comparison go into the text; the delta is assumed to be
    /// computed by the caller.
    /// </summary>
    public static string TrendRising(ulong delta, DateTime sinceUtc) =>
        Texts.Format("TrendRising", new object[]{delta, Date(sinceUtc)});

    public static string TrendSteady(DateTime sinceUtc) => Texts.Format("TrendSteady", new object[]{Date(sinceUtc)});
    /// <summary>
    /// Takes both the earlier and the current raw counter values, so the text can show the change
    /// without doing any arithmetic.
    /// </summary>
    public static string MeaningTrendRising(ulong then, ulong now) =>
        Texts.Format("MeaningTrendRising", new object[]{then, now});

    /// <summary>
    /// Same local-date conversion as TrendSteady, for the explanatory text.
    /// </summary>
    public static string MeaningTrendSteady(DateTime sinceUtc) =>
        Texts.Format("MeaningTrendSteady", new object[]{Date(sinceUtc)});

    /// <summary>
    /// Scales bytes by powers of 1000 (SI, not 1024) and prints one decimal with group separators,
    /// so 1_500_000 gives "1.5 MB" and 999 gives "999.0 B".
    /// </summary>
    private static string Bytes(long bytes)
    {
        // The unit table caps the scale at PB, so values of 1000 PB and more stay in PB with a
        // larger number instead of running past the array.
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        int unit = 0;
        // The loop only divides while the value is at least 1000, so zero and negative inputs stay
        // in bytes, for example -5000 gives "-5,000.0 B".
        while (value >= 1000 && unit < units.Length - 1) { value /= 1000; unit++; }
        return $"{value:N1} {units[unit]}";
    }

    /// <summary>Space the operating system can hand back, listed so the user decides item by item.</summary>
    public static string ReclaimTitle => Texts.Get("ReclaimTitle");
    /// <summary>
    /// ReclaimNeedsAdministrator is also compared by value in ReclaimSizeText, so an item's
    /// Unavailable reason must be this same current text for that check to match.
    /// </summary>
    public static string ReclaimNeedsAdministrator => Texts.Get("ReclaimNeedsAdministrator");
    /// <summary>
    /// Column headings and the measure action for the reclaim list.
    /// </summary>
    public static string ReclaimArea => Texts.Get("ReclaimArea");
    public static string ReclaimSize => Texts.Get("ReclaimSize");
    public static string ReclaimFiles => Texts.Get("ReclaimFiles");
    public static string ReclaimMeasure => Texts.Get("ReclaimMeasure");

    /// <summary>
    /// Intro text and the text shown when the system is offline.
    /// </summary>
    public static string ReclaimIntro => Texts.Get("ReclaimIntro");
    public static string ReclaimOffline => Texts.Get("ReclaimOffline");

    /// <summary>The item being measured.</summary>
    public static string ReclaimMeasuring(ReclaimKind kind) =>
        Texts.Format("ReclaimMeasuring", new object[]{ReclaimName(kind)});

    /// <summary>
    /// Size and elapsed seconds go into the base phrase; a partial-result note and a
    /// restricted-access note are appended independently, so both can appear.
    /// </summary>
    public static string ReclaimMeasured(long bytes, double seconds, bool partial, bool restricted) =>
        Texts.Format("ReclaimMeasured", new object[]{Bytes(bytes), seconds}) +
        (partial ? (Texts.Get("ReclaimMeasured_2")) : "") + (restricted ? (Texts.Get("ReclaimMeasured_3")) : "");

    /// <summary>
    /// The failure reason is inserted verbatim.
    /// </summary>
    public static string ReclaimFailed(string reason) => Texts.Format("ReclaimFailed", new object[]{reason});

    /// <summary>A dash while an item has not been measured — never a number that was not asked for.</summary>
    public static string ReclaimSizeText(ReclaimItem item, ComponentStoreAnalysis? store)
    {
        // The component store is sized from its analysis rather than from item.Bytes: backups plus
        // cache, each null counted as 0, so 2 GB of backups with an unknown cache prints the
        // prefix plus "2.0 GB". Without an analysis a fixed prompt is shown.
        if (item.Kind == ReclaimKind.ComponentStore)
            return store is not null
                ? (Texts.Get("ReclaimSizeText")) + Bytes((store.BackupsBytes ?? 0) + (store.CacheBytes ?? 0))
                : (Texts.Get("ReclaimSizeText_2"));

        // An item without a byte count shows the administrator text only when its Unavailable
        // reason equals that exact string; any other reason, or none, shows a dash.
        if (item.Bytes is not { } bytes)
            return item.Unavailable == ReclaimNeedsAdministrator ? (Texts.Get("ReclaimSizeText_3"))
                : "—";

        // A partial measurement is a lower bound, so it gets a "≥ " prefix before the formatted
        // size.
        return (item.Partial ? "≥ " : "") + Bytes(bytes);
    }

    /// <summary>
    /// Every listed kind is localized; the default arm returns the literal "Downloads", so it also
    /// names any kind not listed.
    /// </summary>
    public static string ReclaimName(ReclaimKind kind) => kind switch
    {
        ReclaimKind.RecycleBin => Texts.Get("ReclaimName"),
        ReclaimKind.WindowsUpdate => Texts.Get("ReclaimName_2"),
        ReclaimKind.DeliveryOptimization => Texts.Get("ReclaimName_3"),
        ReclaimKind.TempFiles => Texts.Get("ReclaimName_4"),
        ReclaimKind.CrashDumps => Texts.Get("ReclaimName_5"),
        ReclaimKind.PreviousWindows => Texts.Get("ReclaimName_6"),
        ReclaimKind.Hibernation => Texts.Get("ReclaimName_7"),
        ReclaimKind.PageFile => Texts.Get("ReclaimName_8"),
        ReclaimKind.ShadowCopies => Texts.Get("ReclaimName_9"),
        ReclaimKind.ComponentStore => Texts.Get("ReclaimName_10"),
        _ => "Downloads",
    };

    /// <summary>
    /// Builds the explanation for a reclaim item: an optional reason it cannot be reclaimed,
    /// followed by the text for its kind.
    /// </summary>
    public static string ReclaimMeaning(ReclaimItem item, ComponentStoreAnalysis? store)
    {
        // When Unavailable is set, its text is placed between a fixed lead-in phrase and a period,
        // ahead of the kind's explanation.
        var why = item.Unavailable is { } reason ? (Texts.Get("ReclaimMeaning")) + reason + ". " : "";
        // The component store either gets a fallback phrase when no analysis exists, or a
        // five-argument summary in which each unknown size becomes "?" and CleanupRecommended maps
        // true, false or null to two phrases or "?". Unlisted kinds report OldBytes, with null
        // shown as 0.0 B.
        return why + item.Kind switch
        {
            ReclaimKind.RecycleBin => Texts.Get("ReclaimMeaning_2"),
            ReclaimKind.WindowsUpdate => Texts.Get("ReclaimMeaning_3"),
            ReclaimKind.DeliveryOptimization => Texts.Get("ReclaimMeaning_4"),
            ReclaimKind.TempFiles => Texts.Get("ReclaimMeaning_5"),
            ReclaimKind.CrashDumps => Texts.Get("ReclaimMeaning_6"),
            ReclaimKind.PreviousWindows => Texts.Get("ReclaimMeaning_7"),
            ReclaimKind.Hibernation => Texts.Get("ReclaimMeaning_8"),
            ReclaimKind.PageFile => Texts.Get("ReclaimMeaning_9"),
            ReclaimKind.ShadowCopies => Texts.Get("ReclaimMeaning_10"),
            ReclaimKind.ComponentStore => store is null ? (Texts.Get("ReclaimMeaning_14")) :
                Texts.Format("ReclaimMeaning_13", new object[]{Size(store.ActualBytes), Size(store.SharedBytes), Size(store.BackupsBytes), Size(store.CacheBytes), store.CleanupRecommended == true ? (Texts.Get("ReclaimMeaning_11"))
                        : store.CleanupRecommended == false ? (Texts.Get("ReclaimMeaning_12"))
                        : "?"}),
            _ => Texts.Format("ReclaimMeaning_15", new object[]{Bytes(item.OldBytes ?? 0)}),
        };
    }

    /// <summary>
    /// Keeps unknown apart from zero: a null size prints "?" instead of 0.0 B.
    /// </summary>
    private static string Size(long? bytes) => bytes is { } value ? Bytes(value) : "?";

    /// <summary>What the button says for an item — an action, not "measure again".</summary>
    public static string ActionEmptyRecycleBin => Texts.Get("ActionEmptyRecycleBin");
    /// <summary>
    /// Action button labels, one per reclaim action.
    /// </summary>
    public static string ActionDiskCleanup => Texts.Get("ActionDiskCleanup");
    public static string ActionHibernateOff => Texts.Get("ActionHibernateOff");
    public static string ActionPageFile => Texts.Get("ActionPageFile");
    public static string ActionSystemProtection => Texts.Get("ActionSystemProtection");
    public static string ActionAnalyzeStore => Texts.Get("ActionAnalyzeStore");

    /// <summary>Dismisses superseded component-store backups.</summary>
    public static string ActionCleanupStore => Texts.Get("ActionCleanupStore");
    /// <summary>
    /// Labels for showing the largest items and opening the system's storage settings.
    /// </summary>
    public static string ActionShowLargest => Texts.Get("ActionShowLargest");
    public static string ActionStorageSense => Texts.Get("ActionStorageSense");

    /// <summary>Said before switching hibernation off — it deletes the saved session.</summary>
    public static string HibernateConfirm => Texts.Get("HibernateConfirm");

    /// <summary>Warns before an action that cannot be undone.</summary>
    public static string CleanupStoreConfirm => Texts.Get("CleanupStoreConfirm");

    /// <summary>
    /// Generic message for an action that did not complete.
    /// </summary>
    public static string ActionFailed => Texts.Get("ActionFailed");
}
