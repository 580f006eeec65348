/*
 * Covers how snap-ins that cannot load are reported, both by the executable's diagnostic switch
 * run as a child process and in an opened console window. It also checks the property-change
 * handle registry, per-console script consent, and the bridge from IResultDataCompare to a
 * nullable comparison result. UI cases run through Ui.Run, and every file lives in a per-instance
 * temporary folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Interop;
using Xunit;

namespace RENDAREN.MMC.Tests;

public sealed class ComHostingTests : IDisposable
{
    static readonly Guid Services = new("58221C66-EA27-11CF-ADCF-00AA00A80033");
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mmc-com-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void DiagLoadSnapInReportsNotAvailableHere()
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "RENDAREN.MMC.exe"), report = Path.Combine(folder, "diag.txt");
        // The class id is written in braces (B format) and both paths are quoted so spaces
        // survive; the child writes its result to the report file.
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --diag-load-snapin {Services:B} \"{report}\"") { UseShellExecute = false })!;
        // The 60-second limit keeps a stuck child from hanging the run.
        Assert.True(process.WaitForExit(60000));
        Assert.Contains("not available", File.ReadAllText(report));
    }

    [Fact]
    public void OpeningAConsoleNamingComSnapInsShowsTheyAreNotAvailable() => Ui.Run(() =>
    {
        string path = Path.Combine(folder, "native.msc");
        using (var console = new MmcConsole())
        {
            var activeX = SnapInSession.Create(console, SnapInRegistry.BuiltIns.First(b => b.Clsid == BuiltInSnapIns.ActiveXClsid),
                MmcJobsTests.Stream(console, BuiltInSnapIns.ActiveXClsid, "Calendar", "{8E27C92B-1264-101C-8A2F-040224009C02}"));
            console.Add(activeX, null);
            // The Services entry is placed ahead of the console's own snap-in entries in the
            // written file.
            MscFileWriter.Write(path, console.ToFile() with { SnapIns = [new MscSnapInEntry(Services, "Services", [1], false, true, []), .. console.ToFile().SnapIns] });
        }
        using var form = new MainForm(null);
        form.OpenConsole(path);
        form.Show();
        var list = Descendants(form).OfType<ListView>().Single();
        var services = list.Items.Cast<ListViewItem>().Single(i => i.Text == "Services");
        // The second column of the Services row carries the reason it could not load.
        Assert.Contains("not available", services.SubItems[1].Text);

        var tree = Descendants(form).OfType<TreeView>().Single();
        // Nodes[0] is the console root, and Calendar is the ActiveX node under it; selecting it
        // puts its saved data string in the status bar.
        tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Calendar");
        var status = Descendants(form).OfType<StatusStrip>().Single().Items[0].Text;
        Assert.Contains("{8E27C92B-1264-101C-8A2F-040224009C02}", status);
    });

    [Fact]
    public void NotifyHandlesReachTheirSessionUntilReleased()
    {
        using var console = new MmcConsole();
        var session = SnapInSession.Create(console, SnapInRegistry.BuiltIns[0], null);
        List<IntPtr> sheet = [];
        // Passing the sheet list records the handle there, so ReleaseHandles(sheet) can free it;
        // the second handle is tied only to the session.
        IntPtr released = PropertyChangeNotifications.CreateHandle(console, session, session.ComponentData!, true, sheet);
        IntPtr kept = PropertyChangeNotifications.CreateHandle(console, session, session.ComponentData!, true);
        Assert.True(PropertyChangeNotifications.OnNotify(released, IntPtr.Zero));
        PropertyChangeNotifications.ReleaseHandles(sheet);
        Assert.False(PropertyChangeNotifications.OnNotify(released, IntPtr.Zero));
        Assert.True(PropertyChangeNotifications.OnNotify(kept, IntPtr.Zero));
        session.Destroy();
        // Destroying the session drops its remaining handles, so notifications stop and the
        // registry no longer resolves the handle.
        Assert.False(PropertyChangeNotifications.OnNotify(kept, IntPtr.Zero));
        Assert.False(PropertyChangeNotifications.Registry.TryGet(kept, out _));
    }

    [Fact]
    public void ControlScriptRunsOnlyTheApprovedTextOfThatConsole()
    {
        // Consent grants go to a file in this test's folder.
        ControlScript.ConsentFile = Path.Combine(folder, "consent.txt");
        string console = Path.Combine(folder, "a.msc");
        Assert.Equal(Strings.ControlScript_ExecutionRefusedThisScriptHasNotBeenApproved, ControlScript.Run(console, "$control", null).Output);
        ControlScript.GrantConsent(console, "$control");
        Assert.True(ControlScript.HasConsent(console, "$control"));
        // Consent is keyed on both the console path and the exact text: a longer script, another
        // console or no console at all each need their own grant, and null is a key of its own.
        Assert.False(ControlScript.HasConsent(console, "$control.Text"));
        Assert.False(ControlScript.HasConsent(Path.Combine(folder, "b.msc"), "$control"));
        Assert.False(ControlScript.HasConsent(null, "$control"));
        ControlScript.GrantConsent(null, "$control");
        Assert.True(ControlScript.HasConsent(null, "$control"));
        var result = ControlScript.Run(console, "$control", null);
        Assert.False(result.Succeeded);
        // With consent given, the run gets past the check and then fails here, reporting with the
        // could-not-run text.
        Assert.StartsWith(Strings.ControlScript_CouldNotRunTheScript, result.Output);
    }

    [Fact]
    public void ResultComparerCallsTheSnapInsCompare()
    {
        Assert.Null(SnapInResultComparer.TryCreate(new object()));
        using var comparer = SnapInResultComparer.TryCreate(new ByCookie())!;
        // Cookies 1 and 2 reach ByCookie, whose long comparison gives -1; swapped, they give 1.
        Assert.Equal(-1, comparer.Compare(0, 1, 2, column: 0));
        Assert.Equal(1, comparer.Compare(0, 2, 1, column: 0));
        // Column 7 arrives as pnResult's starting value, ByCookie returns an error code for it,
        // and the comparer turns that into null.
        Assert.Null(comparer.Compare(0, 1, 2, column: 7));
    }

    [ComVisible(true)]
    public sealed class ByCookie : IResultDataCompare
    {
        public int Compare(nint lUserParam, nint cookieA, nint cookieB, ref int pnResult)
        {
            // Rejecting any nonzero starting value lets the test see how a failed comparison is
            // reported.
            if (pnResult != 0) return unchecked((int)0x80070057);
            pnResult = ((long)cookieA).CompareTo((long)cookieB);
            return 0;
        }
    }

    /// <summary>
    /// Depth first, each control before its own descendants.
    /// </summary>
    static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));
}
