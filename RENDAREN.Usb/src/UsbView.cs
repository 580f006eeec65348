/*
 * Builds a WinForms panel that gets a UsbSnapshot in one of two ways: it reads the live topology
 * on a worker task, or it takes the snapshot from a loaded report. Show stores that snapshot and
 * rebuilds the summary line, the TreeView, the UsbDiagram and the history list. It then clears the
 * selection and applies any selection that was requested before data arrived. The tree, the
 * diagram and SelectDevice all pass through Select, which keeps both views and the details list in
 * step and decides whether the reset and vendor buttons appear. While fromFile is set, background
 * reads leave the shown report alone and port resets and event-log lookups are refused or skipped.
 */
using RENDAREN.UI.WinForms;

namespace RENDAREN.Usb;

/// <summary>
/// The USB view: the tree (or diagram) of controllers, hubs, ports and devices on the left, the selected
/// node's findings and details on the right, the devices Windows remembers on a history page. It shows
/// the live topology or a loaded <c>.cpsusb</c> report.
/// </summary>
public sealed class UsbView : UserControl
{
    /// <summary>
    /// The ImageList gets one 16x16 icon per DeviceKind in the constructor, keyed by the kind's
    /// ToString(). Add looks up icons by that same key, so the two must stay in agreement.
    /// </summary>
    readonly TreeView tree = new() { Dock = DockStyle.Fill, HideSelection = false, ImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit } };
    readonly UsbDiagram diagram = new() { Dock = DockStyle.Fill };
    readonly ListView details = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None };
    readonly ListView history = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    readonly Label summary = new() { Dock = DockStyle.Top, AutoSize = false, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };
    /// <summary>
    /// Toggling this box reruns Show on the current snapshot, so the tree and the diagram are both
    /// rebuilt with or without free-port entries.
    /// </summary>
    readonly CheckBox freePorts = new() { Text = Strings.View_FreePorts, AutoSize = true, Checked = true, Margin = new Padding(8, 6, 3, 3) };
    readonly Button refresh = new() { Text = Strings.View_Refresh, AutoSize = true };
    /// <summary>
    /// Hidden until Select finds a node for which UsbPortRecovery.Identify returns a target.
    /// </summary>
    readonly Button reset = new() { Text = Strings.PortReset_Title, AutoSize = true, Visible = false };
    /// <summary>
    /// Text and visibility are set by Select from VendorConfigurationLabel; the button stays hidden
    /// when that callback is unset or returns null.
    /// </summary>
    readonly Button vendor = new() { AutoSize = true, Visible = false };
    readonly SplitContainer split = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The snapshot last passed to Show. SelectDevice searches it, and TryExportDiagnostics
    /// captures it when no report is loaded.
    /// </summary>
    UsbSnapshot? snapshot;
    /// <summary>
    /// Non-null while a loaded report is shown. The pendingSelection field below holds ids that
    /// SelectDevice received before any snapshot existed.
    /// </summary>
    UsbDiagnostics? fromFile;
    (ushort Vid, ushort Pid, string? Serial)? pendingSelection;
    /// <summary>
    /// busy is true during a background read or a port reset, and CanClose reports it. syncing
    /// stops Select from re-entering itself when setting tree.SelectedNode or diagram.Selected
    /// raises their own selection events.
    /// </summary>
    bool busy, syncing;

    public UsbView()
    {
        var open = new Button { Text = Strings.Menu_OpenDiagnostics, AutoSize = true };
        var save = new Button { Text = Strings.Menu_SaveDiagnostics, AutoSize = true };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        bar.Controls.AddRange(new Control[] { refresh, open, save, freePorts, reset, vendor });
        var pages = new TabControl { Dock = DockStyle.Fill };
        pages.TabPages.Add(Page(Strings.View_List, tree));
        pages.TabPages.Add(Page(Strings.View_Graphic, diagram));
        pages.TabPages.Add(Page(Strings.View_History, history));
        split.Panel1.Controls.Add(pages);
        split.Panel2.Controls.Add(details);
        // WinForms lays out docking from the last added control backwards. So bar takes the top
        // edge first, summary sits below it and split fills the rest; reordering these Add calls
        // reorders the rows.
        Controls.Add(split);
        Controls.Add(summary);
        Controls.Add(bar);
        // The two unnamed columns hold label and value. The Copy All menu below reads SubItems[1],
        // so every details row must have two cells.
        details.Columns.Add("", 160);
        details.Columns.Add("", 420);
        history.Columns.Add(Strings.Detail_Device, 220);
        history.Columns.Add(Strings.Detail_LastRemoval, 140);
        history.Columns.Add(Strings.PortList_Port, 200);
        history.Columns.Add(Strings.Detail_InstancePath, 300);
        foreach (DeviceKind kind in Enum.GetValues(typeof(DeviceKind)))
        {
            var icon = new Bitmap(16, 16);
            // Each kind's glyph is drawn once into its own bitmap, in the window text colour on a
            // transparent background.
            using (var g = Graphics.FromImage(icon)) DeviceIcons.Draw(g, kind, new Rectangle(0, 0, 16, 16), SystemColors.WindowText, Color.Transparent);
            tree.ImageList.Images.Add(kind.ToString(), icon);
        }

        // A click asks for replaceFile, so a refresh the user requested explicitly drops a loaded
        // report. The automatic read in OnLoad does not.
        refresh.Click += (_, _) => LoadLive(replaceFile: true);
        open.Click += (_, _) => OpenFile();
        save.Click += (_, _) => SaveFile();
        freePorts.CheckedChanged += (_, _) => Show(snapshot);
        reset.Click += (_, _) => ResetPort();
        vendor.Click += (_, _) => { if (Selected is { } node) OpenVendorConfiguration?.Invoke(node); };
        // Selection from the tree and from the diagram both land in Select, which mirrors it into
        // the other view.
        tree.AfterSelect += (_, e) => Select(e.Node?.Tag as UsbNode);
        diagram.SelectionChanged += (_, _) => Select(diagram.Selected);
        var copy = new ContextMenuStrip();
        // Copies the tree node's text exactly as Add built it: port, name, speed and badges.
        copy.Items.Add(Strings.Menu_Copy, null, (_, _) => { if (tree.SelectedNode is { } n) Clipboard.SetText(n.Text); });
        copy.Items.Add(Strings.Menu_CopyInstancePath, null, (_, _) => { if (Selected?.InstanceId is { } id) Clipboard.SetText(id); });
        tree.ContextMenuStrip = copy;
        details.ContextMenuStrip = new ContextMenuStrip();
        // Joins every details row as label, tab, value, one row per line.
        details.ContextMenuStrip.Items.Add(Strings.Menu_CopyAll, null, (_, _) => Clipboard.SetText(string.Join(Environment.NewLine,
            details.Items.Cast<ListViewItem>().Select(i => i.Text + "\t" + i.SubItems[1].Text))));
    }

    /// <summary>Restarts the program elevated; true when this instance is about to close.</summary>
    public Func<bool>? RestartElevated { get; set; }

    /// <summary>The label of a vendor tool that configures the node, or null.</summary>
    public Func<UsbNode, string?>? VendorConfigurationLabel { get; set; }

    /// <summary>
    /// Called by the vendor button with the current Selected node.
    /// </summary>
    public Action<UsbNode>? OpenVendorConfiguration { get; set; }

    /// <summary>False while a read or a port reset is running.</summary>
    public bool CanClose => !busy;

    /// <summary>
    /// Set only by Select; ResetPort and the vendor button act on it.
    /// </summary>
    public UsbNode? Selected { get; private set; }

    public static Bitmap CreateIcon(int size) =>
        RENDAREN.UI.WinForms.DeviceIcons.Render("usb", size, Color.FromArgb(0x2B, 0x57, 0x9A), Color.Transparent);

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Puts the splitter at half the width but at least 200 px. At Width 300 it lands at 200;
        // at Width 1000 it lands at 500.
        split.SplitterDistance = Math.Max(200, Width / 2);
        // If ShowDiagnostics ran before the control loaded, no live read starts here.
        if (fromFile is null) LoadLive();
    }

    /// <summary>Shows a loaded report instead of the live topology.</summary>
    public void ShowDiagnostics(UsbDiagnostics diagnostics, string source)
    {
        // fromFile is set before Show so that Show words an empty report as Diagnostics_Empty, and
        // so that a live read still in flight discards its result.
        fromFile = diagnostics;
        Show(diagnostics.Snapshot);
        // Prefixes the source name and capture time onto the summary text that Show has just
        // built.
        summary.Text = string.Format(Strings.Summary_FromFile, source, diagnostics.Captured) + " · " + summary.Text;
    }

    /// <summary>Saves what is shown (the loaded report, else the live topology) as a .cpsusb file.</summary>
    public bool TryExportDiagnostics(string path)
    {
        try
        {
            (fromFile ?? UsbDiagnostics.Capture(snapshot ?? UsbTopology.ReadSnapshot())).Save(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors turn into false; any other exception reaches the caller.
            return false;
        }
    }

    /// <summary>Selects the device with these ids; null while nothing is loaded yet.</summary>
    public bool? SelectDevice(ushort vid, ushort pid, string? serial)
    {
        if (snapshot is null)
        {
            // Only the latest request is kept. Show applies it once a snapshot arrives, and the
            // null return tells the caller the answer is deferred.
            pendingSelection = (vid, pid, serial);
            return null;
        }
        // Takes the first device or hub under any controller whose VID and PID match. A null
        // serial matches any serial; otherwise serials are compared ignoring case.
        var node = snapshot.Controllers.SelectMany(c => c.DescendantsAndSelf()).FirstOrDefault(n =>
            n.Kind is UsbNodeKind.Device or UsbNodeKind.Hub && n.VendorId == vid && n.ProductId == pid &&
            (serial is null || string.Equals(n.SerialNumber, serial, StringComparison.OrdinalIgnoreCase)));
        if (node is not null) Select(node);
        return node is not null;
    }

    /// <summary>Reads the live topology; a report shown meanwhile stays unless the user asked to refresh.</summary>
    void LoadLive(bool replaceFile = false)
    {
        // A second call while a read or reset is running is dropped, not queued.
        if (busy) return;
        busy = true;
        refresh.Enabled = false;
        // ReadSnapshot runs on the thread pool. The continuation runs on the captured
        // synchronization context so it may touch controls, which means LoadLive must be called
        // from the UI thread.
        Task.Run(UsbTopology.ReadSnapshot).ContinueWith(task =>
        {
            // busy and the button are restored before the checks below, so a discarded or failed
            // read still re-enables refreshing.
            busy = false;
            refresh.Enabled = true;
            // A report loaded while the read was running keeps priority unless this read was an
            // explicit refresh.
            if (fromFile is not null && !replaceFile) return;
            if (task.Exception is { } error)
            {
                // The task's AggregateException wraps the real failure; the summary shows the
                // inner message.
                summary.Text = string.Format(Strings.View_ReadFailed, error.InnerException?.Message);
                return;
            }
            // Cleared before Show so the summary uses the live wording, such as
            // Summary_NoControllers.
            fromFile = null;
            Show(task.Result);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    void Show(UsbSnapshot? shown)
    {
        // The snapshot is stored even when it is null; in that case nothing on screen changes.
        snapshot = shown;
        if (shown is null) return;
        var nodes = shown.Controllers.SelectMany(c => c.DescendantsAndSelf()).ToList();
        var problems = nodes.Count(n => n.HasProblem);
        // Counts devices linked at a known speed no higher than High that still claim SuperSpeed
        // capability or bcdUSB 3.00 or higher. A device reporting UsbVersion 0x0310 but linked at
        // High speed is counted.
        var slower = nodes.Count(n => n.Kind == UsbNodeKind.Device && n.Speed is > UsbSpeed.Unknown and <= UsbSpeed.High &&
            (n.DeviceSuperSpeedCapable == true || n.UsbVersion >= 0x0300));
        // Without controllers, one message is chosen by mode. Otherwise the counts are joined with
        // " · ", and the problem, slower and history parts are left out when their count is zero.
        summary.Text = shown.Controllers.Count == 0
            ? (fromFile is null ? Strings.Summary_NoControllers : Strings.Diagnostics_Empty)
            : string.Join(" · ", new[]
            {
                string.Format(Strings.Summary_Counts, shown.Controllers.Count, nodes.Count(n => n.Kind == UsbNodeKind.Hub),
                    nodes.Count(n => n.Kind == UsbNodeKind.Device)),
                problems > 0 ? string.Format(Strings.Summary_Problems, problems) : null,
                slower > 0 ? string.Format(Strings.Summary_Slower, slower) : null,
                shown.History.Count > 0 ? string.Format(Strings.Summary_History, shown.History.Count) : null,
            }.Where(t => t is not null));

        // Updates are suspended while the whole tree is rebuilt and expanded, then shown in one
        // pass.
        tree.BeginUpdate();
        tree.Nodes.Clear();
        foreach (var controller in shown.Controllers) Add(tree.Nodes, controller);
        tree.ExpandAll();
        tree.EndUpdate();
        // The diagram uses the same free-port setting as the tree.
        diagram.ShowFreePorts = freePorts.Checked;
        diagram.Roots = shown.Controllers;

        history.BeginUpdate();
        history.Items.Clear();
        // Newest LastSeen first. The name falls back to the instance id, and a missing port shows
        // History_PortGone.
        foreach (var entry in shown.History.OrderByDescending(h => h.LastSeen))
        {
            history.Items.Add(new ListViewItem(new[]
            {
                entry.DisplayName ?? entry.InstanceId,
                entry.LastRemoval?.ToString("g") ?? Strings.History_NoRemoval,
                entry.Port is { } port ? string.Format(Strings.Port_On, port.Port, port.Parent?.Name) : Strings.History_PortGone,
                entry.InstanceId,
            }));
        }
        history.EndUpdate();
        // Nodes from the previous snapshot are gone, so the selection, the details and both
        // buttons are cleared before any pending selection is applied.
        Select(null);
        if (pendingSelection is { } pending)
        {
            // Cleared before calling SelectDevice, which now finds a snapshot and so does not
            // queue the request again.
            pendingSelection = null;
            SelectDevice(pending.Vid, pending.Pid, pending.Serial);
        }
    }

    void Add(TreeNodeCollection into, UsbNode node)
    {
        // With free ports hidden, a free-port node is skipped together with any children it has.
        if (!freePorts.Checked && node.Kind == UsbNodeKind.FreePort) return;
        var speed = node.Speed != UsbSpeed.Unknown ? " · " + UsbFindings.SpeedText(node.Speed) : "";
        var badges = string.Concat(UsbFindings.Badges(node, node.PortSupportsUsb3).Select(b => " [" + b.Text + "]"));
        // Free ports show only their number. Other nodes read "port: name · speed [badge]…"; for
        // example, a device on port 3 becomes "3: " followed by its name, speed text and each
        // badge in brackets.
        var text = node.Kind == UsbNodeKind.FreePort ? string.Format(Strings.Port_NumberFree, node.Port)
            : (node.Port is { } port ? $"{port}: " : "") + node.Name + speed + badges;
        var findings = UsbFindings.For(node);
        // The colour follows the worst finding: Problem is Firebrick, Notice is DarkOrange, then a
        // free port is grey and anything else uses normal text.
        var item = new TreeNode(text)
        {
            Tag = node,
            ImageKey = DeviceIcons.KindOf(node).ToString(),
            SelectedImageKey = DeviceIcons.KindOf(node).ToString(),
            ForeColor = findings.Any(f => f.Level == FindingLevel.Problem) ? Color.Firebrick
                : findings.Any(f => f.Level == FindingLevel.Notice) ? Color.DarkOrange
                : node.Kind == UsbNodeKind.FreePort ? SystemColors.GrayText : SystemColors.WindowText,
        };
        into.Add(item);
        foreach (var child in node.Children) Add(item.Nodes, child);
    }

    void Select(UsbNode? node)
    {
        // Setting tree.SelectedNode or diagram.Selected below raises their events, which call back
        // here; the flag turns those nested calls into no-ops.
        if (syncing) return;
        syncing = true;
        try
        {
            Selected = node;
            diagram.Selected = node;
            // Find can return null, for example for a free port that the tree is hiding; the tree
            // then has no selection.
            if (node is not null) tree.SelectedNode = Find(tree.Nodes, node);
            ShowDetails(node);
            // Uses the same check that ResetPort repeats before acting.
            reset.Visible = node is not null && UsbPortRecovery.Identify(node) is not null;
            var label = node is null ? null : VendorConfigurationLabel?.Invoke(node);
            vendor.Text = label ?? "";
            vendor.Visible = label is not null;
        }
        finally { syncing = false; }
    }

    /// <summary>
    /// Searches depth-first, matching by reference on Tag, so only nodes from the snapshot
    /// currently shown can be found.
    /// </summary>
    static TreeNode? Find(TreeNodeCollection nodes, UsbNode node)
    {
        foreach (TreeNode item in nodes)
        {
            if (ReferenceEquals(item.Tag, node)) return item;
            if (Find(item.Nodes, node) is { } found) return found;
        }
        return null;
    }

    void ShowDetails(UsbNode? node)
    {
        details.BeginUpdate();
        details.Items.Clear();
        if (node is not null)
        {
            foreach (var finding in UsbFindings.For(node))
            {
                // Any confidence other than Derived or Inferred is labelled Reported.
                var confidence = finding.Confidence switch
                {
                    FindingConfidence.Derived => Strings.Confidence_Derived,
                    FindingConfidence.Inferred => Strings.Confidence_Inferred,
                    _ => Strings.Confidence_Reported,
                };
                // Info findings get an information sign and all other levels get a warning sign.
                // When a Source is present, the text is expanded with confidence and source.
                details.Items.Add(new ListViewItem(new[] { finding.Level == FindingLevel.Info ? "ℹ" : "⚠",
                    finding.Source is { } source ? string.Format(Strings.Evidence_Line, finding.Text, confidence, source) : finding.Text })
                {
                    ForeColor = finding.Level == FindingLevel.Problem ? Color.Firebrick : finding.Level == FindingLevel.Notice ? Color.DarkOrange : SystemColors.WindowText,
                });
            }
            foreach (var (label, value) in Rows(node))
            {
                // Blank values are skipped, so Rows can yield null for anything unknown without
                // producing empty rows.
                if (!string.IsNullOrWhiteSpace(value)) details.Items.Add(new ListViewItem(new[] { label, value }));
            }
            // Event-log lines are added only for live data on Windows and for a node with an
            // instance id.
            if (fromFile is null && node.InstanceId is { } id && OperatingSystem.IsWindows()) AddEvents(id);
        }
        details.EndUpdate();
    }

    /// <summary>The device's Plug and Play history from the event log (Windows only).</summary>
    void AddEvents(string instanceId)
    {
        // Asks for up to 10 events. An error is shown as its own row, followed by whatever events
        // were returned.
        var events = UsbEvents.For(instanceId, 10, out var error);
        if (error is not null) details.Items.Add(new ListViewItem(new[] { Strings.Detail_Log, error }));
        foreach (var item in events) details.Items.Add(new ListViewItem(new[] { Strings.Detail_Events, $"{item.Time:g}  {item.Text}" }));
    }

    /// <summary>
    /// Yields label and value pairs in display order, with null values for unknown data.
    /// </summary>
    static IEnumerable<(string, string?)> Rows(UsbNode node)
    {
        // null stays null, so a row with an unknown yes/no value is dropped.
        static string? YesNo(bool? value) => value is { } v ? (v ? Strings.Yes : Strings.No) : null;
        // The type falls back from HalfName to HubKind to the kind's name.
        yield return (Strings.Detail_Type, node.HalfName ?? node.HubKind ?? node.Kind.ToString());
        yield return (Strings.Detail_Description, node.Description);
        yield return (Strings.Detail_BusName, node.BusReportedName);
        yield return (Strings.Detail_Manufacturer, node.Manufacturer);
        // The id rows and the two name lookups appear only when both VID and PID are known. For
        // example, VID 0x00AB and PID 0x0010 print as "VID 00AB · PID 0010".
        if (node.VendorId is { } vid && node.ProductId is { } pid)
        {
            yield return (Strings.Detail_Device, $"VID {vid:X4} · PID {pid:X4}");
            yield return (Strings.Detail_ListVendor, UsbIds.VendorName(vid));
            yield return (Strings.Detail_ListProduct, UsbIds.ProductName(vid, pid));
        }
        yield return (Strings.Detail_SerialNumber, node.SerialNumber);
        yield return (Strings.Detail_Speed, node.Speed != UsbSpeed.Unknown ? UsbFindings.SpeedText(node.Speed) : null);
        yield return (Strings.Detail_UsbVersion, node.UsbVersion is { } usb ? UsbFindings.VersionText(usb) : null);
        yield return (Strings.Detail_DeviceVersion, node.DeviceRevision is { } rev ? UsbFindings.VersionText(rev) : null);
        yield return (Strings.Detail_SuperSpeed, YesNo(node.DeviceSuperSpeedCapable));
        yield return (Strings.Detail_SuperSpeedPlus, YesNo(node.DeviceSuperSpeedPlusCapable));
        yield return (Strings.Detail_PortSupports, node.PortSupportsUsb3 is { } usb3 ? (usb3 ? "USB 3" : "USB 2") : null);
        yield return (Strings.Detail_Connector, node.TypeC == true ? "USB-C" : null);
        yield return (Strings.Detail_Accessible, YesNo(node.UserConnectable));
        // The companion's parent name falls back to this node's own parent name.
        yield return (Strings.Detail_Companion, node.CompanionPort is { } cp ? string.Format(Strings.Detail_CompanionValue, cp, node.Companion?.Parent?.Name ?? node.Parent?.Name) : null);
        yield return (Strings.Detail_OtherHalf, node.OtherHalf?.Name);
        yield return (Strings.Detail_HubPorts, node.PortCount?.ToString());
        yield return (Strings.Detail_PowerDemand, node.MaxPowerMilliamps is { } ma ? $"{ma} mA" : null);
        yield return (Strings.Detail_PowerSupply, node.SelfPowered is { } self ? (self ? Strings.Detail_SelfPowered : Strings.Detail_BusPowered) : null);
        yield return (Strings.Detail_Capabilities, string.Join(", ", UsbFindings.Badges(node, node.PortSupportsUsb3).Select(b => b.Evidence)));
        yield return (Strings.Detail_Location, node.Location is { } where ? (where.IsUnset ? Strings.Location_Unset : where.PositionText) : null);
        // Only devices get the built-in row, which lists the evidence or says that none was found.
        if (node.Kind is UsbNodeKind.Device or UsbNodeKind.MultiTransDevice)
            yield return (Strings.Detail_BuiltIn, node.IsInternal ? string.Join("; ", node.InternalEvidence) : Strings.Detail_NoInternal);
        yield return (Strings.Detail_DeviceClass, node.DeviceClass);
        yield return (Strings.Detail_Service, node.Service);
        yield return (Strings.Detail_Driver, node.DriverVersion);
        yield return (Strings.Detail_Provider, node.DriverProvider);
        yield return (Strings.Detail_Date, node.DriverDate?.ToString("d"));
        // Problem code 0 is hidden.
        yield return (Strings.Detail_ProblemCode, node.ProblemCode != 0 ? node.ProblemCode.ToString() : null);
        yield return (Strings.Detail_FirstInstalled, node.FirstInstalled?.ToString("g"));
        yield return (Strings.Detail_LastArrival, node.LastArrival?.ToString("g"));
        yield return (Strings.Detail_InstancePath, node.InstanceId);
        yield return (Strings.Detail_LocationPath, node.LocationPath);
        // Adds one row for each device previously seen on this node.
        foreach (var previous in node.PreviousDevices)
            yield return (Strings.Detail_Previous, string.Format(Strings.Detail_PreviousRemoved, previous.DisplayName,
                previous.LastRemoval?.ToString("g") ?? Strings.History_NoRemoval));
    }

    void OpenFile()
    {
        using var dialog = new OpenFileDialog { Filter = Strings.Diagnostics_Filter, Title = Strings.Diagnostics_OpenTitle };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The report is shown under its file name only, not the full path.
            ShowDiagnostics(UsbDiagnostics.Load(dialog.FileName), Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException or FormatException)
        {
            // Only the listed I/O, access and format errors become a message box; other exceptions
            // propagate.
            RendarenMessageBox.Show(this, ex.Message, Strings.Diagnostics_OpenTitle);
        }
    }

    void SaveFile()
    {
        using var dialog = new SaveFileDialog { Filter = Strings.Diagnostics_Filter, Title = Strings.Diagnostics_SaveTitle, DefaultExt = UsbDiagnostics.Extension };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The outcome of the save is reported in the summary line instead of a dialog.
        summary.Text = TryExportDiagnostics(dialog.FileName)
            ? string.Format(Strings.Diagnostics_Saved, dialog.FileName)
            : string.Format(Strings.View_ReadFailed, dialog.FileName);
    }

    /// <summary>Power-cycles the selected port that reports overcurrent, through the hub driver.</summary>
    void ResetPort()
    {
        // Repeats the check from Select, so the action does nothing without a resolvable target.
        if (Selected is not { } node || UsbPortRecovery.Identify(node) is not { } target) return;
        if (fromFile is not null)
        {
            // A loaded report has no live hardware to reset.
            RendarenMessageBox.Show(this, Strings.PortReset_Offline, Strings.PortReset_Title);
            return;
        }
        if (RendarenMessageBox.Show(this, string.Format(Strings.PortReset_Confirm, target.Port, node.Parent?.Name), Strings.PortReset_Title,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        IUsbPortRecoveryBackend backend = new UsbPortRecoveryBackend();
        // When the process is not elevated, a callback is set and the user agrees, a successful
        // restart ends here. If the user declines or the restart returns false, the reset is still
        // attempted without elevation.
        if (!backend.IsAdministrator && RestartElevated is { } restart &&
            RendarenMessageBox.Show(this, Strings.PortReset_Elevate, Strings.PortReset_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes &&
            restart())
        {
            return;
        }
        // The reset runs synchronously on the UI thread; busy makes CanClose false in the
        // meantime.
        busy = true;
        summary.Text = Strings.PortReset_Working;
        try
        {
            UsbPortRecovery.Reset(target, backend);
            summary.Text = Strings.PortReset_Submitted;
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException or IOException)
        {
            RendarenErrorDialog.Show(this, Strings.PortReset_Title, string.Format(Strings.PortReset_Failed, ex.Message), ex);
        }
        finally { busy = false; }
        // Re-reads the topology so the tree shows the port's new state; fromFile is known to be
        // null at this point.
        LoadLive();
    }

    static TabPage Page(string text, Control content)
    {
        var page = new TabPage(text);
        page.Controls.Add(content);
        return page;
    }
}
