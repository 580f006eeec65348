/*
 * Tests the boot configuration tooling. A hand-written UEFI sample is loaded into a MemoryBcdStore
 * and then edited, applied, backed up, compared and exported. A BcdSession collects changes
 * against a snapshot, lists them as bcdedit commands and applies them to a store, refusing one
 * that changed since it was read. Each test builds its own store from Sample, so edits never carry
 * over between tests. Files go into a per-instance temp folder that Dispose deletes, and the
 * command-line tool is run as a child process.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using RENDAREN.Boot;
using Xunit;

namespace RENDAREN.Boot.Tests;

public sealed class BootJobsTests : IDisposable
{
    /// <summary>
    /// Fixed ids for the three loader entries, so assertions and expected bcdedit command text can
    /// name them.
    /// </summary>
    const string Win11 = "{11111111-1111-1111-1111-111111111111}";
    const string Win10 = "{22222222-2222-2222-2222-222222222222}";
    const string Win7 = "{33333333-3333-3333-3333-333333333333}";
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-boot-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A UEFI store: two Windows in the menu (one on a partition that is gone), one more loader, memory test as tool.</summary>
    static BcdSnapshot Sample()
    {
        var esp = new BcdDevice(2) { Path = @"\Device\HarddiskVolume1" };
        // Win11 is the running entry, which the session refuses to delete.
        var snapshot = new BcdSnapshot { Uefi = true, CurrentId = Win11, SystemPartition = esp.Path };
        // Volume 3 maps to a drive letter, and volume 9 is recorded as missing; that missing
        // volume is the cause of the Windows 10 finding.
        snapshot.Volumes[@"\Device\HarddiskVolume3"] = "C:";
        snapshot.PathExists[@"\Device\HarddiskVolume9"] = false;
        // The tests below expect this entry to give default Win11, a display order of the three
        // loaders, and a timeout of 30.
        snapshot.Entries.Add(new BcdEntry { Id = BcdIds.BootMgr, Type = 0x10100002, Elements = new() {
            [0x11000001] = esp, [0x12000002] = new BcdString(@"\EFI\Microsoft\Boot\bootmgfw.efi"), [0x12000004] = new BcdString("Windows Boot Manager"),
            [0x23000003] = new BcdObjectRef(Win11), [0x24000001] = new BcdObjectList([Win11, Win10, Win7]),
            [0x24000010] = new BcdObjectList([BcdIds.MemDiag]), [0x25000004] = new BcdInteger(30) } });
        snapshot.Entries.Add(new BcdEntry { Id = BcdIds.FwBootMgr, Type = 0x10100001, Elements = new() { [0x24000001] = new BcdObjectList([BcdIds.BootMgr]) } });
        // Windows 10 is the only loader placed on the missing volume 9.
        foreach (var (id, name, volume) in new[] { (Win11, "Windows 11", 3), (Win10, "Windows 10", 9), (Win7, "Windows 7", 3) })
        {
            var device = new BcdDevice(2) { Path = @"\Device\HarddiskVolume" + volume };
            snapshot.Entries.Add(new BcdEntry { Id = id, Type = 0x10200003, Elements = new() {
                [0x11000001] = device, [0x21000001] = device, [0x12000002] = new BcdString(@"\Windows\system32\winload.efi"),
                [0x12000004] = new BcdString(name), [0x22000002] = new BcdString(@"\Windows"), [0x14000006] = new BcdObjectList([BcdIds.BootLoaderSettings]) } });
        }
        snapshot.Entries.Add(new BcdEntry { Id = BcdIds.MemDiag, Type = 0x10200005, Elements = new() { [0x12000004] = new BcdString("Windows Memory Diagnostic"), [0x11000001] = esp } });
        // Seven entries in all: two managers, three loaders, the memory test and this settings
        // entry.
        snapshot.Entries.Add(new BcdEntry { Id = BcdIds.BootLoaderSettings, Type = 0x20200003 });
        return snapshot;
    }

    string Write(BcdSnapshot snapshot, string name = "store.cpsboot")
    {
        var path = Path.Combine(folder, name);
        snapshot.Save(path);
        return path;
    }

    [Fact]
    public void OpenSnapshot_GivesEntriesDefaultTimeoutAndFindings()
    {
        // The snapshot goes through a save and a load, so what is checked is what the file format
        // kept.
        var snapshot = BcdSnapshot.Load(Write(Sample()));

        Assert.Equal(7, snapshot.Entries.Count);
        Assert.Equal(Win11, snapshot.DefaultId);
        Assert.Equal(30UL, snapshot.Timeout);
        Assert.Equal([Win11, Win10, Win7], snapshot.DisplayOrder);
        Assert.Equal("Windows 10", BcdTypes.Title(snapshot.Find(Win10)!));
        Assert.Contains(BcdFindings.For(snapshot, snapshot.Find(Win10)!), f => f.Level == FindingLevel.Problem && f.Text.Contains(@"\Device\HarddiskVolume9"));
        // Win7 sits on volume 3, which exists, so its worst finding must not be Problem.
        Assert.Null(BcdFindings.Worst(snapshot, snapshot.Find(Win7)!) is FindingLevel.Problem ? "problem" : null);
        Assert.Contains(BootPath.Resolve(snapshot).Steps, s => s.Node.EntryId == Win11 && s.Node.Kind == PathNodeKind.Entry);
    }

    [Fact]
    public void Load_RefusesFilesThatAreNoBootSnapshot()
    {
        var other = Path.Combine(folder, "other.cpsboot");
        // The first file has the wrong format name; the second has the right name and version 1
        // but only an empty entry list, and is refused as well.
        File.WriteAllText(other, "{\"Format\":\"Something\",\"Entries\":[]}");
        Assert.Throws<InvalidDataException>(() => BcdSnapshot.Load(other));
        File.WriteAllText(other, "{\"Format\":\"RENDAREN.Boot\",\"FormatVersion\":1,\"Entries\":[]}");
        Assert.Throws<InvalidDataException>(() => BcdSnapshot.Load(other));
    }

    [Fact]
    public void EditSession_ListsBcdeditCommandsAndAppliesThem()
    {
        var store = new MemoryBcdStore(BcdSnapshot.Load(Write(Sample())));
        var session = new BcdSession(store.Read());
        session.Set(Win10, BcdElements.Description, new BcdString("Old Windows"));
        session.Set(BcdIds.BootMgr, BcdElements.Timeout, new BcdInteger(5));
        session.SetDefault(Win10);
        var windows = session.CreateWindows("Test Windows", new BcdDevice(2) { Path = @"\Device\HarddiskVolume3" });
        // An EFI application is created as a copy of {bootmgr}, as the expected command shows.
        var efi = session.CreateEfiApplication("Shell", @"\EFI\Tools\shell.efi");
        session.Delete(Win7);

        // Each recorded change is rendered as the bcdedit command it stands for.
        var commands = session.Changes().Select(session.Command).ToList();
        Assert.Contains($"bcdedit /create {windows} /d \"Test Windows\" /application osloader", commands);
        Assert.Contains("bcdedit /copy {bootmgr} /d \"Shell\"", commands);
        Assert.Contains($"bcdedit /set {Win10} description \"Old Windows\"", commands);
        Assert.Contains("bcdedit /set {bootmgr} timeout 5", commands);
        Assert.Contains($"bcdedit /set {{bootmgr}} default {Win10}", commands);
        Assert.Contains($"bcdedit /delete {Win7}", commands);
        Assert.All(session.Changes(), change => Assert.False(string.IsNullOrEmpty(session.Describe(change))));

        session.Apply(store);
        var written = store.Read();
        Assert.Equal(Win10, written.DefaultId);
        Assert.Equal(5UL, written.Timeout);
        Assert.Equal("Old Windows", written.Find(Win10)!.Description);
        Assert.Null(written.Find(Win7));
        Assert.Equal(BcdObjectKind.OsLoader, written.Find(windows)!.Kind);
        var shell = Assert.Single(written.Entries, e => e.Description == "Shell");
        Assert.Equal(BcdObjectKind.EfiApplication, shell.Kind);
        Assert.Equal(new BcdString(@"\EFI\Tools\shell.efi"), shell[BcdElements.ApplicationPath]);
        // Win7 is gone, and the entries created in this session follow the existing ones in
        // creation order.
        Assert.Equal([Win11, Win10, windows, shell.Id], written.DisplayOrder);
    }

    [Fact]
    public void Copies_KeepTheirOwnPlaceholdersAndACopyOfANewEntryIsWrittenWhole()
    {
        var store = new MemoryBcdStore(Sample());
        var session = new BcdSession(store.Read());
        var first = session.Copy(Win10, "First copy");
        var second = session.Copy(Win10, "Second copy");
        // Deleting the first copy must not free its alias for the third; otherwise two pending
        // entries would share one placeholder.
        session.Delete(first);
        var third = session.Copy(Win10, "Third copy");
        Assert.NotEqual(session.Alias(second), session.Alias(third));

        var windows = session.CreateWindows("New Windows", new BcdDevice(2) { Path = @"\Device\HarddiskVolume3" });
        // Copying an entry that is not yet written must carry all its elements, such as the loader
        // path set by CreateWindows.
        session.Copy(windows, "New Windows copy");
        session.Apply(store);
        var copy = Assert.Single(store.Read().Entries, e => e.Description == "New Windows copy");
        Assert.Equal(new BcdString(@"\Windows\system32\winload.efi"), copy[BcdElements.ApplicationPath]);
    }

    [Fact]
    public void Backups_TakenInTheSameSecondAreBothKept()
    {
        // The previous value is kept so the finally block can put it back.
        var previous = Environment.GetEnvironmentVariable("RENDAREN_BOOT_BACKUP_PATH");
        Environment.SetEnvironmentVariable("RENDAREN_BOOT_BACKUP_PATH", Path.Combine(folder, "backups"));
        try
        {
            var store = new MemoryBcdStore(Sample());
            var first = BcdBackups.Create(store);
            store.SetElement(BcdIds.BootMgr, BcdElements.Timeout, new BcdInteger(5));
            var second = BcdBackups.Create(store);
            // Two backups made moments apart get different paths, and each keeps the timeout it
            // saw: 30, then 5.
            Assert.NotEqual(first, second);
            Assert.Equal(30UL, BcdSnapshot.Load(first).Timeout);
            Assert.Equal(5UL, BcdSnapshot.Load(second).Timeout);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RENDAREN_BOOT_BACKUP_PATH", previous);
        }
    }

    [Fact]
    public void Session_ProtectsRunningAndSystemEntriesAndMovesTheDefault()
    {
        var session = new BcdSession(Sample());
        // The running entry, the boot manager and the memory test cannot be deleted.
        Assert.Throws<InvalidOperationException>(() => session.Delete(Win11));
        Assert.Throws<InvalidOperationException>(() => session.Delete(BcdIds.BootMgr));
        Assert.Throws<InvalidOperationException>(() => session.Delete(BcdIds.MemDiag));
        session.SetDefault(Win7);
        // Deleting the default entry moves the default back to Win11.
        session.Delete(Win7);
        Assert.Equal(Win11, session.Working.DefaultId);
    }

    [Fact]
    public void Apply_RefusesAStoreChangedSinceItWasReadAndReportsHowFarItGot()
    {
        var store = new MemoryBcdStore(Sample());
        var session = new BcdSession(store.Read());
        session.Set(Win10, BcdElements.Description, new BcdString("Renamed"));
        // The store is changed behind the session's back, so Apply must refuse it.
        store.SetElement(Win7, BcdElements.Description, new BcdString("Changed elsewhere"));
        Assert.Throws<InvalidOperationException>(() => session.Apply(store));

        session = new BcdSession(store.Read());
        session.Set(Win10, BcdElements.Description, new BcdString("Renamed"));
        // The unknown element type comes after the rename, so the failure reports one change
        // applied and the rename stays in the store.
        session.Set(Win7, 0x45000001u, new BcdUnknown(0x45000001u));
        var failure = Assert.Throws<BcdApplyException>(() => session.Apply(store));
        Assert.IsType<NotSupportedException>(failure.InnerException);
        Assert.Equal(1, failure.Applied);
        Assert.Equal("Renamed", store.Read().Find(Win10)!.Description);
    }

    [Fact]
    public void Compare_RestoresChosenDifferences()
    {
        // A fresh Sample matches the store as it was before the session's edits.
        var backup = Sample();
        var store = new MemoryBcdStore(BcdSnapshot.Load(Write(Sample())));
        var session = new BcdSession(store.Read());
        session.Set(BcdIds.BootMgr, BcdElements.Timeout, new BcdInteger(3));
        session.Set(Win10, BcdElements.Description, new BcdString("Renamed"));
        var added = session.CreateWindows("Added", new BcdDevice(2) { Path = @"\Device\HarddiskVolume3" });
        session.Apply(store);

        var here = store.Read();
        var diff = BcdDiff.Compare(here, BcdSnapshot.Load(Write(backup, "backup.cpsboot")));
        Assert.Contains(diff.Differences, d => d.Kind == DiffKind.OnlyHere && d.HereId == added && d.CanRestore);
        Assert.Contains(diff.Differences, d => d.Kind == DiffKind.ElementChanged && d.HereId == Win10);
        // Only the added entry and the timeout are restored; the Win10 rename is left out, so it
        // survives the restore.
        var chosen = diff.Differences.Where(d => d.HereId == added || d.Type == BcdElements.Timeout).ToList();

        var restore = new BcdSession(here);
        diff.Restore(restore, chosen);
        restore.Apply(store);
        var after = store.Read();
        Assert.Equal(30UL, after.Timeout);
        Assert.Null(after.Find(added));
        Assert.Equal("Renamed", after.Find(Win10)!.Description);
        // The report also lists the rename that was not restored.
        Assert.Contains("Renamed", diff.Report("here", "backup"));
    }

    [Fact]
    public void Export_SavesAStoreThatReloadsTheSame()
    {
        var store = new MemoryBcdStore(BcdSnapshot.Load(Write(Sample())));
        var file = Path.Combine(folder, "export.cpsboot");
        store.Export(file);
        var reloaded = new MemoryBcdStore(Sample());
        reloaded.Import(file);
        // A store imported from the export shows no differences from the store it came from.
        Assert.Empty(BcdDiff.Compare(reloaded.Read(), store.Read()).Differences);
        Assert.Equal(Win11, reloaded.Read().CurrentId);
        // A lower-case volume path still finds C:.
        Assert.Equal("C:", reloaded.Read().Volumes[@"\device\harddiskvolume3"]);
    }

    [Fact]
    public void LiveStore_IsNotAvailableOffWindows()
    {
        // On Windows the test returns at once; the checks run only on other systems.
        if (OperatingSystem.IsWindows()) return;
        Assert.False(WmiBcdStore.IsElevated);
        Assert.Empty(WmiBcdStore.DosVolumes());
        Assert.Throws<PlatformNotSupportedException>(() => new WmiBcdStore().Read());
        // An unknown element and a Locate device cannot be written, while a file device on a
        // partition can.
        Assert.False(WmiBcdStore.CanWrite(new BcdUnknown(0x45000001u)));
        Assert.False(WmiBcdStore.CanWrite(new BcdDevice(BcdDeviceType.Locate)));
        Assert.True(WmiBcdStore.CanWrite(new BcdDevice(BcdDeviceType.File) { Path = @"\x.wim", Parent = new BcdDevice(BcdDeviceType.Partition) { Path = "C:" } }));
    }

    static (int Code, string Output, string Error) Cli(params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "RENDAREN.Boot.exe");
        // On Windows the exe runs directly; elsewhere it runs through mono. Every argument is
        // wrapped in quotes.
        var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? exe : "mono", (OperatingSystem.IsWindows() ? "" : "\"" + exe + "\" ") + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read to the end, so
        // neither pipe can fill up and stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    [Fact]
    public void CliStore_PrintsTheStoreAsTextAndJson()
    {
        var file = Write(Sample());
        var text = Cli("--cli", "store", file);
        Assert.Equal(0, text.Code);
        // The default is shown as {current} because it equals the running entry.
        Assert.Contains("default {current}  timeout 30", text.Output);
        Assert.Contains("Windows 10", text.Output);
        Assert.Contains(@"[Problem] Windows 10: The partition \Device\HarddiskVolume9 is missing.", text.Output);

        var json = Cli("--cli", "store", file, "--format", "json");
        Assert.Equal(0, json.Code);
        using var document = JsonDocument.Parse(json.Output);
        var root = document.RootElement;
        Assert.Equal("store", root.GetProperty("command").GetString());
        Assert.Equal(7, root.GetProperty("data").GetProperty("Entries").GetArrayLength());
        Assert.Contains(root.GetProperty("findings").EnumerateArray(), f => f.GetProperty("severity").GetString() == "problem");

        var missing = Cli("--cli", "store", Path.Combine(folder, "missing.cpsboot"));
        // A path to a missing file must give a non-zero exit code.
        Assert.NotEqual(0, missing.Code);
    }
}
