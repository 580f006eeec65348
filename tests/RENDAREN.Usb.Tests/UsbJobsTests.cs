/*
 * Tests the USB module. WriteSnapshot builds a small device tree, saves it in the diagnostics file
 * format, and most tests load it back before checking the tree, diagram, details and history list
 * of UsbView, as well as the findings, badges and port reset targets of the loaded nodes. Port
 * reset runs against the Hub class, the CLI test starts the built executable under mono, and the
 * export test round-trips a file and rejects altered copies. Each test gets its own temporary
 * folder, deleted in Dispose, and UI tests run through Sta on an STA thread.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDAREN.Usb.Tests;

public sealed class UsbJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into its own fresh folder.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "usb-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>A USB4 controller whose root hub has a bus-powered USB 2 hub (with a SuperSpeed stick running at
    /// high speed), an overcurrent port and a free USB 3 port paired with the hub's port; one remembered device.</summary>
    string WriteSnapshot()
    {
        // The controller's PciPath ends in the same ACPI entry as the host router's path below.
        // The findings test expects the controller to be reported as part of that host.
        var controller = new UsbNode
        {
            Kind = UsbNodeKind.Controller, Name = "Intel USB 3.20 xHCI", InstanceId = @"PCI\VEN_8086&DEV_7AE0\3&11",
            PciPath = [@"PCI\VEN_8086&DEV_7AE0\3&11 [USBXHCI]", @"ACPI\PNP0A08\0 [pci]"],
        };
        var root = new UsbNode { Kind = UsbNodeKind.RootHub, Name = "USB Root Hub (USB 3.0)", InstanceId = @"USB\ROOT_HUB30\4&1", PortCount = 4, LocationPath = "PCIROOT(0)#PCI(1400)#USBROOT(0)" };
        var hub = new UsbNode
        {
            Kind = UsbNodeKind.Hub, Name = "Generic USB Hub", InstanceId = @"USB\VID_05E3&PID_0610\5&2", VendorId = 0x05E3, ProductId = 0x0610,
            Port = 1, Status = UsbConnectionStatus.Connected, Speed = UsbSpeed.High, HubKind = "USB 2", PortCount = 2,
            RawConfiguration = "0902190001010080" + "32", LocationPath = "PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(1)",
        };
        var stick = new UsbNode
        {
            Kind = UsbNodeKind.Device, Name = "SanDisk Extreme", BusReportedName = "Extreme", InstanceId = @"USB\VID_0781&PID_5581\4C530001", VendorId = 0x0781, ProductId = 0x5581,
            Port = 1, Status = UsbConnectionStatus.Connected, Speed = UsbSpeed.High, UsbVersion = 0x0320, DeviceSuperSpeedCapable = true,
            RawConfiguration = "09022C00010100" + "80E1",
        };
        stick.Add(new UsbNode { Kind = UsbNodeKind.Function, Name = "USB Mass Storage Device", Service = "USBSTOR", InstanceId = @"USBSTOR\DISK\1" });
        hub.Add(stick);
        hub.Add(new UsbNode { Kind = UsbNodeKind.FreePort, Port = 2, Status = UsbConnectionStatus.NoDevice });
        root.Add(hub);
        root.Add(new UsbNode { Kind = UsbNodeKind.FreePort, Port = 3, Status = UsbConnectionStatus.Overcurrent });
        // Free port 4 supports USB 3 and names port 1, where the hub sits, as its companion. After
        // loading this becomes a Companion link, and the findings report the socket as in use.
        root.Add(new UsbNode { Kind = UsbNodeKind.FreePort, Port = 4, Status = UsbConnectionStatus.NoDevice, CompanionPort = 1, PortSupportsUsb3 = true });
        controller.Add(root);
        var host = UsbTunnelHost.Create("USB4 Host Router", [@"PCI\VEN_8086&DEV_9A1B\3&11 [Usb4HostRouter]", @"ACPI\PNP0A08\0 [pci]"]);
        // The location ends in USB(1)#USB(2), which is port 2 of the hub on root port 1. Loading
        // attaches this entry to the hub's free port 2, and the history list names that port.
        var history = new UsbHistoryEntry { InstanceId = @"USB\VID_046D&PID_C52B\6&1", Name = "USB Receiver", LocationPath = "PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(1)#USB(2)", LastRemoval = new DateTime(2026, 1, 2) };
        var path = Path.Combine(folder, "machine" + UsbDiagnostics.Extension);
        // Capture wraps the snapshot and Save writes it to disk. Tests then Load from the path, so
        // every check sees the saved and reloaded form.
        UsbDiagnostics.Capture(new UsbSnapshot([controller], [host]) { History = [history] }).Save(path);
        return path;
    }

    /// <summary>
    /// Runs test on an STA thread. Unlike a plain rethrow, ExceptionDispatchInfo rethrows the
    /// original exception with its stack trace, so assertion failures surface unchanged.
    /// </summary>
    static void Sta(Action test)
    {
        Exception? failure = null;
        var thread = new Thread(() => { try { test(); } catch (Exception e) { failure = e; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    static IEnumerable<T> All<T>(Control control) => Descendants(control).OfType<T>();

    /// <summary>
    /// Pre-order walk of all nested controls, root excluded.
    /// </summary>
    static IEnumerable<Control> Descendants(Control control) => control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>
    /// Flattens a tree view pre-order, each node before its children.
    /// </summary>
    static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => Nodes(n.Nodes).Prepend(n));

    /// <summary>
    /// Checks the names and speeds in the tree, the summary label, that unchecking the only check
    /// box hides free ports, and that the history list (the list view with four columns) names the
    /// resolved port. The hub is shown under the name from the vendor lookup rather than the name
    /// in the snapshot.
    /// </summary>
    [Fact]
    public void OpeningASnapshotShowsControllersHubsPortsAndDevicesWithSpeedsAndNames() => Sta(() =>
    {
        using var view = new UsbView();
        view.ShowDiagnostics(UsbDiagnostics.Load(WriteSnapshot()), "machine.cpsusb");
        var tree = All<TreeView>(view).Single();
        var texts = Nodes(tree.Nodes).Select(n => n.Text).ToList();
        Assert.Equal("Intel USB 3.20 xHCI", tree.Nodes[0].Text);
        Assert.Equal("USB Root Hub (USB 3.0) [USB4]", tree.Nodes[0].Nodes[0].Text);
        Assert.Contains("1: Genesys Logic Hub · High Speed (480 Mbit/s)", texts); // named from usb.ids
        Assert.Contains("1: SanDisk Extreme · High Speed (480 Mbit/s) [SS]", texts);
        Assert.Contains("Port 2 (free)", texts);
        Assert.StartsWith("From machine.cpsusb", All<Label>(view).Single().Text);
        // For this snapshot the expected summary counts one hub, so the root hub is not among the
        // hubs; it also counts one node with problems and the slowed stick.
        Assert.Contains("1 controllers, 1 hubs, 1 devices · 1 with problems · 1 slower than they could be", All<Label>(view).Single().Text);

        All<CheckBox>(view).Single().Checked = false;
        Assert.DoesNotContain(Nodes(tree.Nodes), n => n.Text.Contains("(free)"));
        var history = All<ListView>(view).Single(l => l.Columns.Count == 4);
        Assert.Equal(["USB Receiver", "Port 2 on Genesys Logic Hub"], new[] { history.Items[0].Text, history.Items[0].SubItems[2].Text });
    });

    [Fact]
    public void FindingsNameSlowLinksPowerBudgetsOvercurrentCompanionsAndTunnels()
    {
        var diagnostics = UsbDiagnostics.Load(WriteSnapshot());
        var controller = diagnostics.Controllers[0];
        var root = controller.Children[0];
        var hub = root.Children[0];
        // Joins every finding of a node as "Level: Text", one per line, so single findings can be
        // checked with Equal and several with Contains.
        string Texts(UsbNode node) => string.Join("\n", UsbFindings.For(node).Select(f => f.Level + ": " + f.Text));

        Assert.Contains("Notice: Runs at High Speed (480 Mbit/s) because the hub Genesys Logic Hub is a USB 2 hub.", Texts(hub.Children[0]));
        // Bus-powered USB 2 hub: 100 mA itself plus the stick's 450 mA is over the 500 mA budget.
        Assert.Contains("Notice: Bus power: 550 mA declared (hub 100 mA) exceeds the 500 mA of a USB 2 connection, SanDisk Extreme 450 mA.", Texts(hub));
        // Equal rather than Contains means the overcurrent port has exactly this one finding.
        Assert.Equal("Problem: The port reports overcurrent.", Texts(root.Children[1]));
        Assert.Equal("Info: The socket is in use through its companion port 1: Genesys Logic Hub.", Texts(root.Children[2]));
        Assert.Contains("Info: Part of the USB4 host USB4 Host Router.", Texts(controller));
        Assert.Equal(["USB4"], UsbFindings.Badges(root).Select(b => b.Text));
        // Identify gives the root hub's instance id and port 3 for the overcurrent port, and null
        // for the free port 4, which has no fault.
        Assert.Equal(new UsbPortTarget(@"USB\ROOT_HUB30\4&1", 3), UsbPortRecovery.Identify(root.Children[1]));
        Assert.Null(UsbPortRecovery.Identify(root.Children[2]));
    }

    /// <summary>
    /// A hub plugged into a hub keeps the Hub kind after save and load. A history location ending
    /// in USB(2) directly under the root hub resolves to the root's free port 2, as the very same
    /// object.
    /// </summary>
    [Fact]
    public void AHubOnAHubStaysAHubAndADeviceSeenOnARootPortFindsThatPort()
    {
        var controller = new UsbNode { Kind = UsbNodeKind.Controller, Name = "xHCI", InstanceId = @"PCI\VEN_8086&DEV_7AE0\3&11" };
        var root = new UsbNode { Kind = UsbNodeKind.RootHub, Name = "USB Root Hub", InstanceId = @"USB\ROOT_HUB30\4&1", PortCount = 2, LocationPath = "PCIROOT(0)#USBROOT(0)" };
        var hub = new UsbNode { Kind = UsbNodeKind.Hub, Name = "Hub", InstanceId = @"USB\VID_05E3&PID_0610\5&2", Port = 1, Status = UsbConnectionStatus.Connected, PortCount = 1 };
        hub.Add(new UsbNode { Kind = UsbNodeKind.Hub, Name = "Inner hub", InstanceId = @"USB\VID_05E3&PID_0610\6&3", Port = 1, Status = UsbConnectionStatus.Connected, PortCount = 1 });
        root.Add(hub);
        root.Add(new UsbNode { Kind = UsbNodeKind.FreePort, Port = 2, Status = UsbConnectionStatus.NoDevice });
        controller.Add(root);
        var history = new UsbHistoryEntry { InstanceId = @"USB\VID_046D&PID_C52B\6&1", Name = "USB Receiver", LocationPath = "PCIROOT(0)#USBROOT(0)#USB(2)" };
        var path = Path.Combine(folder, "nested" + UsbDiagnostics.Extension);
        UsbDiagnostics.Capture(new UsbSnapshot([controller], []) { History = [history] }).Save(path);

        var loaded = UsbDiagnostics.Load(path);
        var loadedRoot = loaded.Controllers[0].Children[0];
        Assert.Equal(UsbNodeKind.Hub, loadedRoot.Children[0].Children[0].Kind);
        Assert.Same(loadedRoot.Children[1], loaded.History![0].Port);
    }

    /// <summary>
    /// Acts as both backend and session: OpenHub returns itself, every port reports the same
    /// status, and Cycle records the port and returns the given error code.
    /// </summary>
    sealed class Hub(bool admin, UsbConnectionStatus status, uint error) : IUsbPortRecoveryBackend, IUsbPortRecoverySession
    {
        public List<int> Cycled { get; } = [];
        public bool IsAdministrator => admin;
        public IUsbPortRecoverySession OpenHub(string instanceId) => this;
        public int? PortCount => 4;
        public UsbConnectionStatus? ReadStatus(int port) => status;
        public uint Cycle(int port) { Cycled.Add(port); return error; }
        public void Dispose() { }
    }

    [Fact]
    public void PortResetNeedsAdminAStillFaultyPortAndReportsTheHubsError()
    {
        var target = new UsbPortTarget(@"USB\ROOT_HUB30\4&1", 3);
        // A caller without administrator rights is refused before anything else.
        Assert.Throws<UnauthorizedAccessException>(() => UsbPortRecovery.Reset(target, new Hub(false, UsbConnectionStatus.Overcurrent, 0)));
        var healed = new Hub(true, UsbConnectionStatus.NoDevice, 0);
        Assert.Throws<InvalidOperationException>(() => UsbPortRecovery.Reset(target, healed));
        // A port that no longer reports a fault is refused, and Cycled stays empty, so the status
        // is read before any cycling.
        Assert.Empty(healed.Cycled);
        Assert.Contains("error 31", Assert.Throws<InvalidOperationException>(() => UsbPortRecovery.Reset(target, new Hub(true, UsbConnectionStatus.Overcurrent, 31))).Message);
        var faulty = new Hub(true, UsbConnectionStatus.Overcurrent, 0);
        UsbPortRecovery.Reset(target, faulty);
        // On success only port 3 is cycled, and only once.
        Assert.Equal([3], faulty.Cycled);
    }

    [Fact]
    public void TheDiagramDrawsTheTreeAndItsSelectionDrivesTheDetails() => Sta(() =>
    {
        using var view = new UsbView { Size = new Size(1200, 700) };
        view.ShowDiagnostics(UsbDiagnostics.Load(WriteSnapshot()), "machine.cpsusb");
        var diagram = All<UsbDiagram>(view).Single();
        // Controller, root hub, hub, stick and three free ports; the stick's function is not a box.
        Assert.Equal(7, diagram.Boxes.Count);
        // The stick is drawn one level deeper than its hub, 266 pixels further right.
        Assert.Equal(diagram.Boxes.Single(b => b.Node.Kind == UsbNodeKind.Hub).Box.Left + 266, diagram.Boxes.Single(b => b.Node.Name == "SanDisk Extreme").Box.Left);
        // OnPaint is called through reflection on an offscreen bitmap, so the drawing code runs
        // without the control being shown.
        using (var bitmap = new Bitmap(800, 400))
        using (var g = Graphics.FromImage(bitmap))
            typeof(Control).GetMethod("OnPaint", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(diagram, [new PaintEventArgs(g, new Rectangle(0, 0, 800, 400))]);

        var stick = diagram.Boxes.Single(b => b.Node.Name == "SanDisk Extreme").Node;
        // Selecting in the diagram selects the matching tree node and fills the details list,
        // which is the list view with two columns.
        diagram.SelectTerminalNode(stick);
        Assert.Equal("1: SanDisk Extreme · High Speed (480 Mbit/s) [SS]", All<TreeView>(view).Single().SelectedNode.Text);
        var details = All<ListView>(view).Single(l => l.Columns.Count == 2).Items.Cast<ListViewItem>().Select(i => i.Text + "=" + i.SubItems[1].Text).ToList();
        Assert.Contains("Serial number=4C530001", details);
        // The lookup gives a product name that differs from the bus-reported name in the snapshot,
        // and the details show it as its own row.
        Assert.Contains("Product (usb.ids)=Ultra", details);
        // SelectDevice matches vendor id, product id and serial number; a different serial finds
        // nothing.
        Assert.True(view.SelectDevice(0x0781, 0x5581, "4C530001"));
        Assert.False(view.SelectDevice(0x0781, 0x5581, "OTHER"));

        All<CheckBox>(view).Single().Checked = false;
        Assert.Equal(4, diagram.Boxes.Count);
    });

    /// <summary>
    /// Runs the built executable under mono with --cli topology. The text output starts with the
    /// machine name. The JSON output holds the snapshot under "data", with Format set to the
    /// module's format name, and that object saved alone loads back as a snapshot.
    /// </summary>
    [Fact]
    public void CliTopologyWritesTheTreeAsTextAndTheSnapshotAsJson()
    {
        static string Run(string arguments)
        {
            var start = new System.Diagnostics.ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "RENDAREN.Usb.exe")}\" --cli topology {arguments}")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var process = System.Diagnostics.Process.Start(start)!;
            // Standard output is read to its end before WaitForExit, so a full pipe buffer cannot
            // block the child while the parent waits.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
            return output;
        }
        var text = Run("");
        var json = Run("--format json");

        Assert.StartsWith(Environment.MachineName + " · ", text);
        using var document = JsonDocument.Parse(json);
        var data = document.RootElement.GetProperty("data");
        Assert.Equal("RENDAREN.Usb", data.GetProperty("Format").GetString());
        var file = Path.Combine(folder, "cli.cpsusb");
        File.WriteAllText(file, data.GetRawText());
        Assert.Equal(Environment.MachineName, UsbDiagnostics.Load(file).Computer);
    }

    [Fact]
    public void ExportAndReimportKeepTheTreeAndRejectOtherFiles() => Sta(() =>
    {
        using var view = new UsbView();
        view.ShowDiagnostics(UsbDiagnostics.Load(WriteSnapshot()), "machine.cpsusb");
        var exported = Path.Combine(folder, "again.cpsusb");
        // Exporting to the folder path fails and returns false instead of throwing.
        Assert.True(view.TryExportDiagnostics(exported));
        Assert.False(view.TryExportDiagnostics(folder));

        var again = UsbDiagnostics.Load(exported);
        var nodes = again.Controllers.SelectMany(c => c.DescendantsAndSelf()).ToList();
        // Reloaded nodes come back in pre-order: the stick's function before the hub's free port,
        // and the root's two free ports last.
        Assert.Equal([UsbNodeKind.Controller, UsbNodeKind.RootHub, UsbNodeKind.Hub, UsbNodeKind.Device, UsbNodeKind.Function, UsbNodeKind.FreePort, UsbNodeKind.FreePort, UsbNodeKind.FreePort], nodes.Select(n => n.Kind));
        var root = again.Controllers[0].Children[0];
        // The companion is restored as a reference to the hub object itself, not as a copy.
        Assert.Same(root.Children[0], root.Children[2].Companion);
        Assert.Equal("USB Receiver", Assert.Single(root.Children[0].Children[1].PreviousDevices).Name);
        // The stick's maximum power is 450 mA, the figure the findings test also reports.
        Assert.Equal(again.Controllers[0].Children[0].Children[0].Children[0].MaxPowerMilliamps, 450);

        var other = Path.Combine(folder, "other.cpsusb");
        // A file whose format name was changed is rejected with InvalidDataException, and so is
        // one whose controller was relabelled as a hub.
        File.WriteAllText(other, File.ReadAllText(exported).Replace("\"RENDAREN.Usb\"", "\"Other\""));
        Assert.Throws<InvalidDataException>(() => UsbDiagnostics.Load(other));
        File.WriteAllText(other, File.ReadAllText(exported).Replace("\"Kind\": \"Controller\"", "\"Kind\": \"Hub\""));
        Assert.Throws<InvalidDataException>(() => UsbDiagnostics.Load(other));
    });
}
