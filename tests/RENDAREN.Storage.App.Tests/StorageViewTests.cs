/*
 * Drives the storage view end to end on real WinForms controls: UI tests run through
 * StaThread.Run, build a form holding a docked view, and pump messages until asynchronous work has
 * landed. Inputs are temp folders, FAT images built with mkfs.vfat and mtools, and saved
 * diagnostics files, and one test runs the tool's command line under mono and parses what it
 * prints. Each instance points RENDAREN_SETTINGS_PATH at its own temp folder and clears it on
 * dispose, so the variable is process-wide state shared by every test here.
 */
using System.Diagnostics;
using System.Text.Json;
using RENDAREN.App;
using RENDAREN.Core;
using RENDAREN.Storage.BitLocker;
using Xunit;

namespace RENDAREN.Storage.App.Tests;

/// <summary>
/// Non-parallel, so these tests never run alongside other collections while they change
/// process-wide environment variables.
/// </summary>
[CollectionDefinition("storage-ui", DisableParallelization = true)]
public sealed class StorageUiCollection;

// The storage view as the tool and the App show it, on one STA thread under xvfb-run.
[Collection("storage-ui")]
public sealed class StorageViewTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder; the "N" format gives
    /// 32 hex digits without dashes.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-storage-" + Guid.NewGuid().ToString("N"))).FullName;

    public StorageViewTests() => Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(folder, "settings.json"));

    public void Dispose()
    {
        // The variable is cleared before the recursive delete, which also removes images and files
        // the test wrote.
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Wraps every UI test body so it runs through StaThread.Run rather than on the runner's own
    /// thread.
    /// </summary>
    static void OnSta(Action work) => StaThread.Run(work);

    /// <summary>
    /// Pumps messages while it waits, so work the task posts back to this thread can still run;
    /// after 60 seconds GetResult blocks on the task, and a fault surfaces here as its exception.
    /// </summary>
    static void Wait(Task task)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!task.IsCompleted && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Showing the form and pumping once gives the view a handle and a layout before tests read its
    /// lists and treemap cells.
    /// </summary>
    static StorageView Show(Form form)
    {
        var view = new StorageView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        Application.DoEvents();
        return view;
    }

    static string Run(string tool, string arguments)
    {
        // Stderr is read asynchronously while stdout is read to the end, so a full pipe cannot
        // stall the child; a non-zero exit fails the test with the stderr text, and stdout is
        // returned.
        var start = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, tool + " " + arguments + ": " + error.Result);
        return output;
    }

    [Fact]
    public void ReclaimableDownloadsOpenTheSpaceScanWithTreemapAndLargestItems() => OnSta(() =>
    {
        Directory.CreateDirectory(Path.Combine(folder, "tree", "sub"));
        File.WriteAllBytes(Path.Combine(folder, "tree", "big.bin"), new byte[30_000]);
        File.WriteAllBytes(Path.Combine(folder, "tree", "sub", "small.bin"), new byte[10_000]);
        using var form = new Form { Width = 900, Height = 600 };
        var view = Show(form);

        // 40,000 bytes in 2 items matches the two files written above, and the item points at the
        // tree folder.
        var downloads = new ReclaimItem(ReclaimKind.Downloads, "C:", 40_000, 2, false, null, Path.Combine(folder, "tree"), null);
        view.Reclaim.ShowItems([downloads], TimeSpan.Zero);

        // The single action offered for Downloads is invoked and its result dropped; the loop
        // below then polls for up to 30 seconds until view.Space is set.
        _ = view.Reclaim.ActionsFor(downloads).Single().action();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (view.Space is null && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }

        Assert.Equal(SpaceTexts.Title, view.SelectedPage.Text);

        // Largest first: big.bin (30,000 bytes) before small.bin (10,000).
        Assert.Equal(["big.bin", "small.bin"], view.LargestItems.Select(i => Path.GetFileName(i.SubItems[0].Text)));
        var big = view.TreemapCells.Single(c => c.Node.Path.EndsWith("big.bin"));
        var sub = view.TreemapCells.Single(c => c.Node.Path.EndsWith("sub"));
        // Treemap areas follow byte counts: big.bin's 30,000 against the sub folder's 10,000 gives
        // a ratio of 3.0, checked to one decimal.
        Assert.Equal(3.0, big.Cell.Width * big.Cell.Height / (sub.Cell.Width * sub.Cell.Height), 1);
        // small.bin's rectangle must lie inside its parent folder's rectangle.
        Assert.Contains(view.TreemapCells, c => c.Node.Path.EndsWith("small.bin") && sub.Cell.Contains(c.Cell));
        Assert.Null(view.Map); // a folder has no allocation map
    });

    [Fact]
    public void AnOpenedImageShowsItsFileTreeAndClusterMap() => OnSta(() =>
    {
        var image = Path.Combine(folder, "fat.img");
        var big = Path.Combine(folder, "big.bin");
        File.WriteAllBytes(big, new byte[50_000]);
        // One 512-byte sector per cluster on a 34,000 KiB FAT32 image, so the 50,000-byte file
        // takes 98 clusters.
        Run("mkfs.vfat", $"-F 32 -s 1 -C \"{image}\" 34000");
        Run("mmd", $"-i \"{image}\" ::/docs");
        Run("mcopy", $"-i \"{image}\" \"{big}\" ::/docs/big.bin");
        using var form = new Form { Width = 900, Height = 600 };
        var view = Show(form);

        Wait(view.ScanAsync(image));

        Assert.EndsWith("big.bin", Assert.Single(view.LargestItems).SubItems[0].Text);
        Assert.Contains(view.TreemapCells, c => c.Node.Directory && c.Node.Path.EndsWith("docs"));
        var owner = view.OwnerItems.Single(i => i.SubItems[0].Text.EndsWith("big.bin"));
        // 50,000 / 512 = 97.66, rounded up to 98 whole clusters.
        Assert.Equal(("Files", "98"), (owner.SubItems[1].Text, owner.SubItems[2].Text));
        // Free share in percent is the free cluster total over all clusters; the image is nearly
        // empty, hence 90 to 100.
        var free = 100.0 * view.Map!.Totals[(int)ClusterKind.Free] / view.Map.Clusters;
        Assert.InRange(free, 90, 100);
        Assert.Contains($"{free:0.0} % free", view.MapStatus);
    });

    [Fact]
    public void SavedDiagnosticsShowDrivesOfflineAndNavigationFindsThem() => OnSta(() =>
    {
        var file = Path.Combine(folder, "saved.cpsstorage");
        // Drive 3 of 1 TiB with its failure prediction set; the file is saved so the view reads it
        // offline.
        new StorageDiagnostics { Snapshot = new StorageSnapshot { Drives = [new StorageDrive { Number = 3, Model = "Disk A", SerialNumber = "S1", Size = 1UL << 40, PredictFailure = true }] } }.Save(file);
        using var form = new Form { Width = 900, Height = 600 };
        var view = Show(form);

        view.ShowDiagnostics(StorageDiagnostics.Load(file), "saved.cpsstorage");

        var drive = Assert.Single(view.DriveItems);
        // Column 3 holds the verdict text, and a drive that predicts failure is expected to read
        // as Replace.
        Assert.Equal(StorageHealth.VerdictText(HealthVerdict.Replace), drive.SubItems[3].Text);
        Assert.Equal(true, view.Navigate("storage.disk", "3", "health"));
        // Disk 7 is not in the loaded diagnostics, so navigation to it fails.
        Assert.Equal(false, view.Navigate("storage.disk", "7", "smart"));
        // Exporting and reloading must give back the same drive model.
        Assert.True(view.TryExportDiagnostics(Path.Combine(folder, "again.cpsstorage")));
        Assert.Equal("Disk A", StorageDiagnostics.Load(Path.Combine(folder, "again.cpsstorage")).Snapshot.Drives[0].Model);
        Assert.Empty(view.BitLocker.Shown);
    });

    [Fact]
    public void BitLockerIsNotAvailableHereAndOffersNoAction() => OnSta(() =>
    {
        using var form = new Form { Width = 900, Height = 600 };
        var view = Show(form);

        // Navigation reports failure, yet the BitLocker page is still selected.
        Assert.False(view.Navigate("storage.volume", "C:", "bitlocker"));
        Assert.Same(view.BitLocker.Parent, view.SelectedPage);
        Assert.Empty(view.BitLocker.Shown);
        // Lists every descendant control, each one before its own children.
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        Assert.DoesNotContain(All(view.BitLocker), c => c is Button { Visible: true });
        Assert.False(string.IsNullOrWhiteSpace(view.BitLocker.NoteText));
    });

    // A clipboard that another process holds open the first time it is read.
    sealed class ClipboardLockedOnce : BitLockerPrompts
    {
        public string? Text;
        /// <summary>
        /// True only until the first read, which throws ExternalException and clears the flag;
        /// later reads return the stored text.
        /// </summary>
        bool locked = true;
        public override void SetClipboard(string text) => Text = text;
        public override string? GetClipboard()
        {
            if (locked) { locked = false; throw new System.Runtime.InteropServices.ExternalException("The clipboard is open in another process."); }
            return Text;
        }
        public override void ClearClipboard() => Text = null;
    }

    [Fact]
    public void ACopiedRecoveryPasswordIsClearedOnceTheClipboardIsFreeAgain() => OnSta(() =>
    {
        // Delay is static, so it is shortened to 20 ms for this test and restored in the finally
        // block.
        var delay = ClipboardGuard.Delay;
        ClipboardGuard.Delay = TimeSpan.FromMilliseconds(20);
        try
        {
            var clipboard = new ClipboardLockedOnce();
            // The first read after copying fails, so the test expects the guard to try again and
            // clear the text within 10 seconds, leaving nothing pending.
            ClipboardGuard.Copy(clipboard, "123456-654321-111111-222222-333333-444444-555555-666666");
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (clipboard.Text is not null && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }

            Assert.Null(clipboard.Text);
            Assert.False(ClipboardGuard.Pending);
        }
        finally { ClipboardGuard.Delay = delay; }
    });

    [Fact]
    public void CliSnapshotWritesDrivesAsTextAndTheDiagnosticsAsJson()
    {
        var file = Path.Combine(folder, "saved.cpsstorage");
        new StorageDiagnostics { Snapshot = new StorageSnapshot { ComputerName = "box", Drives = [new StorageDrive { Number = 0, Model = "Disk A", Size = 1UL << 30 }] } }.Save(file);
        // Runs the built exe as a separate process under mono, so this test needs no STA thread.
        var exe = Path.Combine(AppContext.BaseDirectory, "RENDAREN.Storage.exe");

        var text = Run("mono", $"\"{exe}\" --cli snapshot \"{file}\"");
        var json = Run("mono", $"\"{exe}\" --cli snapshot \"{file}\" --format json");

        // The text form opens with the computer name followed by " · ".
        Assert.StartsWith("box · ", text);
        Assert.Contains("0  Disk A  ", text);
        using var document = JsonDocument.Parse(json);
        // The JSON form nests the saved diagnostics under a "data" property.
        Assert.Equal("Disk A", document.RootElement.GetProperty("data").GetProperty("Snapshot").GetProperty("Drives")[0].GetProperty("Model").GetString());
    }

    [Fact]
    public void TheAppsStorageCardOpensTheView() => OnSta(() =>
    {
        using var form = new MainForm(UserSettings.Load());
        // Reading Handle creates the window handle before the form is registered and shown.
        _ = form.Handle;
        RENDAREN.App.Program.Register(form);
        form.Show();
        Application.DoEvents();

        form.OpenTool(new ToolEntry("storage", "storage", "devices", "", "", ToolKind.Diagnostic, "storage"));

        // Searches child controls recursively for the one named "tabs".
        var tabs = (TabControl)form.Controls.Find("tabs", true).Single();
        Assert.IsType<StorageView>(tabs.SelectedTab.Controls[0]);
    });
}
