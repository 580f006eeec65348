/*
 * Exercises the startup manager against per-test registry keys and folders. It checks how Run
 * keys, StartupApproved values, Startup folders and packaged tasks are read into StartupEntry
 * records keyed like "user.run|Tray". It also checks the findings drawn from those records, the
 * enable, disable and remove changes, a JSON history kept across runs, autorunsc XML parsing, and
 * the real executable's CLI and helper. Most tests write values with Set and read them back
 * through StartupInventory.Read. History tests depend on call order: the first Observe records a
 * baseline, and each later Observe reports differences from the last saved state.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using RENDAREN.Windows.Startup;
using Xunit;

namespace RENDAREN.Windows.Tests;

// Each test works on its own registry subtree (Mono's registry is emulated and writable) and its own Startup folders.
public sealed class StartupTests : IDisposable
{
    /// <summary>
    /// Relative key paths appended after a location prefix. An approval value sits under Approved
    /// plus the name of the key it approves, such as Run.
    /// </summary>
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private readonly string root = @"Software\RendarenTests\" + Guid.NewGuid().ToString("N");
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-startup-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly StartupLocations locations;
    private readonly string app;

    public StartupTests()
    {
        // All three hives are the current user's hive, kept apart only by the user, machine and
        // machine32 prefixes under the test's root.
        locations = new StartupLocations
        {
            UserHive = Registry.CurrentUser, MachineHive = Registry.CurrentUser, MachineHive32 = Registry.CurrentUser,
            UserPrefix = root + @"\user\", MachinePrefix = root + @"\machine\", Machine32Prefix = root + @"\machine32\",
            UserFolder = Directory.CreateDirectory(Path.Combine(dir, "user")).FullName,
            MachineFolder = Directory.CreateDirectory(Path.Combine(dir, "machine")).FullName,
        };
        // The space in the file name makes quoting matter: a quoted command with arguments must
        // still resolve to this file.
        app = Path.Combine(dir, "my app.exe");
        File.WriteAllText(app, "");
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(root, false);
        Directory.Delete(dir, true);
    }

    private void Set(string prefix, string path, string name, object value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(prefix + path)!;
        key.SetValue(name, value);
    }

    /// <summary>
    /// Reads a fresh inventory and returns the one entry with this key; it fails when the key is
    /// missing or repeated.
    /// </summary>
    private StartupEntry Entry(string key) => StartupInventory.Read(locations, false).Single(e => e.Key == key);

    [Fact]
    public void ReadsRunKeysApprovalsAndStartupFolders()
    {
        var disabledAt = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        Set(root + @"\user\", Run, "Tray", $"\"{app}\" --tray");
        // A disabled approval carrying a timestamp makes the Run value read as Disabled, with
        // DisabledAtUtc returning that same instant.
        Set(root + @"\user\", Approved + "Run", "Tray", StartupApproval.Create(false, disabledAt));
        Set(root + @"\machine32\", Run, "Old", app);
        File.WriteAllText(Path.Combine(locations.MachineFolder, "notes.cmd"), "");
        File.WriteAllText(Path.Combine(locations.UserFolder, "Link.lnk"), "");

        var entries = StartupInventory.Read(locations, false);

        // Keys combine scope, source and item name, so the same name in two places stays distinct.
        var tray = entries.Single(e => e.Key == "user.run|Tray");
        Assert.Equal((StartupState.Disabled, app, true, disabledAt), (tray.State, tray.TargetPath, tray.TargetExists, tray.DisabledAtUtc));
        Assert.Equal($@"HKEY_CURRENT_USER\{root}\user\{Run}\Tray", tray.Location);
        Assert.Equal(StartupState.Enabled, entries.Single(e => e.Key == "machine.run32|Old").State);
        var notes = entries.Single(e => e.Key == "machine.startupfolder|notes.cmd");
        Assert.Equal(Path.Combine(locations.MachineFolder, "notes.cmd"), notes.TargetPath);
        // Shortcut entries are shown without their .lnk extension.
        Assert.Equal("Link", entries.Single(e => e.Key == "user.startupfolder|Link.lnk").DisplayName);
        // The four entries are Tray, Old, notes.cmd and Link.lnk; the approval value adds no entry
        // of its own.
        Assert.Equal(4, entries.Count);
    }

    // As under Mono, whose registry has no 32-bit view: the machine's Run32 key is its Run key.
    [Fact]
    public void AMachineEntryIsListedOnceWhereNoViewSeparatesRun32()
    {
        // Machine32Prefix equals MachinePrefix, so the Run32 read lands on the same key as the Run
        // read.
        var oneView = new StartupLocations
        {
            UserHive = Registry.CurrentUser, MachineHive = Registry.CurrentUser, MachineHive32 = Registry.CurrentUser,
            UserPrefix = root + @"\user\", MachinePrefix = root + @"\machine\", Machine32Prefix = root + @"\machine\",
            UserFolder = locations.UserFolder, MachineFolder = locations.MachineFolder,
        };
        Set(root + @"\machine\", Run, "Tray", app);
        var entries = StartupInventory.Read(oneView, false);
        // The value is listed once, as machine.run, and is not flagged as a duplicate of itself.
        Assert.Equal(["machine.run|Tray"], entries.Select(e => e.Key));
        Assert.Empty(StartupAnalysis.Analyze(entries)["machine.run|Tray"]);
    }

    [Fact]
    public void ACommandGivenByNameIsFoundOnThePath()
    {
        // PATH is extended with a temporary bin folder and restored in finally, so later tests see
        // it unchanged.
        var path = Environment.GetEnvironmentVariable("PATH");
        var bin = Directory.CreateDirectory(Path.Combine(dir, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "rendaren-tray"), "");
        // A bare program name without a directory is looked up on PATH, and the arguments are not
        // part of TargetPath.
        Set(root + @"\user\", Run, "Tray", "rendaren-tray --tray");
        Environment.SetEnvironmentVariable("PATH", path + Path.PathSeparator + bin);
        try
        {
            var tray = Entry("user.run|Tray");
            Assert.Equal((Path.Combine(bin, "rendaren-tray"), true), (tray.TargetPath, tray.TargetExists));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void FindsMissingFilesOrphansDuplicatesAndChangesSinceTheLastLook()
    {
        // Gone points at a file that does not exist, Leftover has an approval but no Run value, A
        // and B run the same command from user and machine, and Later starts disabled.
        Set(root + @"\user\", Run, "Gone", Path.Combine(dir, "gone.exe"));
        Set(root + @"\user\", Approved + "Run", "Leftover", StartupApproval.Create(false, DateTime.UtcNow));
        Set(root + @"\user\", Run, "A", app);
        Set(root + @"\machine\", Run, "B", app);
        Set(root + @"\user\", Run, "Later", app + " --later");
        Set(root + @"\user\", Approved + "Run", "Later", StartupApproval.Create(false, DateTime.UtcNow));
        var history = new StartupHistory(Path.Combine(dir, "history.json"));
        // The first look only records the baseline and reports no changes.
        Assert.Empty(history.Observe(StartupInventory.Read(locations, false)));

        // Outside RENDAREN: a new entry, and the disabled one switched back on.
        Set(root + @"\user\", Run, "New", app + " --new");
        Set(root + @"\user\", Approved + "Run", "Later", StartupApproval.Create(true, DateTime.UtcNow));
        var entries = StartupInventory.Read(locations, false);
        // Observe returns the changes since the last look, and Analyze adds Added and Reenabled
        // findings to the ones it derives from the entries alone.
        var findings = StartupAnalysis.Analyze(entries, history.Observe(entries));

        StartupFindingKind[] Kinds(string key) => findings[key].Select(f => f.Kind).ToArray();
        Assert.Equal([StartupFindingKind.MissingFile], Kinds("user.run|Gone"));
        Assert.Equal(StartupState.ApprovalWithoutItem, entries.Single(e => e.Key == "user.run|Leftover").State);
        Assert.Equal([StartupFindingKind.Orphan], Kinds("user.run|Leftover"));
        // A and B share the exact command. Later and New run the same file with other arguments
        // and are not counted as duplicates.
        Assert.Equal([StartupFindingKind.DuplicateCommand], Kinds("user.run|A"));
        // The related keys name both entries; sorted descending, "user.run|A" comes before
        // "machine.run|B".
        Assert.Equal(["user.run|A", "machine.run|B"], findings["machine.run|B"].Single().RelatedKeys!.OrderByDescending(k => k));
        Assert.Equal([StartupFindingKind.Added], Kinds("user.run|New"));
        Assert.Equal([StartupFindingKind.Reenabled], Kinds("user.run|Later"));
    }

    [Fact]
    public void EnablesDisablesAndRemovesOnlyWhatAFreshReadStillShows()
    {
        Set(root + @"\user\", Run, "Tray", app);
        File.WriteAllText(Path.Combine(locations.UserFolder, "start.cmd"), "");
        // Read while the value is still enabled, so this row goes stale after the disable below.
        var tray = Entry("user.run|Tray");

        // AppliedKeys lists the keys the batch actually changed.
        Assert.Equal(["user.run|Tray"], StartupBatch.Apply([tray], StartupChange.Disable, locations).AppliedKeys);
        var disabled = Entry("user.run|Tray");
        Assert.True(disabled.State == StartupState.Disabled && disabled.DisabledAtUtc is not null);
        // The row read before the change is stale now.
        var stale = StartupBatch.Apply([tray], StartupChange.Disable, locations);
        // The batch checks each row against a fresh read. Nothing is applied, and the mismatch
        // comes back as one error rather than an exception.
        Assert.Empty(stale.AppliedKeys);
        Assert.Single(stale.Errors);

        StartupBatch.Apply([disabled], StartupChange.Enable, locations);
        Assert.Equal(StartupState.Enabled, Entry("user.run|Tray").State);

        // Removal deletes the Run value, the approval value the earlier disable wrote, and the
        // file in the Startup folder.
        var removed = StartupBatch.Apply([Entry("user.run|Tray"), Entry("user.startupfolder|start.cmd")], StartupChange.Remove, locations);
        Assert.Equal(2, removed.AppliedKeys.Count);
        Assert.Empty(StartupInventory.Read(locations, false));
        Assert.False(File.Exists(Path.Combine(locations.UserFolder, "start.cmd")));
        using var approvals = Registry.CurrentUser.OpenSubKey(root + @"\user\" + Approved + "Run");
        Assert.Empty(approvals!.GetValueNames());
    }

    // Windows keeps a packaged task's state as 0 disabled, 1 disabled by the user, 2 enabled.
    [Fact]
    public void PackagedTaskStateIsReadAndWrittenInWindowsValues()
    {
        var manifest = Path.Combine(dir, "AppxManifest.xml");
        // The manifest declares the task with Enabled="false", yet the stored State of 2 makes it
        // read as Enabled.
        File.WriteAllText(manifest, """
            <Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10" xmlns:uap5="http://schemas.microsoft.com/appx/manifest/uap/windows10/5">
              <Applications><Application Id="App" Executable="my app.exe"><Extensions>
                <uap5:Extension Category="windows.startupTask"><uap5:StartupTask TaskId="Tray" Enabled="false" DisplayName="Tray" /></uap5:Extension>
              </Extensions></Application></Applications>
            </Package>
            """);
        // Packages supplies one installed package whose manifest and install folder are the test's
        // files.
        var packaged = new StartupLocations
        {
            UserHive = Registry.CurrentUser, MachineHive = Registry.CurrentUser, MachineHive32 = Registry.CurrentUser,
            UserPrefix = root + @"\user\", MachinePrefix = root + @"\machine\", Machine32Prefix = root + @"\machine32\",
            UserFolder = locations.UserFolder, MachineFolder = locations.MachineFolder,
            Packages = _ => [new StartupPackage("Fabrikam.Tray_1", "Tray", "Fabrikam", manifest, dir)],
        };
        // Task state lives under the user prefix, in the SystemAppData subkey named by package and
        // then task id.
        var task = root + @"\user\Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData\Fabrikam.Tray_1\Tray";
        Set(task, "", "State", 2);
        StartupEntry Task() => StartupInventory.Read(packaged, false).Single(e => e.Source.Kind == StartupSourceKind.PackagedTask);
        // Reads the raw State value, so the numbers written are checked and not only the state
        // reported.
        int Stored() { using var key = Registry.CurrentUser.OpenSubKey(task)!; return (int)key.GetValue("State")!; }
        Assert.Equal(StartupState.Enabled, Task().State);

        StartupChanges.Apply(Task(), StartupChange.Disable, packaged);
        // Disable writes 1, the user-disabled value, and Enable writes 2.
        Assert.Equal((StartupState.Disabled, 1), (Task().State, Stored()));
        StartupChanges.Apply(Task(), StartupChange.Enable, packaged);
        Assert.Equal((StartupState.Enabled, 2), (Task().State, Stored()));
    }

    [Fact]
    public void HistoryRecordsChangesWithTheirOriginAndKeepsThemAcrossRuns()
    {
        var path = Path.Combine(dir, "history.json");
        Set(root + @"\user\", Run, "A", app);
        Set(root + @"\user\", Run, "B", app);
        // A throwaway instance records the baseline in the file, and each later instance loads
        // what earlier ones saved.
        new StartupHistory(path).Observe(StartupInventory.Read(locations, false));

        StartupChanges.Apply(Entry("user.run|A"), StartupChange.Disable, locations);
        Set(root + @"\user\", Run, "B", app + " --changed");
        Set(root + @"\user\", Run, "C", app);
        // A was changed through StartupChanges and is passed in changedKeysByRendaren, so its
        // State observation is marked ByRendaren; B's new command and the new C are not.
        var changes = new StartupHistory(path).Observe(StartupInventory.Read(locations, false), changedKeysByRendaren: new HashSet<string> { "user.run|A" });

        var reloaded = new StartupHistory(path);
        Assert.Null(reloaded.Error);
        // A freshly loaded history holds the same observations that Observe returned, showing they
        // were written to the file.
        Assert.Equal(changes, reloaded.Observations);
        Assert.Equal(
            [("user.run|A", StartupObservationKind.State, true), ("user.run|B", StartupObservationKind.Command, false), ("user.run|C", StartupObservationKind.Added, false)],
            reloaded.Observations.Select(o => (o.Key, o.Kind, o.ByRendaren)).OrderBy(o => o.Key));

        Registry.CurrentUser.OpenSubKey(root + @"\user\" + Run, true)!.DeleteValue("C");
        // Deleting C's value directly in the registry yields a single Removed observation.
        Assert.Equal(StartupObservationKind.Removed, reloaded.Observe(StartupInventory.Read(locations, false)).Single().Kind);

        File.WriteAllText(path, "{ not json");
        // Unparsable JSON sets Error instead of making the constructor throw.
        Assert.NotNull(new StartupHistory(path).Error);
    }

    // Held open by another program for the moment, the history is kept as it is rather than started anew.
    [Fact]
    public void AHistoryThatCannotBeReadNowIsNotOverwritten()
    {
        var path = Path.Combine(dir, "history.json");
        Set(root + @"\user\", Run, "A", app);
        new StartupHistory(path).Observe(StartupInventory.Read(locations, false));
        Set(root + @"\user\", Run, "B", app);
        // The first run records the baseline, and this second run saves B as Added.
        new StartupHistory(path).Observe(StartupInventory.Read(locations, false));

        StartupHistory blocked;
        // The exclusive FileStream makes loading fail, so this instance reports Error, and its
        // Observe afterwards must leave the file untouched.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            blocked = new StartupHistory(path);
        Assert.NotNull(blocked.Error);
        blocked.Observe(StartupInventory.Read(locations, false));

        // The file still holds only the single observation from the second run.
        var kept = Assert.Single(new StartupHistory(path).Observations);
        Assert.Equal(("user.run|B", StartupObservationKind.Added), (kept.Key, kept.Kind));
    }

    [Fact]
    public void ParsesAutorunscXml()
    {
        const string xml = """
            <?xml version="1.0" encoding="utf-16"?>
            <autoruns>
              <item><location>HKLM\System\CurrentControlSet\Services</location><itemname>Helper</itemname><enabled>enabled</enabled>
                <category>Services</category><profile>System-wide</profile><company>Contoso</company><imagepath>c:\helper.exe</imagepath>
                <commandline>c:\helper.exe -s</commandline><description>Helps</description></item>
              <item><location>Task Scheduler</location><itemname>\Update</itemname><publisher>Fabrikam</publisher><launchstring>u.exe</launchstring></item>
              <item><description>no name, no location</description></item>
            </autoruns>
            """;
        // The XML declares utf-16 but the bytes are UTF-8, so the declaration is rewritten to
        // match before parsing.
        var entries = AutorunscProvider.ParseXml(new MemoryStream(Encoding.UTF8.GetBytes(xml.Replace("utf-16", "utf-8"))));
        Assert.Equal(new AutorunscEntry("Helper", "Services", @"HKLM\System\CurrentControlSet\Services", "System-wide", "enabled", "Contoso", @"c:\helper.exe", @"c:\helper.exe -s", "Helps"), entries[0]);
        // The second item shows publisher feeding Publisher and launchstring feeding Command.
        Assert.Equal(("Fabrikam", "u.exe"), (entries[1].Publisher, entries[1].Command));
        // The third item, with neither name nor location, is skipped.
        Assert.Equal(2, entries.Count);
        // Truncated XML and a document whose root is not autoruns both throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => AutorunscProvider.ParseXml(new MemoryStream(Encoding.UTF8.GetBytes("<autoruns><item>"))));
        Assert.Throws<InvalidDataException>(() => AutorunscProvider.ParseXml(new MemoryStream(Encoding.UTF8.GetBytes("<other/>"))));
    }

    // The program itself, as a user starts it: its CLI and its elevated helper, on the account's own Run key.
    [Fact]
    public void CliListsTheStartupProgramsAndTheHelperChangesOne()
    {
        // This test writes to the account's real Run key, so the value name is unique and is
        // removed in finally.
        var name = "RENDAREN test " + Guid.NewGuid().ToString("N");
        // The helper takes the value name as Base64 of its UTF-8 bytes.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(name));
        using (var run = Registry.CurrentUser.CreateSubKey(Run)!)
        {
            run.SetValue(name, $"\"{app}\" --from-test");
            run.Flush(); // the program reads the registry in a process of its own
        }
        // Runs the CLI with JSON output and picks this test's item out of the data array by name.
        JsonElement Listed() => JsonDocument.Parse(Exe("--cli", "startup", "--format", "json").Output).RootElement
            .GetProperty("data").EnumerateArray().Single(e => e.GetProperty("name").GetString() == name);
        try
        {
            var text = Exe("--cli", "startup", "--no-signatures");
            Assert.Equal(0, text.Code);
            // The text listing shows state, name and the full command, separated by fixed padding.
            Assert.Contains($"Enabled    {name}  \"{app}\" --from-test", text.Output);
            Assert.Equal(app, Listed().GetProperty("targetPath").GetString());

            // The helper exits with 0 after a change, 3 for a Startup folder name with a
            // parent-directory step, and 2 for an unknown location.
            Assert.Equal(0, Exe("--rendaren-startup-change", "user.run", "Disable", encoded).Code);
            Assert.Equal("disabled", Listed().GetProperty("state").GetString());
            Assert.Equal(3, Exe("--rendaren-startup-change", "user.startupfolder", "Remove", Convert.ToBase64String(Encoding.UTF8.GetBytes("../x"))).Code);
            Assert.Equal(2, Exe("--rendaren-startup-change", "user.nowhere", "Remove", "eA==").Code);
        }
        finally
        {
            // Removal runs even when an assertion above failed, and it must succeed itself.
            Assert.Equal(0, Exe("--rendaren-startup-change", "user.run", "Remove", encoded).Code);
        }
        Assert.DoesNotContain(name, Exe("--cli", "startup", "--no-signatures").Output);
    }

    private static (int Code, string Output) Exe(params string[] args)
    {
        // On Windows the executable runs directly; elsewhere mono starts it, with the quoted path
        // as its first argument. Every argument is wrapped in double quotes.
        var exe = Path.Combine(AppContext.BaseDirectory, "RENDAREN.Windows.exe");
        var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        var start = new ProcessStartInfo(windows ? exe : "mono", (windows ? "" : "\"" + exe + "\" ") + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is drained on this thread,
        // so neither pipe can fill up and stall the child. The error text is discarded.
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result);
    }
}
