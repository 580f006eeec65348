/*
 * Tests the winget package tools: bundle files being edited, written, read back, validated and
 * queued, the package folder review, installed-package facts joined from the current user's
 * Uninstall registry keys, list filtering, and the properties dialog. The helpers Sta, Until and
 * Find are internal and are also used by AppCardTests. Sta runs a UI test's body, and Until pumps
 * messages while that body waits for asynchronous results. Find and Field reach controls by name
 * or by private field. The assembly attribute turns off test parallelisation, so tests that change
 * environment variables or inspect Application.OpenForms never overlap.
 */
using System.ComponentModel;
using Microsoft.Win32;
using RENDAREN.WinGet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDAREN.WinGet.Tests;

public sealed class WinGetJobsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own empty temp folder, which Dispose removes along with
    /// everything in it.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "winget-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// UI tests wrap their body in this so the body runs through StaThread.Run.
    /// </summary>
    internal static void Sta(Action test) => StaThread.Run(test);

    /// <summary>
    /// Polls done every 20 ms for at most 20 seconds and calls Application.DoEvents between checks,
    /// so work that completes through the message loop can finish. It returns quietly on timeout,
    /// and the assertion that follows reports the failure.
    /// </summary>
    internal static void Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
    }

    /// <summary>
    /// Searches the whole control tree by Name. Single makes the lookup fail when no control, or
    /// more than one, carries that name.
    /// </summary>
    internal static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    /// <summary>
    /// Reads a non-public instance field of owner by reflection and casts it to T. A wrong name
    /// leaves GetField null, and the call then throws.
    /// </summary>
    static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// Builds a winget-sourced PackageInfo whose publisher is "Publisher " plus the name. With
    /// update set, the versions are 1.0 and 2.0 and both trailing flags are true; otherwise the
    /// versions are empty and the flags false.
    /// </summary>
    static PackageInfo Package(string id, string name, bool update = false) =>
        new(id, name, "Publisher " + name, update ? "1.0" : "", update ? "2.0" : "", "winget", update, update);

    [Fact]
    public void BundleIsCreatedSavedAndOpenedIntoTheQueue() => Sta(() =>
    {
        string path = Path.Combine(folder, "Workstation.cpsbundle.json");
        using (var editor = new BundleEditorForm())
        {
            editor.Present(new PackageBundle(1, "Workstation", []) { Description = "A new PC" },
                [Package("Git.Git", "Git"), Package("VideoLAN.VLC", "VLC")]);
            // Git.Git repeats an entry, and "git.git" differs from it only in case. The read-back
            // below still holds just two packages, so neither is kept, while VLC comes out
            // carrying the "/S" override given here.
            editor.AddPackages([Package("Git.Git", "Git"), Package("VideoLAN.VLC", "VLC") with { InstallerOverride = "/S" }, Package("git.git", "Git again")]);
            editor.Bundle.Write(path);
        }
        // Reads the written file into a separate object, so the assertions check what was
        // persisted rather than the editor's copy.
        var read = PackageBundle.Read(path);
        Assert.Equal(("Workstation", "A new PC"), (read.Name, read.Description));
        Assert.Equal(["Git.Git", "VideoLAN.VLC"], read.Packages.Select(p => p.Id));
        Assert.Equal("/S", read.Packages[1].InstallerOverride);

        using var form = new Form();
        var view = new PackageView(false) { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        // The test relies on OpenBundle waiting on the BundleEditorForm it shows. This timer,
        // started beforehand, polls every 50 ms for that form, stops itself, and clicks the form's
        // queue button.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<BundleEditorForm>().FirstOrDefault() is { } open)
            { timer.Stop(); Find<Button>(open, "queueButton").PerformClick(); }
        };
        timer.Start();
        view.OpenBundle(path);
        // Queued rows keep the bundle's order, are all marked pending, and carry the installer
        // override into their PackageInfo.
        var queued = Find<DataGridView>(view, "queue").Rows.Cast<DataGridViewRow>().Select(r => (PackageRow)r.DataBoundItem).ToArray();
        Assert.Equal(["Git.Git", "VideoLAN.VLC"], queued.Select(r => r.Id));
        Assert.All(queued, r => Assert.True(r.Pending));
        Assert.Equal("/S", queued[1].Info.InstallerOverride);
    });

    [Fact]
    public void BundleValidationRefusesBadFiles()
    {
        string Write(string json) { var p = Path.Combine(folder, Guid.NewGuid() + ".json"); File.WriteAllText(p, json); return p; }
        // Builds a minimal bundle document holding the given package entries and FormatVersion.
        string Bundle(string packages, int version = 1) => $$"""{ "FormatVersion": {{version}}, "Name": "B", "Packages": [{{packages}}] }""";
        const string git = """{ "Id": "Git.Git", "Name": "Git", "Source": "winget" }""";

        // An entry without InstallerOverride reads back as an empty string rather than null.
        Assert.Equal("", PackageBundle.Read(Write(Bundle(git))).Packages[0].InstallerOverride);
        // Each document must throw InvalidDataException with exactly the listed message. The cases
        // are: a case-only duplicate Id, where the message names the later spelling; FormatVersion
        // 2, reported even though its entries also repeat an Id, so the version is checked first;
        // no packages; a control character in an Id; a line break in an override; a literal null
        // document; and a valid document padded with 1 << 20 (1,048,576) spaces.
        foreach (var (json, message) in new[]
        {
            (Bundle(git + ", " + git.Replace("Git.Git", "GIT.GIT")), Strings.Bundle_Duplicate + " GIT.GIT"),
            (Bundle(git + """, { "Id": "Git.Git", "Name": "Git", "Source": "msstore" }""", 2), Strings.Bundle_Version),
            (Bundle(""), Strings.Bundle_Count),
            (Bundle("""{ "Id": "A\u0007", "Name": "A", "Source": "winget" }"""), Strings.Bundle_Entry),
            (Bundle("""{ "Id": "A", "Name": "A", "Source": "winget", "InstallerOverride": "/S\r\n/X" }"""), Strings.Bundle_Entry),
            ("null", Strings.Bundle_Empty),
            (Bundle(git) + new string(' ', 1 << 20), Strings.Bundle_TooLarge),
        })
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => PackageBundle.Read(Write(json))).Message);
        // Write validates too: a bundle with an empty name throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new PackageBundle(1, "", [new BundlePackage("A", "A", "winget")]).Write(Path.Combine(folder, "x.json")));
    }

    [Fact]
    public void FolderReviewListsTheInstallersOfAPackageFolder() => Sta(() =>
    {
        var app = Directory.CreateDirectory(Path.Combine(folder, "App")).FullName;
        File.WriteAllText(Path.Combine(app, "setup.exe"), "MZ installer");
        File.WriteAllText(Path.Combine(app, "manifest.yaml"), "PackageIdentifier: Vendor.App\n");
        Directory.CreateDirectory(Path.Combine(app, "locale"));
        File.WriteAllText(Path.Combine(app, "locale", "en-US.yaml"), "PackageLocale: en-US\n");
        // The folder under review reaches the form through LocalFacts' location, here the App
        // folder built above.
        var package = Package("Vendor.App", "App") with { LocalFacts = new InstalledPackageFacts(null, null, app, "User", "") };

        using var form = new PackageFolderForm();
        form.Present(package, afterUninstall: false);
        form.Show();
        var grid = Find<DataGridView>(form, "folderFiles");
        // The grid fills asynchronously, so the test waits for three rows. The nested file appears
        // under its relative path, rows are sorted by path, and the locale folder gets no row of
        // its own.
        Until(() => grid.Rows.Count == 3);
        Assert.Equal(["locale" + Path.DirectorySeparatorChar + "en-US.yaml", "manifest.yaml", "setup.exe"],
            grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
        // Column 1 holds the size in bytes. "MZ installer" is 12 ASCII characters and so is
        // written as 12 bytes, and setup.exe is the third row.
        Assert.Equal(12L, grid.Rows[2].Cells[1].Value);
        // The status line reports the count of files found.
        Assert.Equal(string.Format(Strings.Folder_Result, 3), Find<Label>(form, "folderStatus").Text);
    });

    [Fact]
    public void FolderReviewRefusesRiskyFoldersNeverFollowsLinksAndStopsAtDepthFour()
    {
        var root = Directory.CreateDirectory(Path.Combine(folder, "App")).FullName;
        // four.txt sits four directories deep (a/b/c/d) and five.txt five deep (a/b/c/d/e); only
        // the first may be listed.
        var deep = Directory.CreateDirectory(Path.Combine(root, "a", "b", "c", "d", "e")).FullName;
        File.WriteAllText(Path.Combine(root, "a", "b", "c", "d", "four.txt"), "4");
        File.WriteAllText(Path.Combine(deep, "five.txt"), "5");
        var outside = Directory.CreateDirectory(Path.Combine(folder, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "secret.txt"), "s");
        // Uses the ln command to create a symbolic link "linked" inside the root that points at a
        // sibling folder; ln must exit with code 0.
        Assert.Equal(0, System.Diagnostics.Process.Start("ln", $"-s \"{outside}\" \"{Path.Combine(root, "linked")}\"")!.WaitForExitAndCode());

        // A walk that hits the depth limit reports Limited with no Error. The link is listed once,
        // flagged Link with null Bytes, and nothing behind it, such as secret.txt, appears.
        var snapshot = PackageFolderReview.Read(root, CancellationToken.None);
        Assert.Null(snapshot.Error);
        Assert.True(snapshot.Limited);
        Assert.Contains(snapshot.Items, i => i.RelativePath.EndsWith("four.txt"));
        Assert.DoesNotContain(snapshot.Items, i => i.RelativePath.EndsWith("five.txt") || i.RelativePath.Contains("secret"));
        var link = Assert.Single(snapshot.Items, i => i.Link);
        Assert.Equal(("linked", null), (link.RelativePath, link.Bytes));

        // Starting the review at the link itself is refused with its own message. The profile
        // folder, the filesystem root, a relative path and a missing folder all give
        // Folder_Unsuitable.
        Assert.Equal(Strings.Folder_LinkRoot, PackageFolderReview.Read(Path.Combine(root, "linked"), CancellationToken.None).Error);
        foreach (var refused in new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "/", "relative/path", Path.Combine(folder, "missing") })
            Assert.Equal(Strings.Folder_Unsuitable, PackageFolderReview.Read(refused, CancellationToken.None).Error);
    }

    [Fact]
    public void InstalledInventoryJoinsTheProgramsListAndTheViewShowsWhatTheAgentReports() => Sta(() =>
    {
        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        // A unique subkey name under the current user's Uninstall key stands in as the product
        // code, so it cannot collide with a real entry, and the finally block removes it.
        string code = "RendarenTest" + Guid.NewGuid().ToString("N");
        using (var key = Registry.CurrentUser.CreateSubKey(uninstall + "\\" + code))
        {
            // EstimatedSize is stored in kilobytes and reported in bytes: 1536 × 1024 = 1,572,864.
            // The yyyyMMdd InstallDate string comes back as ReportedDate, and the HKCU key gives
            // Scope "User".
            key.SetValue("EstimatedSize", 1536, RegistryValueKind.DWord);
            key.SetValue("InstallDate", "20250102");
            key.SetValue("InstallLocation", folder);
        }
        try
        {
            var enriched = InstalledPackageInventory.Read(CancellationToken.None).Enrich(
                Package("Vendor.App", "App", update: true) with { InstalledId = $@"ARP\User\X64\{code}" });
            Assert.Equal((1536L * 1024, new DateTime(2025, 1, 2), folder, "User"),
                (enriched.LocalFacts!.EstimatedBytes, enriched.LocalFacts.ReportedDate!.Value.Date, enriched.LocalFacts.Location, enriched.LocalFacts.Scope));
            Assert.Null(InstalledPackageInventory.Read(CancellationToken.None).Enrich(Package("Vendor.App", "App")).LocalFacts);
            var byProductCode = InstalledPackageInventory.Read(CancellationToken.None).Enrich(
                Package("Vendor.App", "App", update: true) with { InstalledId = code });
            Assert.Equal((1536L * 1024, "User"), (byProductCode.LocalFacts!.EstimatedBytes!.Value, byProductCode.LocalFacts.Scope));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(uninstall + "\\" + code); }

        using var form = new Form();
        // The parameterless constructor starts the view's own load. The test waits until the view
        // is no longer busy and the summary counts zero installed packages with nothing to update.
        var view = new PackageView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        var summary = Find<Label>(view, "summary");
        Until(() => !view.IsBusy && summary.Text.Contains(string.Format(Strings.Summary_Installed, 0)));
        Assert.Equal($"{string.Format(Strings.Summary_Installed, 0)} · {Strings.Summary_AllCurrent}", summary.Text);
        Assert.Empty(view.InstalledRows);
    });

    [Fact]
    public void PackageListSearchesInstalledPackagesAndGroupsTheUpdates() => Sta(() =>
    {
        using var form = new Form();
        var view = new PackageView(false) { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        // The third package can only be matched through its publisher.
        view.Present([Package("VideoLAN.VLC", "VLC media player", update: true), Package("Git.Git", "Git"), Package("Vendor.Tool", "Tool") with { Publisher = "VideoLAN" }], []);
        var installed = Find<DataGridView>(view, "installed");
        string[] Names(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Select(r => ((PackageRow)r.DataBoundItem).Name).ToArray();
        Assert.Equal(3, installed.Rows.Count);
        // The filter ignores case, and every word must match. "videolan PLAYER" keeps only VLC.
        // Tool has VideoLAN as its publisher but nothing matching "player", so the single word
        // "videolan" keeps both.
        Find<TextBox>(view, "installedFilter").Text = "videolan PLAYER";
        Assert.Equal(["VLC media player"], Names(installed));
        Find<TextBox>(view, "installedFilter").Text = "videolan";
        Assert.Equal(["VLC media player", "Tool"], Names(installed));
        // Only the package built with update set appears in the updates list, and the first tab's
        // caption counts it.
        Assert.Equal(["VLC media player"], Names(Find<DataGridView>(view, "updates")));
        Assert.Equal(string.Format(Strings.PackageView_Updates, 1), Find<TabControl>(view, "lists").TabPages[0].Text);
    });

    [Fact]
    public void PropertiesDialogShowsLocalFactsAndWhatTheCatalogueLacks() => Sta(() =>
    {
        var package = Package("Vendor.App", "App", update: true) with
        { LocalFacts = new InstalledPackageFacts(1536L * 1024, null, folder, "User", @"ARP\User\X64\App") };
        using var form = new PackagePropertiesForm();
        form.Present(package, null);
        form.Show();
        var status = Field<Label>(form, "status");
        var rows = Find<DataGridView>(form, "properties");
        string Value(string name) => rows.Rows.Cast<DataGridViewRow>().Where(r => (string)r.Cells[0].Value == name).Select(r => (string)r.Cells[1].Value).SingleOrDefault();
        // Waits until the status reports the failed details lookup and the processes row has been
        // filled. After the failure prefix and one separator character, the status gives the
        // agent's reason.
        Until(() => status.Text.StartsWith(Strings.Details_Failed) && Value(Strings.Local_Processes) is not null);
        Assert.Equal(Strings.Agent_NoWingetSource, status.Text.Substring(Strings.Details_Failed.Length + 1));
        // 1536 × 1024 bytes is shown as "1.5 MB", and the update flag from the Package helper is
        // shown as Yes.
        Assert.Equal(("1.5 MB", folder, Strings.Yes), (Value(Strings.Local_Size), Value(Strings.Local_Location), Value(Strings.Fact_UpdateAvailable)));
        Assert.Equal(Strings.Local_NoProcess, Value(Strings.Local_Processes));
    });
}

static class ProcessExtensions
{
    /// <summary>
    /// Waits for the process to exit, returns its exit code, and disposes the Process object
    /// afterwards.
    /// </summary>
    public static int WaitForExitAndCode(this System.Diagnostics.Process process) { using (process) { process.WaitForExit(); return process.ExitCode; } }
}
