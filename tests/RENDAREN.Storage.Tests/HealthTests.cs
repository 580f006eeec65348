/*
 * Checks how StorageHealth, HealthTrend and StorageFindings turn a drive's wear, SMART attributes,
 * volumes and events into verdicts and findings, and how HealthHistory and StorageDiagnostics keep
 * readings on disk. Drives come from a helper that adds only what a test names: a wear percentage,
 * a raw reallocated-sector count as SMART attribute 5, or a serial. Samples sit a whole number of
 * days after a fixed UTC start and carry only a reallocated count. Each instance works in its own
 * temp folder, deleted on dispose.
 */
using Xunit;

namespace RENDAREN.Storage.Tests;

/// <summary>Health verdict, history and trend from recorded samples, and findings.</summary>
public sealed class HealthTests : IDisposable
{
    /// <summary>
    /// A fixed UTC instant, so day offsets and as-of times give the same results on every run.
    /// </summary>
    static readonly DateTime Day0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-health-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static StorageDrive Drive(int? wear = null, ulong? reallocated = null, string serial = "S1")
    {
        var drive = new StorageDrive { Model = "Disk", SerialNumber = serial, WearPercent = wear };
        // Without a count no attribute is added, so Drive() alone has no measurement at all.
        if (reallocated is { } raw) drive.Smart.Add(new SmartAttribute(5, "Reallocated Sectors", 100, 100, 0, raw, true, raw.ToString()));
        return drive;
    }

    /// <summary>
    /// Only the reallocated-sector slot is filled; every other reading is null.
    /// </summary>
    static HealthSample Sample(int days, ulong reallocated) =>
        new(Day0.AddDays(days), null, null, null, reallocated, null, null, null, null, null);

    [Fact]
    public void Recorded_history_turns_a_quick_wear_pace_into_a_watch_verdict()
    {
        var path = Path.Combine(folder, "history.json");
        var history = new HealthHistory(path);
        // A drive with an empty serial is recorded next to S1, with wear 99.
        history.Record([Drive(wear: 10), Drive(wear: 99, serial: "")], Day0);
        // The next reading comes an hour later, and the one after that 90 days later.
        history.Record([Drive(wear: 11)], Day0.AddHours(1));
        history.Record([Drive(wear: 20)], Day0.AddDays(90));

        // A fresh HealthHistory on the same path must read back what was recorded.
        var samples = new HealthHistory(path).For(Drive());
        var now = Drive(wear: 50);
        var report = StorageHealth.Evaluate(now, history: samples, asOfUtc: Day0.AddDays(180));

        // Only 11 and 20 come back: of the two readings an hour apart only the later one is kept,
        // and the empty-serial drive's 99 does not appear.
        Assert.Equal([11, 20], samples.Select(s => s.WearPercent));
        Assert.Null(new HealthHistory(path).Error);
        Assert.Equal(HealthVerdict.Watch, report.Verdict);
        Assert.Equal(CheckLevel.Watch, Assert.Single(report.Checks, c => c.Label == StorageTexts.CheckWearForecast).Level);
        // The same wear of 50 without history gives Good, so the Watch verdict comes from the
        // recorded pace.
        Assert.Equal(HealthVerdict.Good, StorageHealth.Evaluate(now, asOfUtc: Day0.AddDays(180)).Verdict);
    }

    [Fact]
    public void Trend_tells_rising_from_steady_counts_and_ignores_old_readings()
    {
        HealthCheck? Trend(IReadOnlyList<HealthSample> history, ulong now) =>
            HealthTrend.Checks(history, Drive(reallocated: now), Day0.AddDays(60)).SingleOrDefault();

        // As of day 60: samples of 4 at days 0 and 40 against 6 now count as rising, which gives
        // Watch.
        Assert.Equal(CheckLevel.Watch, Trend([Sample(0, 4), Sample(40, 4)], 6)!.Level);
        // One sample of 4 with 4 now is steady, which gives Good.
        Assert.Equal(CheckLevel.Good, Trend([Sample(0, 4)], 4)!.Level);
        // A lone sample from day 40, or one from 400 days before the start, yields no check.
        Assert.Null(Trend([Sample(40, 4)], 4));
        Assert.Null(Trend([Sample(-400, 1)], 4));
        // No reallocated attribute on the drive means no trend check.
        Assert.Empty(HealthTrend.Checks([Sample(0, 4)], Drive(), Day0.AddDays(60)));
    }

    [Fact]
    public void Verdict_follows_the_worst_check_and_needs_a_measurement()
    {
        var unknownDirtyBit = Drive(wear: 5);
        unknownDirtyBit.Volumes.Add(new StorageVolume("C:", "", "NTFS", 100, 50, true, true));
        var dirtyOnly = Drive();
        dirtyOnly.Volumes.Add(new StorageVolume("D:", "", "NTFS", 100, 50, false, false) { DirtyBitSet = true });

        var good = StorageHealth.Evaluate(unknownDirtyBit);
        // Wear 5 is a measurement, and a volume whose dirty bit is not set leaves the verdict at
        // Good.
        Assert.Equal((HealthVerdict.Good, StorageTexts.MeaningAllGood), (good.Verdict, good.Reason));
        Assert.Equal(HealthVerdict.Replace, StorageHealth.Evaluate(Drive(reallocated: 150)).Verdict);
        Assert.Equal(HealthVerdict.Watch, StorageHealth.Evaluate(Drive(reallocated: 3)).Verdict);
        // With no measurement at all the verdict is Unknown, not Good.
        Assert.Equal(HealthVerdict.Unknown, StorageHealth.Evaluate(Drive()).Verdict);
        // A set dirty bit alone is enough for Watch.
        Assert.Equal(HealthVerdict.Watch, StorageHealth.Evaluate(dirtyOnly).Verdict);
    }

    [Fact]
    public void Findings_rank_failure_space_and_events()
    {
        var failing = Drive();
        failing.PredictFailure = true;
        failing.Volumes.Add(new StorageVolume("C:", "", "NTFS", 1000, 30, true, true));
        var events = Drive();
        events.EventDays = 30;
        events.Events.Add(new StorageEvent(Day0, StorageEventKind.IoRetried, "disk", 153));
        events.Events.Add(new StorageEvent(Day0, StorageEventKind.BadBlock, "disk", 7));

        // A predicted failure ranks Critical, ahead of the warning from the nearly full volume.
        Assert.Equal([StorageFindingLevel.Critical, StorageFindingLevel.Warning], StorageFindings.For(failing).Select(f => f.Level));
        // The two logged events give a warning followed by an info finding.
        Assert.Equal([StorageFindingLevel.Warning, StorageFindingLevel.Info], StorageFindings.For(events).Select(f => f.Level));
        // A bare drive still yields exactly one info finding.
        Assert.Equal(StorageFindingLevel.Info, Assert.Single(StorageFindings.For(Drive())).Level);
        Assert.True(StorageFindings.HasRisk(failing));
        Assert.False(StorageFindings.HasRisk(Drive(wear: 20)));
    }

    [Fact]
    public void Diagnostics_file_keeps_drives_events_and_history()
    {
        var drive = Drive(reallocated: 2);
        drive.EventDays = 30;
        drive.Events.Add(new StorageEvent(Day0, StorageEventKind.FileSystem, "Ntfs", 55, "C:"));
        var path = Path.Combine(folder, "snapshot" + StorageDiagnostics.Extension);
        // History is keyed by model and serial joined with "|".
        new StorageDiagnostics { Snapshot = new StorageSnapshot { Drives = [drive] }, History = { ["Disk|S1"] = [Sample(0, 2)] } }.Save(path);

        var loaded = StorageDiagnostics.Load(path);

        var read = Assert.Single(loaded.Snapshot.Drives);
        Assert.Equal(StorageEventKind.FileSystem, Assert.Single(read.Events).Kind);
        Assert.Equal(2UL, read.Smart[0].Raw);
        Assert.Single(loaded.History["Disk|S1"]);
        // A snapshot object with no members is rejected with InvalidDataException instead of being
        // loaded.
        File.WriteAllText(path, "{\"Snapshot\":{}}");
        Assert.Throws<InvalidDataException>(() => StorageDiagnostics.Load(path));
    }

    [Fact]
    public void A_captured_inventory_adds_its_reading_to_the_user_history()
    {
        var saved = Path.Combine(folder, "saved" + StorageDiagnostics.Extension);
        new StorageDiagnostics { Snapshot = new StorageSnapshot { Drives = [Drive(wear: 10)] } }.Save(saved);
        // Redirects the user history file into the temp folder; the finally block clears the
        // variable again.
        Environment.SetEnvironmentVariable("RENDAREN_STORAGE_HISTORY_PATH", Path.Combine(folder, "user.json"));
        try
        {
            // Capturing at Day0 must put the reading into the diagnostics' history and into the
            // user history file.
            var captured = StorageDiagnostics.Of(StorageDiagnostics.Load(saved).Snapshot, Day0);

            Assert.Equal(10, Assert.Single(captured.History["Disk|S1"]).WearPercent);
            Assert.Equal(10, Assert.Single(new HealthHistory(HealthHistory.DefaultPath).For(Drive())).WearPercent);
        }
        finally { Environment.SetEnvironmentVariable("RENDAREN_STORAGE_HISTORY_PATH", null); }
    }

    [Fact]
    public void Windows_sources_report_not_available_elsewhere()
    {
        // Off Windows, capture throws, and the BitLocker backend can manage nothing and reads no
        // volumes.
        Assert.Throws<PlatformNotSupportedException>(() => StorageDiagnostics.Capture());
        var bitLocker = new BitLocker.WmiBitLockerBackend();
        Assert.False(bitLocker.CanManage);
        Assert.Empty(bitLocker.Read());
    }
}
