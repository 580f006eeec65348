/*
 * Builds the boot editor control, wires its events, and owns the reading of the store and the
 * switching between the left-hand views. A read runs off the UI thread and its snapshot becomes a
 * new BcdSession, whose Changed event drives the redraw through SessionChanged. SetSession decides
 * whether the firmware tab exists and calls ShowMode, which fills the preview, tree, details and
 * summary. The selection is one id, selectedId, shared by the preview, the path view and the tree;
 * null stands for the manager of the current mode. ApplyPalette copies the theme colours into
 * fields and rebuilds the icons.
 */
namespace RENDAREN.Boot;

using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The boot configuration editor: the boot menu, the firmware menu, the boot path and all entries on the left, and the
/// selected entry's settings, elements and findings beside them. Edits are pending until applied; the store is written
/// only by <see cref="ApplyAsync"/>, after a backup.
/// </summary>
public sealed partial class BootView : UserControl, IPaletteAware
{
    // Dark scroll bars for the tree and the element list.
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr window, string subAppName, string? subIdList);

    /// <summary>
    /// The two manager ids own the ordered lists that the commands edit; they are passed as owners
    /// to Move, RemoveFromList and SetBootSequence.
    /// </summary>
    private const string BootManagerId = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
    private const string FirmwareManagerId = "{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}";
    /// <summary>
    /// The element types pick those lists and the values that the preview, the element list and the
    /// commands read.
    /// </summary>
    private const uint DisplayOrderElement = 0x24000001;
    private const uint BootSequenceElement = 0x24000002;
    private const uint ToolsDisplayOrderElement = 0x24000010;
    private const uint OsDeviceElement = 0x21000001;
    private const uint ApplicationPathElement = 0x12000002;
    /// <summary>
    /// InheritElement holds the object list that FillElements and Inherited follow; Inherited skips
    /// it when listing values.
    /// </summary>
    private const uint InheritElement = 0x14000006;
    private const uint BootMenuPolicyElement = 0x250000C2;

    /// <summary>Supports the component and control designer.</summary>
    public BootView() : this(WmiBcdStore.IsElevated ? new WmiBcdStore("") : null) { }

    /// <summary>
    /// The fields are created here and arranged by the constructor, which overrides some of these
    /// Dock values.
    /// </summary>
    private readonly FlowLayoutPanel toolbar = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(10, 8, 10, 6) };
    private readonly Button refreshButton = ToolButton(Strings.View_Refresh, DockStyle.Left);
    private readonly RendarenTabControl modes = new() { Dock = DockStyle.Fill };
    private readonly TabPage menuPage = new(Strings.View_Menu);
    private readonly TabPage firmwarePage = new(Strings.View_Firmware);
    private readonly TabPage pathPage = new(Strings.View_Path);
    private readonly TabPage entriesPage = new(Strings.View_Entries);
    private readonly Button newButton = ToolButton(Strings.View_NewEntry, DockStyle.Left);
    private readonly Button backupButton = ToolButton(Strings.View_Backup + " ▾", DockStyle.Left);
    private readonly Button repairsButton = ToolButton(Strings.View_Repairs, DockStyle.Left);
    private readonly Button restartButton = ToolButton(Strings.View_Restart + " ▾", DockStyle.Left);
    private readonly Button errorButton = ToolButton(Strings.View_ErrorDetails, DockStyle.Left);
    /// <summary>
    /// Although created with Fill docking, the summary gets AutoSize and a maximum width in the
    /// constructor so it fits inside the flow toolbar.
    /// </summary>
    private readonly Label summary = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleRight, AutoEllipsis = true };
    /// <summary>
    /// Hidden until UpdatePending finds changes on a store that can be written.
    /// </summary>
    private readonly Panel pendingBar = new() { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(14, 8, 10, 8), Visible = false };
    private readonly Label pendingLabel = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly RendarenButton applyButton = new() { Text = Strings.Pending_Apply, AutoSize = true, Dock = DockStyle.Right, Accent = true };
    private readonly Button discardButton = ToolButton(Strings.Pending_Discard, DockStyle.Right);
    private readonly Button commandsButton = ToolButton(Strings.Pending_Commands, DockStyle.Right);
    private readonly Panel adminPanel = new() { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(40), AutoScroll = true };
    private readonly Label adminTitle = new() { Text = Strings.Admin_Title, AutoSize = true, Location = new System.Drawing.Point(40, 48) };
    private readonly Label adminText = new() { Text = Strings.Admin_Text, AutoSize = false, Location = new System.Drawing.Point(40, 92), Size = new System.Drawing.Size(620, 90) };
    private readonly RendarenToolbarButton elevateButton = new() { Text = Strings.Admin_Elevate, Accent = true };
    private readonly RendarenToolbarButton openFileButton = new() { Text = Strings.Menu_OpenDiagnostics };

    private readonly SplitContainer split = new() { Dock = DockStyle.Fill, SplitterWidth = 6, FixedPanel = FixedPanel.Panel2 };

    private readonly BootMenuPreview preview = new() { Dock = DockStyle.Fill };

    private readonly BootPathView pathView = new() { Dock = DockStyle.Fill };

    private readonly FlowLayoutPanel pathOptions = new() { Dock = DockStyle.Top, Height = 34, Padding = new Padding(22, 8, 10, 0), Visible = false, WrapContents = false };
    /// <summary>
    /// Next start is checked by default; only its Checked state is read, since the usual choice is
    /// its radio partner.
    /// </summary>
    private readonly RadioButton nextStartChoice = new() { Text = Strings.Path_ShowNext, AutoSize = true, Checked = true };
    private readonly RadioButton usualStartChoice = new() { Text = Strings.Path_ShowUsual, AutoSize = true, Margin = new Padding(14, 3, 3, 3) };

    /// <summary>
    /// Painted by DrawTreeNode, because of the owner-draw mode.
    /// </summary>
    private readonly TreeView tree = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false, FullRowSelect = true, ShowLines = false, ItemHeight = 26, DrawMode = TreeViewDrawMode.OwnerDrawAll };
    private readonly Panel header = new() { Dock = DockStyle.Top, Height = 64, Padding = new Padding(14, 10, 10, 0) };
    private readonly Label titleLabel = new() { AutoSize = false, Dock = DockStyle.Top, Height = 26, AutoEllipsis = true };
    private readonly Label kindLabel = new() { AutoSize = false, Dock = DockStyle.Top, Height = 22, AutoEllipsis = true };
    private readonly FlowLayoutPanel actions = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 2, 10, 4), WrapContents = true };
    private readonly RendarenFindingsPanel findings = new() { Dock = DockStyle.Top };
    private readonly RendarenTabControl details = new() { Dock = DockStyle.Fill };
    private readonly TabPage settingsPage = new(Strings.Tab_Settings);
    private readonly TabPage elementsPage = new(Strings.Tab_Elements);
    private readonly BootEditor editor = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Painted by DrawElement; MultiSelect lets Ctrl+C copy several rows at once.
    /// </summary>
    private readonly ListView elements = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, View = View.Details, HeaderStyle = ColumnHeaderStyle.None, FullRowSelect = true, OwnerDraw = true, MultiSelect = true };
    private readonly ContextMenuStrip menu = new();
    private readonly ContextMenuStrip backupMenu = new();
    private readonly ContextMenuStrip restartMenu = new();
    private readonly ContextMenuStrip openMenu = new();
    private readonly Button openButton = ToolButton(Strings.View_Open + " ▾", DockStyle.Left);

    /// <summary>How to run an administrative copy of this tool. The host decides — it knows how it was launched.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action OpenElevated { get; set; } = () =>
    {
        try
        {
            // The assembly's path with an .exe extension is started with the runas verb, which
            // asks for elevation.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.ChangeExtension(typeof(BootView).Assembly.Location, ".exe")) { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // The consent prompt was declined.
        { }
    };

    /// <summary>
    /// mode starts at Menu, the enum's first value.
    /// </summary>
    private Mode mode;
    /// <summary>
    /// Null makes SelectedEntry fall back to the manager of the current mode.
    /// </summary>
    private string? selectedId;
    /// <summary>
    /// Set while a snapshot file is shown; it turns CanEdit off and hides the pending bar.
    /// </summary>
    private string? loadedFrom;
    private Exception? lastError;
    /// <summary>
    /// Stops a second read from starting while one is still running.
    /// </summary>
    private bool reading;
    /// <summary>
    /// Keeps the tab handler from reacting to tab changes made in code.
    /// </summary>
    private bool switchingMode;
    /// <summary>
    /// Turns true once SetInitialSplit has placed the splitter.
    /// </summary>
    private bool splitPlaced;

    /// <param name="store">The store to show, or <see langword="null"/> for the running system.</param>
    public BootView(IBcdStore? store)
    {
        // The given store is both the live store and the one shown; null leads RefreshAsync to
        // show the administrator page.
        liveStore = this.store = store;
        Font = new System.Drawing.Font("Segoe UI", 9.5F);
        titleLabel.Font = new System.Drawing.Font(Font.FontFamily, 12.5F, System.Drawing.FontStyle.Bold);
        adminTitle.Font = new System.Drawing.Font(Font.FontFamily, 15F);

        toolbar.Controls.AddRange([refreshButton, openButton, newButton, backupButton, restartButton, repairsButton, errorButton, summary]);
        foreach (Control child in toolbar.Controls) child.Dock = DockStyle.None; // Flow controls are placed by the panel.
        summary.AutoSize = true;
        // The summary is capped at the toolbar's inner width, with a floor of 1; a maximum height
        // of 0 leaves the height free.
        toolbar.SizeChanged += (_, _) => summary.MaximumSize = new System.Drawing.Size(Math.Max(1, toolbar.ClientSize.Width - toolbar.Padding.Horizontal - summary.Margin.Horizontal), 0);
        errorButton.Visible = false;

        // Docking lays out the last added control first, so from the right edge come apply,
        // discard, then commands, with the label filling the rest.
        pendingBar.Controls.AddRange([pendingLabel, commandsButton, Gap(6, DockStyle.Right), discardButton, Gap(6, DockStyle.Right), applyButton]);

        var adminFlow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = System.Windows.Forms.Padding.Empty };
        adminFlow.Controls.AddRange([elevateButton, openFileButton]);
        // One column and three auto-sized rows: the title, the text and the two buttons.
        var adminContent = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 3 };
        adminContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var row = 0; row < 3; row++) adminContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        adminTitle.Dock = DockStyle.Top;
        adminTitle.Margin = new Padding(0, 0, 0, 12);
        adminText.AutoSize = true;
        adminText.Dock = DockStyle.Top;
        adminText.Margin = new Padding(0, 0, 0, 20);
        adminContent.Controls.Add(adminTitle, 0, 0);
        adminContent.Controls.Add(adminText, 0, 1);
        adminContent.Controls.Add(adminFlow, 0, 2);
        adminPanel.Controls.Add(adminContent);

        header.Controls.AddRange([kindLabel, titleLabel]);
        menuPage.Controls.Add(preview);
        pathPage.Controls.Add(pathView);
        pathPage.Controls.Add(pathOptions);
        pathOptions.Controls.AddRange([nextStartChoice, usualStartChoice]);
        entriesPage.Controls.Add(tree);
        // The tab order matches the Mode enum; SetSession removes the firmware tab or puts it back
        // at index 1.
        modes.TabPages.AddRange([menuPage, firmwarePage, pathPage, entriesPage]);

        split.Panel1.Controls.Add(modes);
        settingsPage.Controls.Add(editor);
        elementsPage.Controls.Add(elements);
        details.TabPages.AddRange([settingsPage, elementsPage]);
        split.Panel2.Controls.Add(details);
        // Dock order, bottom to top: technical details, findings, actions, then the header.
        split.Panel2.Controls.Add(findings);
        split.Panel2.Controls.Add(actions);
        split.Panel2.Controls.Add(header);
        // The toolbar and pending bar are added after split, so they dock first and split fills
        // the space left between them.
        Controls.Add(split);
        Controls.Add(adminPanel);
        Controls.Add(pendingBar);
        Controls.Add(toolbar);
        // One column, whose width the SizeChanged handler below keeps up to date.
        elements.Columns.Add("", 560);

        // After the discard prompt, a shown snapshot file is dropped and the view returns to the
        // live store before reading.
        refreshButton.Click += async (_, _) => { if (ConfirmDiscard()) { if (loadedFrom is not null) { loadedFrom = null; this.store = liveStore; } await RefreshAsync(); } };
        openButton.Click += (_, _) => { FillOpenMenu(); openMenu.Show(openButton, new System.Drawing.Point(0, openButton.Height)); };
        // A tab with no mode, or the mode already shown, is ignored.
        modes.SelectedIndexChanged += (_, _) => { if (!switchingMode) { var target = ModeOf(modes.SelectedTab); if (target is { } next && next != mode) ShowMode(next); } };
        pathView.NodeClicked += id => Select(id);
        // Only the next-start radio is watched, because changing between the two radios always
        // changes its Checked.
        nextStartChoice.CheckedChanged += (_, _) => FillPreview();
        pathView.ContextMenuStrip = menu;
        newButton.Click += (_, _) => NewEntry();
        backupButton.Click += (_, _) => { FillBackupMenu(); backupMenu.Show(backupButton, new System.Drawing.Point(0, backupButton.Height)); };
        restartButton.Click += (_, _) => { FillRestartMenu(); restartMenu.Show(restartButton, new System.Drawing.Point(0, restartButton.Height)); };
        errorButton.Click += (_, _) => { if (lastError is not null) RendarenErrorDialog.Show(FindForm(), Strings.Read_Title, Strings.Read_Failed, lastError); };
        applyButton.Permission = "boot.write";
        applyButton.Click += async (_, _) => await ApplyAsync();
        // Discarding goes through the session, whose Changed event redraws the view.
        discardButton.Click += (_, _) => session?.Discard();
        commandsButton.Click += (_, _) => ShowCommands();
        elevateButton.Click += (_, _) => OpenElevated();
        openFileButton.Click += (_, _) => OpenDiagnostics();
        preview.SelectionChanged += (_, _) => Select(preview.Selected);
        preview.MoveRequested += (id, index) => MoveTo(id, index);
        preview.ItemActivated += id =>
        {
            // Activating a menu entry makes it the default.
            if (mode == Mode.Menu && CanEdit && session!.Working.DisplayOrder.Any(i => BcdIds.Equal(i, id)))
                session.SetDefault(id);
        };
        preview.ContextMenuStrip = menu;
        tree.ContextMenuStrip = menu;
        // FillMenu rebuilds the items each time the menu opens.
        menu.Opening += (_, e) => e.Cancel = !FillMenu();
        tree.AfterSelect += (_, _) =>
        {
            if (tree.SelectedNode?.Tag is string id)
                Select(id);
        };
        // Select on right-click so the menu applies to the node under the pointer.
        tree.NodeMouseClick += (_, e) => { if (e.Button == MouseButtons.Right) tree.SelectedNode = e.Node; };
        tree.DrawNode += DrawTreeNode;
        tree.KeyDown += (_, e) =>
        {
            // Ctrl+C on the tree copies the selected entry's report.
            if (e?.Control == true && e.KeyCode == Keys.C && SelectedEntry is { } selected) { CopyText(Report(selected)); e.Handled = true; }
        };
        elements.DrawItem += DrawElement;
        // The column fills the list width less 4, but never narrower than 200.
        elements.SizeChanged += (_, _) => elements.Columns[0].Width = Math.Max(200, elements.ClientSize.Width - 4);
        elements.KeyDown += (_, e) =>
        {
            if (e?.Control == true && e.KeyCode == Keys.C)
            {
                // Section rows are skipped; each other row becomes its name and value joined by
                // two spaces.
                CopyText(string.Join(Environment.NewLine, elements.SelectedItems.Cast<ListViewItem>()
                    .Where(item => item.Tag as string != "section").Select(item => item.Text + "  " + item.SubItems[1].Text)));
                e.Handled = true;
            }
        };

        // A finding's action carries the finding in Tag, and its repair runs through Repair.
        findings.ActionClicked += shared =>
        {
            if (shared.Tag is BootFinding finding)
                Repair(finding);
        };
        repairsButton.Click += (_, _) => ShowRepairs();

        // The active theme is applied last, when every control exists.
        ApplyPalette(ThemeResolver.LoadActive());
    }

    private static RendarenButton ToolButton(string text, DockStyle dock = DockStyle.Left) => new() { Text = text, AutoSize = true, Dock = dock };

    /// <summary>
    /// An empty control used as a fixed-width gap between docked buttons.
    /// </summary>
    private static Control Gap(int width, DockStyle dock = DockStyle.Left) => new() { Dock = dock, Width = width };
    /// <summary>Whether pending changes or a restore are being written now.</summary>
    public bool IsApplying { get; private set; }

    /// <summary>Whether there are pending changes.</summary>
    public bool HasChanges => session?.HasChanges == true;

    /// <summary>The pending session, for tests and the main window's close prompt.</summary>
    internal BcdSession? Session => session;

    /// <summary>
    /// Editing needs a session, a store, no snapshot file and no write in progress.
    /// </summary>
    private bool CanEdit => session is not null && loadedFrom is null && store is not null && !IsApplying;

    /// <summary>
    /// With no selection, the manager entry of the current mode is shown.
    /// </summary>
    private BcdEntry? SelectedEntry => session?.Working.Find(selectedId ?? ManagerId);

    /// <summary>The manager of the mode on screen — what the details of the detached selection are about.</summary>
    private string ManagerId => mode == Mode.Firmware ? FirmwareManagerId : BootManagerId;

    // --- Drawing -----------------------------------------------------------

    // A violet rounded square with a white power mark and a short list beside it.
    public static System.Drawing.Bitmap CreateIcon(int size)
    {
        // The icon is drawn in a 64-unit space and scaled to size, so a 32-pixel icon is drawn at
        // half scale.
        var image = new System.Drawing.Bitmap(size, size);
        using var g = System.Drawing.Graphics.FromImage(image);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.ScaleTransform(size / 64f, size / 64f);
        using var base_ = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.Rectangle(0, 0, 64, 64), System.Drawing.Color.FromArgb(0x84, 0x68, 0xEE), System.Drawing.Color.FromArgb(0x46, 0x2C, 0xAA), 60f);
        using (var shape = new System.Drawing.Drawing2D.GraphicsPath())
        {
            // Four quarter arcs of diameter 20, one per corner, make a rounded square inset 2 from
            // each edge.
            shape.AddArc(2, 2, 20, 20, 180, 90);
            shape.AddArc(42, 2, 20, 20, 270, 90);
            shape.AddArc(42, 42, 20, 20, 0, 90);
            shape.AddArc(2, 42, 20, 20, 90, 90);
            shape.CloseFigure();
            g.FillPath(base_, shape);
        }
        using var mark = new System.Drawing.Pen(System.Drawing.Color.White, 5) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // An arc of 280 degrees starting at -50 leaves a gap at the top for the vertical stroke.
        g.DrawArc(mark, 13, 15, 26, 26, -50, 280);
        g.DrawLine(mark, 26, 10, 26, 26);
        using var rule = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(220, 255, 255, 255));
        // Three translucent rules to the right of the mark and a white bar along the bottom.
        g.FillRectangle(rule, 44, 18, 10, 4);
        g.FillRectangle(rule, 44, 28, 10, 4);
        g.FillRectangle(rule, 44, 38, 10, 4);
        g.FillRectangle(System.Drawing.Brushes.White, 12, 48, 42, 5);
        return image;
    }

    /// <inheritdoc />
    public void ApplyPalette(ThemePalette value)
    {
        // The palette is kept so that RebuildIcons can redraw the icons after a DPI change.
        palette = value;
        dark = value.IsDark;
        surface = value.Surface;
        raised = value.Raised;
        text = value.Text;
        muted = value.Muted;
        selection = value.Selection;
        border = value.Border;
        accent = value.Accent;

        BackColor = surface;
        ForeColor = text;
        toolbar.BackColor = raised;
        summary.ForeColor = muted;
        pendingBar.BackColor = raised;
        pendingLabel.ForeColor = text;
        foreach (var control in new Control[] { tree, elements, findings, split.Panel1, split.Panel2, header, actions, modes, details, adminPanel })
        {
            control.BackColor = surface;
            control.ForeColor = text;
        }
        foreach (var page in new Control[] { menuPage, firmwarePage, pathPage, entriesPage, settingsPage, elementsPage })
        {
            page.BackColor = surface;
            page.ForeColor = text;
        }
        titleLabel.ForeColor = text;
        kindLabel.ForeColor = muted;
        adminTitle.ForeColor = text;
        adminText.ForeColor = muted;
        split.BackColor = border; // The grip colour between the panels.

        // The icons are rebuilt in the new colours, and the path view receives the new list.
        preview.ApplyPalette(value);
        RebuildIcons();
        pathOptions.BackColor = surface;
        nextStartChoice.ForeColor = usualStartChoice.ForeColor = text;
        editor.ApplyPalette(value);
        findings.ForeColor = text;
        findings.LinkColor = accent;
        menu.BackColor = backupMenu.BackColor = restartMenu.BackColor = openMenu.BackColor = surface;
        menu.ForeColor = backupMenu.ForeColor = restartMenu.ForeColor = openMenu.ForeColor = text;
        // The scroll bars are themed too, so they match the page.
        foreach (var control in OperatingSystem.IsWindows() ? new Control[] { tree, elements } : [])
            if (control.IsHandleCreated) SetWindowTheme(control.Handle, dark ? "DarkMode_Explorer" : "Explorer", null);
            else control.HandleCreated += (_, _) => SetWindowTheme(control.Handle, dark ? "DarkMode_Explorer" : "Explorer", null);
        // The owner-drawn parts repaint to pick up the new colours.
        tree.Invalidate();
        elements.Invalidate();
        actions.Invalidate();
    }

    /// <summary>Whether the control is in the designer, so it does not read the store.</summary>
    private bool InDesigner => DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime;

    private void RebuildIcons()
    {
        // The old list is disposed only after the tree and path view hold the new one, so neither
        // draws from a disposed list.
        var old = tree.ImageList;
        // LogicalToDeviceUnits(20) is 20 at 96 DPI and 30 at 144 DPI.
        tree.ImageList = Icons.Create(palette, this.LogicalToDeviceUnits(20));
        pathView.ApplyPalette(palette, tree.ImageList);
        old?.Dispose();
    }

    // Mono's Control has no DPI change after the parent to override; the icons follow the handle instead.
    protected void OnDpiChangedAfterParent(EventArgs e)
    {
        RebuildIcons();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The icons are per device, so rebuild when the size is wrong.
        if (tree.ImageList?.ImageSize.Width != this.LogicalToDeviceUnits(20))
            RebuildIcons();
    }

    // --- Reading -----------------------------------------------------------

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // A view that was given a snapshot before load, or one in the designer, does not read;
        // otherwise the first read starts without being awaited.
        if (session is null && loadedFrom is null && !InDesigner)
            _ = RefreshAsync();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The admin text stays between 300 and 720 wide; at a control width of 640 it is 560.
        adminText.Width = Math.Max(300, Math.Min(720, Width - 80));
        // Tried on each resize until SetInitialSplit reports the splitter placed.
        if (!splitPlaced) splitPlaced = DpiLayout.SetInitialSplit(split, 0.56f, 300, 380);
    }

    /// <summary>Reads the store again, discarding pending changes. Never call before the user has confirmed that.</summary>
    private async Task RefreshAsync()
    {
        // Without a store there is nothing to read: the administrator page is shown instead.
        ShowAdmin(store is null && loadedFrom is null);
        // A call during a read does nothing, so two reads never overlap.
        if (store is null || reading)
            return;
        reading = true;
        refreshButton.Enabled = false;
        summary.Text = Strings.Read_Reading;
        var source = store; // A newly opened store must not be overwritten by a late read of this one.
        try
        {
            // The read goes through WMI and can take seconds, so it runs off the message loop.
            var snapshot = await Task.Run(source.Read);
            // A read for a store that has been replaced meanwhile is dropped, as is one that
            // finishes after disposal.
            if (IsDisposed || !ReferenceEquals(source, store))
                return;
            // The new session replaces any pending changes, which is why callers confirm the
            // discard first.
            SetSession(new BcdSession(snapshot));
            lastError = null;
            errorButton.Visible = false;
        }
        catch (Exception ex) when (ex is ManagementException or BcdStoreException or UnauthorizedAccessException or COMException or InvalidOperationException)
        {
            if (IsDisposed)
                return;
            // The error is kept for the error button, and the previous session stays on screen.
            lastError = ex;
            errorButton.Visible = true;
            summary.Text = Strings.Read_Failed;
        }
        finally
        {
            reading = false;
            if (!IsDisposed)
                refreshButton.Enabled = true;
        }
    }

    private void SetSession(BcdSession next)
    {
        // The old session's handler is removed so its changes no longer redraw this view.
        if (session is not null)
            session.Changed -= SessionChanged;
        session = next;
        session.Changed += SessionChanged;
        // A selection that does not exist in the new snapshot is dropped.
        if (session.Working.Find(selectedId) is null)
            selectedId = null;

        // Only a UEFI state has a firmware manager, so only then is there a firmware tab.
        var uefi = session.Working.FirmwareBootManager is not null;
        // Adding or removing a tab can move the tab selection; switchingMode keeps the handler
        // from acting on that.
        switchingMode = true;
        try
        {
            if (!uefi) modes.TabPages.Remove(firmwarePage);
            else if (!modes.TabPages.Contains(firmwarePage)) modes.TabPages.Insert(1, firmwarePage);
        }
        finally
        {
            switchingMode = false;
        }
        // The firmware view falls back to the menu when the new store is not UEFI.
        if (mode == Mode.Firmware && !uefi)
            mode = Mode.Menu;
        ShowMode(mode);
    }

    private void SessionChanged(object? sender, EventArgs e)
    {
        // gone is true only when this change removed the selected entry.
        var gone = selectedId is not null && session?.Working.Find(selectedId) is null;
        if (gone) selectedId = null;
        FillPreview();
        if (mode == Mode.Entries) FillTree();
        ShowSelection(gone); // A removed entry no longer has a form; otherwise this is a refresh of what was already built.
        UpdateSummary();
    }

    private void ShowAdmin(bool visible)
    {
        // firstShow is true when the split appears again after the admin page hid it.
        var firstShow = !visible && !split.Visible;
        adminPanel.Visible = visible;
        split.Visible = !visible;
        // Split fractions land only once the control has its real size; the splitter is not safely placed at load time.
        if (firstShow) { PerformLayout(); splitPlaced = DpiLayout.SetInitialSplit(split, 0.56f, 300, 380); }
        // These buttons need a store; open stays enabled so a snapshot can still be opened from
        // the admin page.
        foreach (var button in new[] { newButton, backupButton, restartButton }) button.Enabled = !visible;
        openButton.Enabled = true;
        // The summary explains the admin page only while it is shown.
        if (visible) summary.Text = Strings.Admin_Summary;
    }

    private void ShowMode(Mode next)
    {
        mode = next;
        var page = PageOf(mode);
        // The preview control is shared by the menu and firmware tabs and moves to whichever one
        // is in use.
        if ((mode == Mode.Menu || mode == Mode.Firmware) && preview.Parent != page)
            page.Controls.Add(preview);
        switchingMode = true;
        try
        {
            if (modes.TabPages.Contains(page) && modes.SelectedTab != page)
                modes.SelectedTab = page;
        }
        finally
        {
            switchingMode = false;
        }
        if (mode != Mode.Path)
            pathOptions.Visible = false;
        // Only keep the selection when it is on screen in this mode; otherwise start empty.
        if (selectedId is { } current && session?.Working.Find(current) is { } entry && (mode == Mode.Menu || mode == Mode.Firmware) && !InView(entry))
            selectedId = null;
        FillPreview();
        if (mode == Mode.Entries) FillTree();
        ShowSelection(rebuildEditor: true);
        UpdateSummary();
        (mode == Mode.Path ? (Control)pathView : mode == Mode.Entries ? tree : preview).Focus();
    }

    /// <summary>
    /// In the menu mode, entries in the tools order count as in view too; in the firmware mode only
    /// the firmware order does.
    /// </summary>
    private bool InView(BcdEntry entry) => mode == Mode.Firmware
        ? session!.Working.FirmwareOrder.Any(id => BcdIds.Equal(id, entry.Id))
        : session!.Working.DisplayOrder.Concat(session.Working.ToolsOrder).Any(id => BcdIds.Equal(id, entry.Id));

    private TabPage PageOf(Mode value) => value switch
    {
        Mode.Firmware => firmwarePage,
        Mode.Path => pathPage,
        Mode.Entries => entriesPage,
        _ => menuPage,
    };

    private Mode? ModeOf(TabPage page) => page == menuPage ? Mode.Menu
        : page == firmwarePage ? Mode.Firmware
        : page == pathPage ? Mode.Path
        : page == entriesPage ? Mode.Entries
        : null;

    /// <summary>Selects an entry wherever it is shown, without redrawing the other parts.</summary>
    private void Select(string? id)
    {
        // Selecting the same id again does nothing, but null always goes through, so clearing the
        // selection redraws.
        if (selectedId == id && id is not null)
            return;
        selectedId = id;
        preview.Selected = id;
        pathView.Selected = id;
        ShowSelection(rebuildEditor: true);
    }
}
