/*
 * Exercises the system-information part of the program from start to finish. It writes a report
 * file with the program's own model and opens that file, and an NFO file, in SystemInfoView and
 * its detail dialogs. It drives search, save and refresh through controls found by name. It also
 * round-trips reports through the .cpsinfo, .nfo and text formats, checks the history store, runs
 * the command line as a separate mono process, and checks the back-panel and display snapshot
 * logic. The UI tests poll with Until because the view fills its controls after LoadReport
 * returns. Each test gets a fresh temporary folder that Dispose deletes with everything in it.
 */
using System.Text.Json;
using RENDAREN.App;
using RENDAREN.Core;
using RENDAREN.MSInfo;
using Xunit;

namespace RENDAREN.MSInfo.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside other collections. The app
/// test sets the process-wide RENDAREN_SETTINGS_PATH variable, and the UI tests pump the shared
/// WinForms message loop, so neither may overlap with other tests.
/// </summary>
[CollectionDefinition("msinfo", DisableParallelization = true)]
public sealed class MsInfoCollection;

// Reports the tests write with the program's own writer, opened in the view on one STA thread under xvfb-run.
[Collection("msinfo")]
public sealed class MsInfoTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes its reports, settings and
    /// history into its own folder, named with a fresh GUID.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-msinfo-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private static void OnSta(Action work) => StaThread.Run(work);

    /// <summary>
    /// Searches the whole control tree by name and takes the first match. A missing name makes
    /// First throw, and a control of another type makes the cast throw, so a renamed or retyped
    /// control fails the test at once instead of giving a null.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).First();

    /// <summary>
    /// Pumps the message loop every 20 ms, so work the view posts back to the UI thread can finish,
    /// until the condition holds or 20 seconds pass. It returns quietly on timeout, so the
    /// assertions after it decide whether the test fails.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
    }

    private static InformationRow Row(string item, string property, string value) => new(item, property, value);

    /// <summary>
    /// Two connectors become ports, and the third, with external designator "None", has the same
    /// port and connector types as the first. The back-panel test expects this set to give a USB
    /// and an Ethernet port plus one connector counted as internal.
    /// </summary>
    private static BackPanelConnector[] Connectors() =>
    [
        new("J1", "USB 1", "JUSB1", 16, [18]),
        new("J2", "LAN", "JLAN", 31, [11]),
        new("J3", "None", "JFP", 16, [18]),
    ];

    /// <summary>
    /// One adapter, gpu0, and one active target that refers to it. The target's refresh rate of
    /// 60000/1000 is read back as 60 Hz, and ConnectorKind(10) gives DisplayPort. The matching
    /// adapter id is what lets Validate pass; the back-panel test breaks that link on purpose.
    /// </summary>
    private static DisplaySnapshot Display() => new(DateTimeOffset.UtcNow,
        [new DisplayAdapter("gpu0", "Test GPU", @"\\?\PCI#VEN_1234")],
        [new DisplayTarget("t1", "gpu0", 4352) { Kind = DisplaySnapshot.ConnectorKind(10), MonitorName = "Panel", RefreshRate = new DisplayRational(60000, 1000), Active = true }]);

    /// <summary>
    /// Builds a report with two categories: a summary with OS, processor and memory rows, and a
    /// services category carrying the error "partly read" next to two rows. It adds a back panel
    /// and a display snapshot and saves the report as .cpsinfo through the program's own Save.
    /// Several tests look for these exact values.
    /// </summary>
    private string WriteReport()
    {
        var summary = new InformationResult("summary", DateTimeOffset.UtcNow,
            [Row(Strings.OperatingSystem, "Name", "Debian GNU/Linux 12"), Row(Strings.Processor, "Name", "Test CPU 3000"), Row("Computer", Strings.PhysicalMemory, "16 GB")], []);
        var services = new InformationResult("services", DateTimeOffset.UtcNow,
            [Row("cron", Strings.Name, "cron"), Row("sshd", Strings.Name, "sshd")], ["partly read"]);
        var report = new InformationReport("box", DateTimeOffset.UtcNow, [summary, services])
        {
            BackPanel = BackPanelSnapshot.FromConnectors(Connectors()),
            Display = Display(),
        };
        var path = Path.Combine(dir, "box.cpsinfo");
        report.Save(path);
        return path;
    }

    [Fact]
    public void OpensASavedReportAndAnNfoWithCategoriesCardsAndTheDetailDialogs() => OnSta(() =>
    {
        using var form = new Form { Width = 1100, Height = 700 };
        var view = new SystemInfoView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        Application.DoEvents();
        // The back panel set by WriteReport is why its title appears among the tree nodes next to
        // the two categories.
        view.LoadReport(WriteReport());
        var tree = Find<TreeView>(view, "categories");
        var names = Flatten(tree.Nodes).Select(n => n.Text).ToArray();
        Assert.Contains(Strings.Category_Summary, names);
        Assert.Contains(Strings.Category_Services, names);
        Assert.Contains(Strings.BackPanel_Title, names);
        // The summary cards fill in after loading, so the test waits for the OS card before
        // reading the processor card directly.
        Until(() => Find<SummaryCard>(view, "windowsCard").Value == "Debian GNU/Linux 12");
        Assert.Equal("Test CPU 3000", Find<SummaryCard>(view, "processorCard").Value);
        Assert.True(Find<Control>(view, "overview").Visible);

        // A failed category shows its errors beside its rows.
        view.ShowCategory("services");
        // The services category has both rows and an error, so the test expects the grid to still
        // show both rows while the diagnostics box holds the error text.
        Until(() => Find<TextBox>(view, "diagnostics").Text == "partly read");
        Assert.Equal(2, Find<DataGridView>(view, "values").Rows.Count);

        var nfo = Path.Combine(dir, "small.nfo");
        // A minimal NFO in which Display is nested two levels below System Summary. The test
        // expects the nested category to appear somewhere in the tree, which is searched with
        // Flatten, and the System Name value to reach the heading.
        File.WriteAllText(nfo, "<?xml version=\"1.0\"?><MsInfo><Metadata><Version>8.0</Version></Metadata><Category name=\"System Summary\">" +
            "<Data><Item>System Name</Item><Value>NFOBOX</Value></Data><Category name=\"Components\"><Category name=\"Display\">" +
            "<Data><Item>Name</Item><Value>Panel</Value></Data></Category></Category></Category></MsInfo>");
        view.LoadReport(nfo);
        Assert.Contains("Display", Flatten(tree.Nodes).Select(n => n.Text));
        Assert.Contains("NFOBOX", Find<Label>(view, "heading").Text);

        // The detail dialogs load the live categories: here they finish with "not available" values.
        foreach (var (dialog, field) in new (Form, string)[] { (new CpuInfoForm(), "statusLabel"), (new MemoryInfoForm(), "status"), (new OperatingSystemInfoForm(), "status") })
            using (dialog)
            {
                // The status labels are private fields whose names differ between the dialogs, so
                // they are read by reflection. If a field is renamed, GetField returns null and
                // the null-forgiving dereference throws, which fails the test.
                var status = (Label)dialog.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(dialog)!;
                dialog.Show();
                // A dialog counts as finished once its status text contains the current year.
                Until(() => status.Text.Contains(DateTime.Now.Year.ToString()));
                Assert.Contains(DateTime.Now.Year.ToString(), status.Text);
            }
    });

    /// <summary>
    /// Walks the tree depth-first and yields each node before its children, so categories at every
    /// level can be matched by text.
    /// </summary>
    private static IEnumerable<TreeNode> Flatten(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Flatten(n.Nodes)));

    [Fact]
    public void SearchFiltersTheRowsOfTheCategory() => OnSta(() =>
    {
        using var form = new Form { Width = 1100, Height = 700 };
        var view = new SystemInfoView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        view.LoadReport(WriteReport());
        view.ShowCategory("services");
        var grid = Find<DataGridView>(view, "values");
        // The grid is filled after ShowCategory, so each step waits for the row count: 2
        // unfiltered, 1 when the text is "sshd", and 2 again once the search box is cleared.
        Until(() => grid.Rows.Count == 2);
        Find<TextBox>(view, "search").Text = "sshd";
        Until(() => grid.Rows.Count == 1);
        Assert.Equal("sshd", grid.Rows[0].Cells[0].Value);
        Find<TextBox>(view, "search").Text = "";
        Until(() => grid.Rows.Count == 2);

        // Searching all categories from another one lists the matches with their category.
        view.ShowCategory("summary");
        // With the box checked, a search started from the summary category still finds the sshd
        // row in services. The grid then gains a leading Category column, and Single requires that
        // only this row matches across all categories.
        Find<CheckBox>(view, "allCategories").Checked = true;
        Find<TextBox>(view, "search").Text = "sshd";
        Until(() => grid.Columns[0].HeaderText == Strings.Category);
        Assert.Equal(Strings.Category_Services, grid.Rows.Cast<DataGridViewRow>().Single().Cells[0].Value);
    });

    [Fact]
    public void SaveWritesTheOpenedReportAndALiveOneWithTheAppsSnapshots() => OnSta(() =>
    {
        using var form = new Form { Width = 1100, Height = 700 };
        // Giving the view the module's snapshot providers is what lets the live report saved after
        // Refresh include the inventory snapshot.
        var view = new SystemInfoView { Dock = DockStyle.Fill, SnapshotProviders = new MSInfoModule().SnapshotProviders() };
        form.Controls.Add(view);
        form.Show();
        view.LoadReport(WriteReport());
        InformationReport Save(string name)
        {
            var path = Path.Combine(dir, name);
            // The target path is handed to FileDialogAnswer before the click, and the form is
            // passed with it, so the save the button starts writes to this path.
            FileDialogAnswer.Next(path, form);
            Find<Button>(view, "saveButton").PerformClick();
            // The test waits for both the file and the button being enabled again, so the Load
            // below reads a save that has completed.
            Until(() => File.Exists(path) && Find<Button>(view, "saveButton").Enabled);
            return InformationReport.Load(path);
        }

        var opened = Save("opened.cpsinfo");
        Assert.Equal("box", opened.Computer);
        Assert.Contains(opened.Categories.Single(c => c.Category == "summary").Rows, r => r.Value == "Debian GNU/Linux 12");

        // After Refresh the view holds a freshly collected report instead of the opened file,
        // which is why the second save is checked for a captured inventory snapshot.
        Find<Button>(view, "refreshButton").PerformClick();
        Until(() => Find<Button>(view, "saveButton").Enabled);
        Assert.True(Save("live.cpsinfo").Snapshots.Single(s => s.Id == "inventory").Captured);
    });

    [Fact]
    public async Task ExportsAReportAsNfoAndTextAndReopensIt()
    {
        // Loads the .cpsinfo written by WriteReport and saves it again under a .nfo path. The rows
        // and the "partly read" category error have to survive the reload from that file.
        var report = InformationReport.Load(WriteReport());
        var nfo = Path.Combine(dir, "export.nfo");
        report.Save(nfo);
        var reopened = InformationReport.Load(nfo);
        Assert.Contains(reopened.Categories, c => c.Rows.Any(r => r.Value == "sshd"));
        Assert.Contains(reopened.Categories, c => c.Errors.Contains("partly read"));
        var text = Path.Combine(dir, "export.txt");
        // The text export uses SaveAsync on a report built with CreateCurrent from the same
        // categories. Each category is expected to appear under a bracketed id such as
        // "[services]".
        await InformationReport.CreateCurrent(report.Categories).SaveAsync(text);
        Assert.Contains("[services]", File.ReadAllText(text));
        // A JSON file whose Format property names another format is rejected with
        // InvalidDataException rather than being read as an empty report.
        Assert.Throws<InvalidDataException>(() => InformationReport.Load(Write("bad.cpsinfo", "{\"Format\":\"Other\"}")));
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ASavedHardwareSnapshotReopens()
    {
        // Clone detaches the element from the JsonDocument, which is never disposed here, so the
        // snapshot can keep the data after parsing. The Format and FormatVersion values are what
        // the reloaded snapshot must accept as captured.
        var data = JsonDocument.Parse("{\"Format\":\"RENDAREN.Hardware\",\"FormatVersion\":1}").RootElement.Clone();
        var report = new InformationReport("box", DateTimeOffset.UtcNow, [])
        {
            Snapshots = [new ReportSnapshot("hardware", "Hardware", ".json", null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, data, null)]
        };
        var path = Path.Combine(dir, "hw.cpsinfo");
        report.Save(path);
        Assert.True(InformationReport.Load(path).Snapshots.Single().Captured);
    }

    [Fact]
    public async Task TheAppsReportKeepsItsSuiteSnapshotsWhenReopened()
    {
        // Collects a live report with the module's providers, with no progress argument and no
        // cancellation. The test expects inventory and hardware to be captured, while usb and the
        // back panel come back with error text instead of being left out.
        var report = await InformationReport.CollectAsync(null, CancellationToken.None, new MSInfoModule().SnapshotProviders());
        var path = Path.Combine(dir, "app.cpsinfo");
        report.Save(path);
        var reopened = InformationReport.Load(path);
        Assert.True(reopened.Snapshots.Single(s => s.Id == "inventory").Captured);
        Assert.True(reopened.Snapshots.Single(s => s.Id == "hardware").Captured);
        Assert.Contains("Module unavailable", reopened.Snapshots.Single(s => s.Id == "usb").Error);
        Assert.Equal(Strings.BackPanel_Unavailable, reopened.BackPanel!.Error);
    }

    [Fact]
    public async Task TheSensorsCategoryReadsTheHardwareProvider()
    {
        var sensors = await SystemInformationCollector.CollectAsync("sensors");
        using var monitor = new RENDAREN.Hardware.LibreHardwareMonitorProvider();
        // The sensors category is expected to carry exactly one error: the hardware provider's own
        // report, trimmed.
        Assert.Equal([monitor.GetProviderReport().Trim()], sensors.Errors);
    }

    [Fact]
    public async Task HistoryStoreRecordsDiffsAndMergesActivity()
    {
        var store = new SystemHistoryStore(dir);
        // Builds a services object whose identity and name are both the id and whose only property
        // is State.
        HistoryObject Service(string id, string state) => new("services", id, id, new Dictionary<string, string> { ["State"] = state });
        // Worked example: cron goes from Running to Stopped, cups disappears, sshd appears, and
        // the second snapshot marks "software" as unavailable. Compare must give one change of
        // each kind: Changed, Removed, Added and Unavailable.
        var first = new SystemSnapshot(Guid.NewGuid(), "box", DateTimeOffset.UtcNow.AddMinutes(-5), [Service("cron", "Running"), Service("cups", "Running")], []);
        var second = new SystemSnapshot(Guid.NewGuid(), "box", DateTimeOffset.UtcNow, [Service("cron", "Stopped"), Service("sshd", "Running")], ["software"]);
        store.Save(first);
        store.Save(second);
        var listed = store.List();
        Assert.Equal(2, listed.Count);
        // Both snapshots are read back through List, so the diff is checked on what the store
        // wrote rather than on the objects in memory.
        var changes = SystemHistoryDiff.Compare(listed.Single(s => s.Id == first.Id), listed.Single(s => s.Id == second.Id));
        Assert.Contains(changes, c => c.Kind == HistoryChangeKind.Changed && c.Identity == "cron" && c.Before == "Running" && c.After == "Stopped");
        Assert.Contains(changes, c => c.Kind == HistoryChangeKind.Added && c.Identity == "sshd");
        Assert.Contains(changes, c => c.Kind == HistoryChangeKind.Removed && c.Identity == "cups");
        Assert.Contains(changes, c => c.Kind == HistoryChangeKind.Unavailable && c.Domain == "software");

        // Off Windows the captured snapshot lists every WMI domain as unavailable rather than empty.
        var captured = await SystemInformationCollector.CaptureSnapshotAsync(null, CancellationToken.None);
        Assert.Empty(captured.Objects);
        Assert.Contains("services", captured.UnavailableDomains);

        // Source A gives an activity one hour old and one from now, and source B throws while
        // being read. ReadAsync is expected to merge the rows newest first and to record B as a
        // failure instead of propagating the IOException.
        var activity = await HistoryActivities.ReadAsync(
        [
            new HistoryActivitySource("a", "A", "", _ => Task.FromResult<IReadOnlyList<HistoryActivity>>(
                [new HistoryActivity("1", DateTimeOffset.UtcNow.AddHours(-1), "old", "x", HistoryActivityState.Succeeded, "", true),
                 new HistoryActivity("2", DateTimeOffset.UtcNow, "new", "x", HistoryActivityState.Applied, "", true)])),
            new HistoryActivitySource("b", "B", "", _ => throw new IOException("unreadable")),
        ]);
        Assert.Equal(["new", "old"], activity.Rows.Select(r => r.Activity.Title));
        Assert.Equal("B", activity.Failures.Single().Source);
    }

    [Fact]
    public void CliListsCategoriesAndWritesASnapshotWithTheCategoriesNotAvailable()
    {
        var categories = Run("--cli", "categories");
        Assert.Contains("summary", categories);
        Assert.Contains(Strings.Category_Services, categories);
        // In the JSON form the first entry of "data" pairs the id "summary" with its display name,
        // the same pair the text listing shows.
        using (var list = JsonDocument.Parse(Run("--cli", "categories", "--format", "json")))
        {
            var first = list.RootElement.GetProperty("data")[0];
            Assert.Equal(("summary", Strings.Category_Summary), (first.GetProperty("id").GetString(), first.GetProperty("name").GetString()));
        }

        // On a machine without the data source, the os category is expected to print its bracketed
        // header with the not-available text rather than fail.
        var text = Run("--cli", "snapshot", "--category", "os");
        Assert.Contains("[os]", text);
        Assert.Contains(Strings.NotAvailable, text);

        // The sources are listed in the order the categories were requested. Each is "incomplete",
        // and the first category in the data has no rows.
        using var json = JsonDocument.Parse(Run("--cli", "snapshot", "--category", "os", "--category", "cpu", "--format=json"));
        var sources = json.RootElement.GetProperty("sources").EnumerateArray().ToArray();
        Assert.Equal(["os", "cpu"], sources.Select(s => s.GetProperty("name").GetString()));
        Assert.All(sources, s => Assert.Equal("incomplete", s.GetProperty("state").GetString()));
        var category = json.RootElement.GetProperty("data").GetProperty("Categories")[0];
        Assert.Equal(0, category.GetProperty("Rows").GetArrayLength());

        // An unknown category id has to end the process with a nonzero exit code.
        Assert.NotEqual(0, Code("--cli", "snapshot", "--category", "nosuch"));
    }

    private static string Run(params string[] args)
    {
        var (code, output) = Exe(args);
        Assert.Equal(0, code);
        return output;
    }

    private static int Code(params string[] args) => Exe(args).Code;

    // The program as a person starts it, with its output read from the pipe.
    private static (int Code, string Output) Exe(string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "RENDAREN.MSInfo.exe");
        // Runs the built executable under mono with the arguments joined by spaces, as a shell
        // command line would pass them.
        var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = System.Diagnostics.Process.Start(start)!;
        // Stderr is drained in the background while stdout is read to the end. This keeps a full
        // stderr pipe from blocking the child before it exits; the stderr text is then waited for
        // and dropped.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        _ = error.Result;
        return (process.ExitCode, output);
    }

    [Fact]
    public void BackPanelPortsAndDisplayConnectorsAreAssessedFromSnapshotData()
    {
        var panel = BackPanelSnapshot.FromConnectors(Connectors());
        // From the three connectors only the USB and the Ethernet one are listed, in that order,
        // and one connector is counted as internal.
        Assert.Equal([BackPanelPortKind.Usb, BackPanelPortKind.Ethernet], panel.Ports.Select(p => p.Kind));
        Assert.Equal(1, panel.ExcludedInternalCount);

        // A saved inventory snapshot rebuilds the panel from its Win32_PortConnector rows.
        var inventory = JsonDocument.Parse("{\"Format\":\"RENDAREN.Inventory\",\"Classes\":{\"Win32_PortConnector\":[" +
            "{\"Tag\":\"P1\",\"ExternalReferenceDesignator\":\"USB 3\",\"InternalReferenceDesignator\":\"J9\",\"PortType\":16,\"ConnectorType\":[18]}]}}").RootElement.Clone();
        var report = new InformationReport("box", DateTimeOffset.UtcNow, [])
        {
            Snapshots = [new ReportSnapshot("inventory", "Inventory", ".json", null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, inventory, null)]
        };
        // FromReport rebuilds the panel from the Win32_PortConnector rows in the inventory
        // snapshot, so this single row with the same port and connector types as USB 1 gives one
        // USB port.
        Assert.Equal(BackPanelPortKind.Usb, BackPanelSnapshot.FromReport(report)!.Ports.Single().Kind);

        // An id that ConnectorKind does not map, such as 99, gives Unknown rather than throwing.
        Assert.Equal(DisplayConnectorKind.DisplayPort, DisplaySnapshot.ConnectorKind(10));
        Assert.Equal(DisplayConnectorKind.Hdmi, DisplaySnapshot.ConnectorKind(5));
        Assert.Equal(DisplayConnectorKind.Unknown, DisplaySnapshot.ConnectorKind(99));
        var display = Display();
        display.Validate();
        // Hertz is the rational rate divided out: 60000 / 1000 = 60.0.
        Assert.Equal(60.0, display.Targets[0].RefreshRate!.Hertz);
        // The copy keeps everything but points its only target at an adapter id that no adapter
        // has, which Validate rejects with InvalidDataException.
        var orphan = display with { Targets = [display.Targets[0] with { AdapterId = "gpu9" }] };
        Assert.Throws<InvalidDataException>(orphan.Validate);
    }

    [Fact]
    public void TheCpuPackageShowsTheSocketAndItsContacts()
    {
        using var package = new RENDAREN.UI.WinForms.RendarenCpuPackage();
        // Worked example: for a socket row of the form "X (Y Z)", Socket becomes the text before
        // the parenthesis, and PackageDetail joins it with the parenthesised part, its space
        // removed, as "X / YZ".
        CpuPackagePresentation.Apply(package, [Row("CPU0", Strings.Socket, "AM4 (PGA 1331)")], "AMD Ryzen 7 5800X", "AuthenticAMD");
        Assert.Equal("AM4", package.Socket);
        Assert.Equal("AM4 / PGA1331", package.PackageDetail);
    }

    [Fact]
    public void TheAppsInfoCardsOpenTheirViews() => OnSta(() =>
    {
        var settings = Path.Combine(dir, "settings.json");
        // Points the settings file into the test folder so the main form loads and writes settings
        // there. The finally block clears the variable again even if the test fails.
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", settings);
        try
        {
            using var form = new RENDAREN.App.MainForm(UserSettings.Load());
            // Reading Handle creates the window handle before Register and Show are called.
            _ = form.Handle;
            RENDAREN.App.Program.Register(form);
            form.Show();
            Application.DoEvents();
            foreach (var (id, view) in new[] { ("info", nameof(SystemInfoView)), ("system-history", nameof(SystemHistoryView)) })
            {
                // Each tool id has to open a tab whose first control is the matching view, found
                // by type name.
                form.OpenTool(new ToolEntry(id, id, "system", "", "", ToolKind.Diagnostic, id));
                Assert.Equal(view, Find<TabControl>(form, "tabs").SelectedTab.Controls[0].GetType().Name);
            }
        }
        finally { Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null); }
    });
}
