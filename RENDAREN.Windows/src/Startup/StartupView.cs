/*
 * Lists the startup entries for a set of locations in a WinForms control. The user can enable,
 * disable or remove them, browse their recorded change history, and compare them with extra
 * autostarts found by an autorunsc scan. LoadAsync reads the inventory, running processes and
 * boot-delay data off the UI thread, then feeds history observation, application grouping and
 * analysis; Fill rebuilds the main grid from that cached state. Three grids share one content
 * panel and only one shows at a time, and Selected and SelectedEntries return nothing while the
 * history or autorunsc grid is visible. The loading, changing and presenting flags keep loads,
 * changes and row rebuilds from overlapping, and a timer refreshes only the runtime column once
 * the first load has finished.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RENDAREN.ExternalTools;
using RENDAREN.SDK;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using RENDAREN.Windows.Interop;

namespace RENDAREN.Windows.Startup;

public sealed class StartupView : UserControl, IPaletteAware
{
    /// <summary>
    /// Main grid of startup entries. Full-row multi-selection supports batch enable and disable,
    /// and each row's Tag holds the StartupEntry it shows, which Selected and SelectedEntries read
    /// back.
    /// </summary>
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = true, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        BorderStyle = BorderStyle.None, Name = "startupItems" };
    /// <summary>
    /// The constructor later turns WrapContents on, so the many toolbar items wrap onto extra lines
    /// in narrow windows.
    /// </summary>
    private readonly FlowLayoutPanel toolbar = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4), WrapContents = false };
    /// <summary>
    /// Enable, disable and remove start disabled; UpdateButtons sets them from the current
    /// selection after every load, fill and change.
    /// </summary>
    private readonly RendarenButton enable = new RendarenToolbarButton { Text = RENDAREN.Windows.Strings.Startup_Enable, AutoSize = true, Enabled = false };
    private readonly RendarenButton disable = new RendarenToolbarButton { Text = RENDAREN.Windows.Strings.Startup_Disable, AutoSize = true, Enabled = false };
    private readonly RendarenButton remove = new RendarenToolbarButton { Text = RENDAREN.Windows.Strings.Startup_Remove, AutoSize = true, Enabled = false };
    private readonly RendarenButton refresh = new RendarenToolbarButton { Text = RENDAREN.Windows.Strings.Startup_Refresh, AutoSize = true };
    /// <summary>
    /// Opens the same context menu as a right-click, anchored under the button, when FillMenu has
    /// something to show.
    /// </summary>
    private readonly RendarenButton actions = new RendarenToolbarButton { Text = RENDAREN.Windows.Strings.Startup_Actions, AutoSize = true, Enabled = false };
    private readonly RendarenButton historyButton = new RendarenToolbarButton { Text = RENDAREN.Windows.Strings.Startup_History, AutoSize = true };
    private readonly RendarenButton autorunscButton = new RendarenToolbarButton { Text = RENDAREN.Windows.Strings.Startup_Autorunsc_Button, AutoSize = true };
    /// <summary>
    /// UpdateButtons enables this only when the selected entry's application groups more than one
    /// entry.
    /// </summary>
    private readonly RendarenButton selectApplication = new RendarenToolbarButton { Text = RENDAREN.Windows.Strings.Startup_SelectApplication, AutoSize = true, Enabled = false, Name = "selectStartupApplication" };
    /// <summary>
    /// When checked, Fill sorts by application name and id before display name, so the entries of
    /// one application sit next to each other.
    /// </summary>
    private readonly CheckBox groupApplications = new() { Text = RENDAREN.Windows.Strings.Startup_GroupApplications, AutoSize = true, Checked = true, Name = "groupStartupApplications", Padding = new Padding(4, 5, 0, 0) };
    private readonly Label performanceInfo = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), Name = "startupPerformanceInfo" };
    private readonly LinkLabel settings = new() { Text = RENDAREN.Windows.Strings.Startup_OpenSettings, AutoSize = true, Padding = new Padding(8, 7, 0, 0) };
    private readonly Label summary = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6, 4, 6, 4) };
    /// <summary>
    /// Only StartupLocations.System gets the real performance reader, the default history file and
    /// the autorunsc scan.
    /// </summary>
    private readonly StartupLocations locations;
    private readonly ContextMenuStrip menu = new();
    /// <summary>
    /// The constructor replaces the docking, autosize and maximum size set here once the panel
    /// moves into the details tab.
    /// </summary>
    private readonly FlowLayoutPanel insight = new() { Dock = DockStyle.Bottom, AutoSize = true, AutoScroll = true,
        MaximumSize = new Size(0, 220), FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12),
        Visible = false };
    private readonly Panel content = new() { Dock = DockStyle.Fill };
    private readonly Label historyIntro = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), Text = RENDAREN.Windows.Strings.Startup_HistoryIntro, Visible = false };
    /// <summary>
    /// Shows one row per StartupObservation, with the observation in the row Tag, so a double-click
    /// can jump to the matching entry.
    /// </summary>
    private readonly DataGridView historyGrid = new() { Name = "startupHistory", Dock = DockStyle.Fill, ReadOnly = true,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        BorderStyle = BorderStyle.None, Visible = false };
    private readonly DataGridView autorunscGrid = new() { Name = "autorunscEntries", Dock = DockStyle.Fill, ReadOnly = true,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        BorderStyle = BorderStyle.None, Visible = false };
    /// <summary>
    /// Non-null while an autorunsc scan runs; ToggleAutorunscAsync uses it both as a busy flag and
    /// as the handle for cancelling that scan.
    /// </summary>
    private CancellationTokenSource? autorunscOperation;
    /// <summary>
    /// Non-null while a signature inspection runs; sigcheckTargetKey holds the inspected entry's
    /// key, so moving the selection to another entry cancels the inspection.
    /// </summary>
    private CancellationTokenSource? sigcheckOperation;
    private string? sigcheckTargetKey;
    private readonly RendarenTabControl objectDetails = new() { Dock = DockStyle.Bottom, Height = 275, Visible = false, Name = "startupObjectDetails" };
    private readonly RendarenResultTable signatureResults = new() { Dock = DockStyle.Fill, Name = "startupSignatureResults" };
    private readonly Label signatureStatus = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
    /// <summary>
    /// Cache of inspection results by entry key, with the path each result was taken for; LoadAsync
    /// empties it and PresentSignature clears it once it holds 64 items.
    /// </summary>
    private readonly Dictionary<string, (string Path, DiagnosticData Data)> signatures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The key-and-path string the signature tab currently reflects; UpdateDetails clears or
    /// reloads the tab only when this changes.
    /// </summary>
    private string? displayedSignature;
    private readonly RendarenButton inspectSignature = new RendarenToolbarButton { Text = RENDAREN.Windows.Strings.Startup_Sigcheck_Action, AutoSize = true };
    /// <summary>
    /// Extra autostarts left after filtering and deduplication; reportedAutostarts keeps the
    /// scanner's raw count for the summary.
    /// </summary>
    private IReadOnlyList<AutorunscEntry> additionalAutostarts = [];
    private int reportedAutostarts;
    private readonly StartupHistory history;
    private readonly System.Windows.Forms.Timer runtimeTimer = new() { Interval = 5000 };
    private StartupProcesses? processes;
    /// <summary>
    /// Prevents a timer tick from starting a second process read while one is still running.
    /// </summary>
    private bool runtimeRefreshing;
    private IReadOnlyDictionary<string, IReadOnlyList<StartupFinding>> analysis = new Dictionary<string, IReadOnlyList<StartupFinding>>();
    private IReadOnlyList<StartupObservation> recentChanges = [];
    /// <summary>
    /// Keys changed by this view since the last load; LoadAsync passes them to history.Observe so
    /// those changes are attributed here, then clears the set.
    /// </summary>
    private readonly HashSet<string> rendarenChangeKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps every entry key to its application. Fill indexes it directly, so it is rebuilt in the
    /// same step that replaces entries.
    /// </summary>
    private IReadOnlyDictionary<string, StartupApplication> applications = new Dictionary<string, StartupApplication>();
    private StartupPerformance performance = new([], null);
    private readonly Func<StartupPerformance> readPerformance;
    /// <summary>
    /// Set while rows or selection are being rebuilt in code, so selection handlers, Fill and
    /// UpdateDetails skip the intermediate states.
    /// </summary>
    private bool presenting;
    private readonly TextBox search = new() { Name = "startupSearch", Width = 190, PlaceholderText = RENDAREN.Windows.Strings.Startup_Search };
    private readonly CheckBox findings = new() { AutoSize = true, Text = RENDAREN.Windows.Strings.Startup_Findings, Name = "startupFindingsOnly", Padding = new Padding(4, 5, 0, 0) };
    /// <summary>
    /// Set while Change applies a batch; it blocks loads, runtime refreshes, inspections and
    /// further changes until the batch ends.
    /// </summary>
    private bool changing;
    private Color muted = ThemePalette.Light.Muted;

    /// <summary>
    /// Uses the system locations with the default history file and the real performance reader.
    /// </summary>
    public StartupView() : this(StartupLocations.System, null, null)
    {
    }

    public StartupView(StartupLocations locations, StartupHistory? history = null,
        Func<StartupPerformance>? readPerformance = null)
    {
        this.locations = locations;
        // Only the system view reads boot-delay data; any other location set gets an empty result
        // with no error, so its duration column shows the not-recorded text.
        this.readPerformance = readPerformance ?? (locations == StartupLocations.System
            ? StartupPerformance.Read : () => new StartupPerformance([], null));
        // An environment variable can redirect the system history file; otherwise it lives under
        // local application data. Other location sets pass a null path.
        this.history = history ?? new StartupHistory(
            locations == StartupLocations.System
                ? Environment.GetEnvironmentVariable("RENDAREN_STARTUP_HISTORY_PATH")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "RENDAREN", "startup-history.json")
                : null);
        grid.Columns.AddRange(
            Column("name", RENDAREN.Windows.Strings.Startup_ColumnName, 180),
            Column("application", RENDAREN.Windows.Strings.Startup_ColumnApplication, 170),
            Column("state", RENDAREN.Windows.Strings.Startup_ColumnState, 110),
            Column("scope", RENDAREN.Windows.Strings.Startup_ColumnScope, 135),
            Column("runtime", RENDAREN.Windows.Strings.Startup_ColumnRuntime, 180),
            Column("duration", RENDAREN.Windows.Strings.Startup_ColumnDuration, 160),
            Column("finding", RENDAREN.Windows.Strings.Startup_ColumnFinding, 190),
            Column("publisher", RENDAREN.Windows.Strings.Startup_ColumnPublisher, 160),
            Column("signature", RENDAREN.Windows.Strings.Startup_ColumnSignature, 150),
            Column("source", RENDAREN.Windows.Strings.Startup_ColumnSource, 170),
            Column("file", RENDAREN.Windows.Strings.Startup_ColumnFile, 80),
            Column("command", RENDAREN.Windows.Strings.Startup_ColumnCommand, 420));
        // Duration cells hold seconds as a double, for example 2340 ms becomes 2.34 and shows as
        // "2.3 s". A null cell, meaning no performance match, shows the not-recorded text.
        grid.Columns["duration"]!.DefaultCellStyle.Format = "0.0' s'";
        grid.Columns["duration"]!.DefaultCellStyle.NullValue = RENDAREN.Windows.Strings.Startup_NotRecorded;
        toolbar.WrapContents = true;
        toolbar.Controls.AddRange([enable, disable, remove, actions, selectApplication, refresh, historyButton,
            autorunscButton, settings, search, findings, groupApplications]);
        historyGrid.Columns.AddRange(
            Column("observed", RENDAREN.Windows.Strings.Startup_ObservedAt, 140), Column("name", RENDAREN.Windows.Strings.Startup_ColumnName, 180),
            Column("change", RENDAREN.Windows.Strings.Startup_Change, 140), Column("before", RENDAREN.Windows.Strings.Startup_Before, 240),
            Column("after", RENDAREN.Windows.Strings.Startup_After, 240), Column("origin", RENDAREN.Windows.Strings.Startup_Origin, 150));
        autorunscGrid.Columns.AddRange(
            Column("name", RENDAREN.Windows.Strings.Startup_ColumnName, 180), Column("category", RENDAREN.Windows.Strings.Startup_Autorunsc_ColumnCategory, 160),
            Column("location", RENDAREN.Windows.Strings.Startup_Autorunsc_ColumnLocation, 380), Column("profile", RENDAREN.Windows.Strings.Startup_Autorunsc_ColumnProfile, 150),
            Column("enabled", RENDAREN.Windows.Strings.Startup_Autorunsc_ColumnEnabled, 110), Column("publisher", RENDAREN.Windows.Strings.Startup_ColumnPublisher, 180),
            Column("path", RENDAREN.Windows.Strings.Startup_ColumnFile, 320), Column("command", RENDAREN.Windows.Strings.Startup_ColumnCommand, 400));
        // Docking lays out controls from the end of the collection backward, so performanceInfo
        // and historyIntro claim the top first and the three fill grids share what is left.
        content.Controls.Add(grid);
        content.Controls.Add(historyGrid);
        content.Controls.Add(autorunscGrid);
        content.Controls.Add(historyIntro);
        content.Controls.Add(performanceInfo);
        Controls.Add(content);
        // The panel fills its tab instead of autosizing, so the tab's height limits it rather than
        // the panel's own maximum size.
        insight.Dock = DockStyle.Fill;
        insight.AutoSize = false;
        insight.MaximumSize = Size.Empty;
        var insightTab = new TabPage(RENDAREN.Windows.Strings.Startup_DetailsTab);
        insightTab.Controls.Add(insight);
        var signatureTab = new TabPage(RENDAREN.Windows.Strings.Startup_SignatureTab);
        signatureTab.Controls.Add(signatureResults);
        signatureTab.Controls.Add(signatureStatus);
        // The tab's inspect button acts only on the single selected entry; UpdateButtons keeps it
        // disabled otherwise.
        inspectSignature.Click += async (_, _) => { if (Selected is { } entry) await InspectSignatureAsync(entry); };
        var signatureActions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        signatureActions.Controls.Add(inspectSignature);
        signatureTab.Controls.Add(signatureActions);
        objectDetails.TabPages.AddRange([insightTab, signatureTab]);
        Controls.Add(objectDetails);
        // The details pane takes half the client height, clamped between 220 and 320 logical
        // units. For example, a client 800 pixels tall at 96 DPI gives 400, clamped to 320.
        SizeChanged += (_, _) => objectDetails.Height = Math.Clamp(ClientSize.Height / 2, this.LogicalToDeviceUnits(220), this.LogicalToDeviceUnits(320));
        Controls.Add(summary);
        Controls.Add(toolbar);
        // Lets the two info labels wrap at the content width less 20, but never narrower than 200.
        content.SizeChanged += (_, _) => historyIntro.MaximumSize = performanceInfo.MaximumSize
            = new Size(Math.Max(200, content.ClientSize.Width - 20), 0);
        // Ignored while presenting. Otherwise it cancels a running inspection when the selection
        // leaves the inspected entry, then refreshes buttons and details.
        grid.SelectionChanged += (_, _) => { if (!presenting) { if (sigcheckOperation is not null && Selected?.Key != sigcheckTargetKey) sigcheckOperation.Cancel(); UpdateButtons(); UpdateDetails(); } };
        // Regrouping refills with the current key, so the selection survives the reorder.
        groupApplications.CheckedChanged += (_, _) => Fill(Selected?.Key);
        selectApplication.Click += (_, _) => SelectApplication();
        historyButton.Click += (_, _) => ShowHistory(!historyGrid.Visible);
        autorunscButton.Click += async (_, _) => await ToggleAutorunscAsync();
        // Select leaves history mode and clears the filters, so the double-clicked entry can be
        // found in the main grid.
        historyGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && historyGrid.Rows[e.RowIndex].Tag is StartupObservation observation) Select(observation.Key); };
        grid.ContextMenuStrip = menu;
        // A right-click on an already selected row keeps the multi-selection; on any other row it
        // selects just that row. A click outside the cells clears the selection, so FillMenu
        // returns false and no menu opens.
        grid.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
            {
                var hit = grid.HitTest(e.X, e.Y);
                if (hit.RowIndex >= 0 && hit.ColumnIndex >= 0)
                {
                    if (!grid.Rows[hit.RowIndex].Selected) grid.ClearSelection();
                    grid.CurrentCell = grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
                    grid.Rows[hit.RowIndex].Selected = true;
                }
                else { grid.ClearSelection(); grid.CurrentCell = null; }
            }
        };
        // Rebuilds the menu on every opening and cancels it when FillMenu finds nothing to act on.
        menu.Opening += (_, e) => e.Cancel = !FillMenu();
        // A double-click on the signature cell of a single selection opens the certificate viewer,
        // or file properties when there is no certificate.
        grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != "signature") return;
            if (SelectedEntries.Count != 1) return;
            if (Selected?.HasCertificate == true) ShowCertificate();
            else if (Selected?.TargetExists == true) ShowFileProperties();
        };
        actions.Click += (_, _) =>
        {
            if (FillMenu()) menu.Show(actions, new Point(0, actions.Height));
        };
        // Search filters whichever grid is showing: the autorunsc extras or the main entries.
        search.TextChanged += (_, _) => { if (autorunscGrid.Visible) FillAdditionalAutostarts(); else Fill(Selected?.Key); };
        GridCopy.Attach(autorunscGrid);
        autorunscGrid.SelectionChanged += (_, _) => UpdateButtons();
        findings.CheckedChanged += (_, _) => Fill(Selected?.Key);
        enable.Click += (_, _) => Change(StartupChange.Enable);
        disable.Click += (_, _) => Change(StartupChange.Disable);
        remove.Click += (_, _) => Change(StartupChange.Remove);
        // Hiding the autorunsc grid first makes the toggle start a fresh scan instead of only
        // switching back to the main grid.
        refresh.Click += async (_, _) =>
        {
            if (autorunscGrid.Visible) { ShowAutorunsc(false); await ToggleAutorunscAsync(); }
            else await LoadAsync();
        };
        settings.LinkClicked += (_, _) =>
        {
            try
            {
                // Opens the Windows Settings startup apps page through the shell; failures appear
                // in the summary line.
                Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
                summary.Text = exception.Message;
            }
        };
        runtimeTimer.Tick += async (_, _) => await RefreshRuntimeAsync();
        // The first load runs once a window handle exists, and the timer starts only after it, so
        // runtime refreshes never come before the inventory.
        HandleCreated += async (_, _) =>
        {
            await LoadAsync();
            if (!IsDisposed) runtimeTimer.Start();
        };
    }

    public IReadOnlyList<StartupEntry> Entries => entries;
    /// <summary>
    /// Prefers the current row when it is selected, otherwise the first entry in SelectedRows
    /// order. It is null while the history or autorunsc grid is showing.
    /// </summary>
    public StartupEntry? Selected => historyGrid.Visible || autorunscGrid.Visible ? null : grid.CurrentRow
        is { Selected: true, Tag: StartupEntry entry } ? entry
        : grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<StartupEntry>().FirstOrDefault();
    /// <summary>
    /// Sorted by row index, so batch dialogs list entries in grid order.
    /// </summary>
    public IReadOnlyList<StartupEntry> SelectedEntries => historyGrid.Visible || autorunscGrid.Visible ? [] : grid.SelectedRows.Cast<DataGridViewRow>()
        .OrderBy(r => r.Index).Select(r => r.Tag).OfType<StartupEntry>().ToArray();
    public StartupPerformance Performance => performance;
    public IReadOnlyDictionary<string, IReadOnlyList<StartupFinding>> Findings => analysis;
    public bool IsLoading => loading;
    private IReadOnlyList<StartupEntry> entries = [];
    /// <summary>
    /// Records the key, leaves history mode, and clears the search and findings filters so the row
    /// cannot be filtered out. Returns null while a load runs, because LoadAsync applies the
    /// selection when it finishes; otherwise returns whether the row was found.
    /// </summary>
    public bool? Select(string key)
    {
        pendingSelection = key;
        ShowHistory(false);
        search.Clear();
        findings.Checked = false;
        return loading ? null : SelectPending();
    }
    /// <summary>
    /// Consumed once by SelectPending, whether or not the row is found.
    /// </summary>
    private string? pendingSelection;
    private bool loading;
    /// <summary>
    /// Returns at once while loading or changing, so a load requested during a change is dropped;
    /// Change reloads itself once the batch ends.
    /// </summary>
    public async Task LoadAsync()
    {
        if (loading || changing) return;
        loading = true;
        // Files may have changed since the last load, so running inspections are cancelled and
        // cached signature results are discarded.
        sigcheckOperation?.Cancel();
        signatures.Clear();
        displayedSignature = null;
        refresh.Enabled = false;
        UpdateButtons();
        summary.Text = RENDAREN.Windows.Strings.Startup_Loading;
        // The key is taken before the grid is refilled, so Fill can restore the current row
        // afterwards.
        var keep = Selected?.Key;
        try
        {
            var warnings = new List<string>();
            // Reads all inputs on a worker thread. A Win32Exception from the process read leaves
            // processes null, so the runtime column shows unknown instead of failing the load.
            var result = await Task.Run(() =>
            {
                var inventory = StartupInventory.Read(locations, true, warnings);
                StartupProcesses? observed = null;
                try { observed = StartupProcesses.Read(); }
                catch (Win32Exception) { }
                return (inventory, Processes: observed, Performance: readPerformance());
            });
            // The control may have been disposed during the await, and its controls must not be
            // touched then.
            if (IsDisposed) return;
            entries = result.inventory;
            processes = result.Processes;
            performance = result.Performance;
            applications = StartupApplications.Group(entries);
            readWarnings = warnings;
            // Package data counts as complete only when the read produced no warnings. The keys
            // changed by this view are passed in so those observations are marked as its own.
            recentChanges = history.Observe(entries, packagesComplete: warnings.Count == 0, changedKeysByRendaren: rendarenChangeKeys);
            rendarenChangeKeys.Clear();
            analysis = StartupAnalysis.Analyze(entries, recentChanges);
            performanceInfo.Text = performance.Error is null ? RENDAREN.Windows.Strings.Startup_PerformanceIntro : RENDAREN.Windows.Strings.Startup_PerformanceUnavailable;
            // Keeps the raw performance error available to accessibility tools while the visible
            // text stays generic.
            performanceInfo.AccessibleDescription = performance.Error;
            // History is filled before the main grid, so the history button count is current when
            // the entries appear.
            FillHistory();
            Fill(keep);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            if (!IsDisposed) summary.Text = RENDAREN.Windows.Strings.Startup_ReadFailed + " " + exception.Message;
        }
        finally
        {
            // loading is cleared before SelectPending, so a selection requested during the load is
            // applied now against the new rows.
            loading = false;
            if (!IsDisposed)
            {
                refresh.Enabled = true;
                SelectPending();
                UpdateButtons();
                UpdateDetails();
            }
        }
    }
    private IReadOnlyList<string> readWarnings = [];

    /// <summary>
    /// Applies the palette to every owned control, then runs Recolor, because the muted color of
    /// disabled state cells comes from the palette.
    /// </summary>
    public void ApplyPalette(ThemePalette palette)
    {
        var surface = palette.Surface;
        var text = palette.Text;
        var selection = palette.Selection;
        var border = palette.Border;
        var header = palette.Header;
        muted = palette.Muted;
        BackColor = toolbar.BackColor = summary.BackColor = surface;
        ForeColor = toolbar.ForeColor = summary.ForeColor = text;
        insight.BackColor = content.BackColor = historyIntro.BackColor = performanceInfo.BackColor
            = search.BackColor = menu.BackColor = surface;
        insight.ForeColor = historyIntro.ForeColor = search.ForeColor = menu.ForeColor = text;
        performanceInfo.ForeColor = muted;
        settings.LinkColor = settings.ActiveLinkColor = palette.Accent;
        // Header visual styles are turned off; otherwise WinForms ignores the custom header
        // colors.
        foreach (var table in new[] { grid, historyGrid, autorunscGrid })
        {
            table.BackgroundColor = table.DefaultCellStyle.BackColor = surface;
            table.DefaultCellStyle.ForeColor = text;
            table.DefaultCellStyle.SelectionBackColor = selection;
            table.DefaultCellStyle.SelectionForeColor = text;
            table.GridColor = border;
            table.EnableHeadersVisualStyles = false;
            table.ColumnHeadersDefaultCellStyle.BackColor = header;
            table.ColumnHeadersDefaultCellStyle.ForeColor = text;
        }
        PaletteControls.Apply(grid, palette);
        PaletteControls.Apply(autorunscGrid, palette);
        PaletteControls.Apply(groupApplications, palette);
        PaletteControls.Apply(findings, palette);
        PaletteControls.Apply(objectDetails, palette);
        signatureResults.ApplyPalette(palette);
        signatureStatus.ForeColor = palette.Muted;
        foreach (var button in new[] { enable, disable, remove, actions, selectApplication, refresh, historyButton, autorunscButton })
        {
            PaletteControls.Apply(button, palette);
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = surface;
            button.ForeColor = text;
            button.FlatAppearance.BorderColor = border;
        }
        Recolor();
    }

    /// <summary>
    /// Selects the row whose entry key matches the pending key and makes it current. The pending
    /// key is cleared either way, so a filtered-out or removed entry is not retried later.
    /// </summary>
    private bool SelectPending()
    {
        var target = pendingSelection; if (target is null) return false;
        foreach (DataGridViewRow row in grid.Rows)
            if (row.Tag is StartupEntry entry && entry.Key == target)
            {
                grid.ClearSelection(); grid.CurrentCell = row.Cells[0]; row.Selected = true; pendingSelection = null; return true;
            }
        pendingSelection = null; return false;
    }

    /// <summary>
    /// Rebuilds the main grid from entries while keeping the selection. Previously selected keys
    /// are captured first, because clearing the rows drops them.
    /// </summary>
    private void Fill(string? keep)
    {
        if (presenting) return;
        var previous = SelectedEntries.Select(entry => entry.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        presenting = true;
        grid.SuspendLayout();
        try
        {
        grid.Rows.Clear();
        // Orphans, whose State is ApprovalWithoutItem, sort last because false orders before true.
        // Next come application name and id when grouping is on, then display name. For example,
        // entry A of app "Zed" and entry B of app "Alpha" appear as B, A when grouped and as A, B
        // when not.
        foreach (var entry in entries.Where(MatchesFilter).OrderBy(e => e.State == StartupState.ApprovalWithoutItem)
            .ThenBy(e => groupApplications.Checked ? applications[e.Key].Name : "", StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(e => groupApplications.Checked ? applications[e.Key].Id : "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            var application = applications[entry.Key];
            // The application column appends the entry count when an application has several, for
            // example "Name (3)". Duration is milliseconds over 1000, or null when no performance
            // match exists. The file column stays blank when there is no target path.
            var row = grid.Rows.Add(entry.DisplayName, application.Name + (application.Entries.Count > 1
                    ? $" ({application.Entries.Count})" : ""), StateText(entry), ScopeText(entry.Source.Scope),
                RuntimeText(entry), performance.Match(entry)?.DurationMilliseconds / 1000d, FindingText(entry), entry.Publisher ?? "",
                SignatureText(entry.Signature), SourceKindText(entry.Source.Kind),
                entry.TargetPath is null ? "" : entry.TargetExists ? RENDAREN.Windows.Strings.Startup_FilePresent : RENDAREN.Windows.Strings.Startup_FileMissing, entry.Command);
            grid.Rows[row].Tag = entry;
            grid.Rows[row].Cells["runtime"].ToolTipText = RENDAREN.Windows.Strings.Startup_RuntimeMatchInfo;
            grid.Rows[row].Cells["application"].ToolTipText = RENDAREN.Windows.Strings.Startup_ApplicationInfo;
            grid.Rows[row].Cells["duration"].ToolTipText = PerformanceText(entry);
            if (entry.Key == keep)
                grid.CurrentCell = grid.Rows[row].Cells[0];
        }
        // Re-selects every previously selected key plus keep, so a multi-selection survives
        // filtering and refreshes.
        grid.ClearSelection();
        foreach (DataGridViewRow row in grid.Rows)
            if (row.Tag is StartupEntry entry && (previous.Contains(entry.Key) || entry.Key == keep)) row.Selected = true;
        // If none of those rows is still present, the current row is selected, so details and
        // buttons have something to show.
        if (grid.SelectedRows.Count == 0 && grid.CurrentRow is { } current) current.Selected = true;
        Recolor();
        }
        finally
        {
            grid.ResumeLayout();
            presenting = false;
        }
        // These run after presenting is cleared, because UpdateDetails returns early while it is
        // set.
        UpdateSummary();
        UpdateDetails();
        UpdateButtons();
    }

    /// <summary>
    /// Builds the status line. Orphans are left out of the total and the missing-file count. For
    /// example, 10 entries with 2 orphans and 3 disabled report 8 items and 3 disabled. Optional
    /// parts are appended with " · ".
    /// </summary>
    private void UpdateSummary()
    {
        var disabled = entries.Count(e => e.State is StartupState.Disabled or StartupState.PolicyDisabled);
        var orphans = entries.Count(e => e.State == StartupState.ApprovalWithoutItem);
        var missing = entries.Count(e => e.State != StartupState.ApprovalWithoutItem && e.TargetPath is not null && !e.TargetExists);
        summary.Text = string.Format(RENDAREN.Windows.Strings.Startup_Summary, entries.Count - orphans, disabled)
            + (orphans > 0 ? " · " + string.Format(RENDAREN.Windows.Strings.Startup_SummaryOrphans, orphans) : "")
            + (missing > 0 ? " · " + string.Format(RENDAREN.Windows.Strings.Startup_SummaryMissing, missing) : "");
        var findingItems = analysis.Count(pair => pair.Value.Count > 0);
        if (findingItems > 0) summary.Text += " · " + string.Format(RENDAREN.Windows.Strings.Startup_FindingCount, findingItems);
        if (readWarnings.Count > 0) summary.Text += " · " + string.Format(RENDAREN.Windows.Strings.Startup_UnreadableCount, readWarnings.Count);
        if (history.Error is not null) summary.Text += " · " + history.Error;
        // Shows when the process list was last read, in the long local time format.
        if (processes is not null) summary.Text += " · " + string.Format(RENDAREN.Windows.Strings.Startup_RuntimeObservedAt, processes.ObservedAtUtc.ToLocalTime().ToString("T"));
    }

    /// <summary>
    /// Resets row text color and mutes only the state cell of entries whose Enabled is false.
    /// </summary>
    private void Recolor()
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            row.DefaultCellStyle.ForeColor = Color.Empty;
            row.Cells["state"].Style.ForeColor = row.Tag is StartupEntry { Enabled: false } ? muted : Color.Empty;
        }
    }

    /// <summary>
    /// Enable and disable need at least one chosen entry that allows them; remove needs exactly
    /// one. The null-forgiving uses of selected are reached only when available is true, which
    /// requires a selection.
    /// </summary>
    private void UpdateButtons()
    {
        var selected = Selected;
        var available = !loading && !changing && selected is not null;
        var chosen = SelectedEntries;
        enable.Enabled = available && chosen.Any(e => e.CanEnable);
        disable.Enabled = available && chosen.Any(e => e.CanDisable);
        remove.Enabled = available && chosen.Count == 1 && selected!.CanRemove;
        actions.Enabled = available && chosen.Count > 0;
        selectApplication.Enabled = available && applications.TryGetValue(selected!.Key, out var application)
            && application.Entries.Count > 1;
        // Inspection needs a single selection, no inspection already running, and an existing
        // target whose path passes CanInspectImage.
        inspectSignature.Enabled = available && chosen.Count == 1 && sigcheckOperation is null
            && selected?.TargetExists == true && selected.TargetPath is { } path && CanInspectImage(path);
        // In autorunsc mode Selected is null, so everything above is off; only the menu button is
        // re-enabled, when the current row holds an AutorunscEntry.
        if (autorunscGrid.Visible)
            actions.Enabled = !loading && !changing && autorunscGrid.CurrentRow?.Tag is AutorunscEntry;
    }

    /// <summary>
    /// Selects every row whose entry shares the selected entry's application id. presenting
    /// suppresses the per-row SelectionChanged work, and buttons and details update once at the
    /// end.
    /// </summary>
    private void SelectApplication()
    {
        if (loading || changing || Selected is not { } entry
            || !applications.TryGetValue(entry.Key, out var application)) return;
        presenting = true;
        try
        {
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows)
                row.Selected = row.Tag is StartupEntry other && applications[other.Key].Id == application.Id;
        }
        finally
        {
            presenting = false;
        }
        UpdateButtons();
        UpdateDetails();
    }

    /// <summary>
    /// Applies a change to the selection. Remove requires exactly one entry, and entries that
    /// cannot take the change are skipped. Multi-selections are confirmed with a list of targets,
    /// removal gets its own warning, the batch runs on a worker thread, and the view reloads
    /// afterwards.
    /// </summary>
    private async void Change(StartupChange change)
    {
        if (loading || changing || Selected is not { } entry) return;
        // The permission prompt names the primary entry even when a batch is selected.
        if (!RendarenPermissions.Demand(FindForm(), "windows.write", entry.Name)) return;
        var selection = SelectedEntries;
        if (change == StartupChange.Remove && selection.Count != 1) return;
        var targets = selection.Where(e => change == StartupChange.Enable ? e.CanEnable
            : change == StartupChange.Disable ? e.CanDisable : e.CanRemove).ToArray();
        if (targets.Length == 0) return;
        // Because removal needs a single selection, this batch dialog only appears for enable or
        // disable. For example, with 3 selected and 2 able to disable, it reports 2 targets and 1
        // skipped.
        if (selection.Count > 1 && RendarenMessageBox.Show(FindForm(),
                string.Format(RENDAREN.Windows.Strings.Startup_BatchConfirm, targets.Length, selection.Count - targets.Length,
                    string.Join(Environment.NewLine, targets.Select(e => e.DisplayName + " · " + SourceText(e.Source)
                        + Environment.NewLine + e.Command))),
                change == StartupChange.Enable ? RENDAREN.Windows.Strings.Startup_Enable : RENDAREN.Windows.Strings.Startup_Disable,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        if (change == StartupChange.Remove)
        {
            // Orphans get a shorter question without source and command, since they have no item
            // to describe.
            var question = entry.State == StartupState.ApprovalWithoutItem
                ? string.Format(RENDAREN.Windows.Strings.Startup_RemoveOrphanConfirm, entry.DisplayName)
                : string.Format(RENDAREN.Windows.Strings.Startup_RemoveConfirm, entry.DisplayName, SourceText(entry.Source), entry.Command);
            if (RendarenMessageBox.Show(FindForm(), question, RENDAREN.Windows.Strings.Startup_Remove, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
        }
        // changing blocks loads, refreshes and further changes while the batch runs.
        changing = true;
        refresh.Enabled = false;
        UpdateButtons();
        try
        {
            var result = await Task.Run(() => StartupBatch.Apply(targets, change, locations));
            // Applied keys are recorded even when other targets failed, so the next history
            // observation attributes every change that did happen.
            foreach (var key in result.AppliedKeys) rendarenChangeKeys.Add(key);
            // Reports partial results as applied of attempted, adds the declined-elevation text
            // when the batch was cancelled, and lists each error.
            if (!IsDisposed && (result.Errors.Count > 0 || result.Canceled))
                RendarenMessageBox.Show(FindForm(),
                    string.Format(RENDAREN.Windows.Strings.Startup_BatchResult, result.AppliedKeys.Count, targets.Length)
                    + Environment.NewLine + (result.Canceled ? RENDAREN.Windows.Strings.Startup_ElevationDeclined + Environment.NewLine : "")
                    + string.Join(Environment.NewLine, result.Errors),
                    RENDAREN.Windows.Strings.Startup_ChangeFailed, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (OperationCanceledException)
        {
            // Shows Startup_ElevationDeclined and returns without reloading, since nothing was
            // applied.
            if (!IsDisposed) summary.Text = RENDAREN.Windows.Strings.Startup_ElevationDeclined;
            return;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException
            or UnauthorizedAccessException or SecurityException)
        {
            if (!IsDisposed)
                RendarenMessageBox.Show(FindForm(), exception.Message, RENDAREN.Windows.Strings.Startup_ChangeFailed,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            changing = false;
            if (!IsDisposed)
            {
                refresh.Enabled = true;
                UpdateButtons();
                UpdateDetails();
            }
        }
        if (!IsDisposed)
        {
            // The entry is reselected after the reload unless it was removed.
            pendingSelection = change == StartupChange.Remove ? null : entry.Key;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Every column allows header sorting. A user sort lasts only until the next Fill, which
    /// re-adds rows in its own order.
    /// </summary>
    private static DataGridViewTextBoxColumn Column(string name, string header, int width) => new()
    {
        Name = name,
        HeaderText = header,
        Width = width,
        SortMode = DataGridViewColumnSortMode.Automatic,
    };

    /// <summary>
    /// Any state not listed, such as ApprovalWithoutItem, maps to the orphan text.
    /// </summary>
    public static string StateText(StartupEntry entry) => StateText(entry.State);
    public static string StateText(StartupState state) => state switch
    {
        StartupState.Enabled => RENDAREN.Windows.Strings.Startup_StateEnabled,
        StartupState.Disabled => RENDAREN.Windows.Strings.Startup_StateDisabled,
        StartupState.PolicyEnabled => RENDAREN.Windows.Strings.Startup_StatePolicyEnabled,
        StartupState.PolicyDisabled => RENDAREN.Windows.Strings.Startup_StatePolicyDisabled,
        StartupState.Unknown => RENDAREN.Windows.Strings.Startup_StateUnknown,
        _ => RENDAREN.Windows.Strings.Startup_StateOrphan,
    };

    /// <summary>
    /// Unlisted signature states show an empty cell.
    /// </summary>
    public static string SignatureText(SignatureState state) => state switch
    {
        SignatureState.Signed => RENDAREN.Windows.Strings.Startup_SignatureSigned,
        SignatureState.NotEmbedded => RENDAREN.Windows.Strings.Startup_SignatureNotEmbedded,
        SignatureState.Invalid => RENDAREN.Windows.Strings.Startup_SignatureInvalid,
        _ => "",
    };

    public static string SourceText(StartupSource source) => ScopeText(source.Scope) + " · " + SourceKindText(source.Kind);

    /// <summary>
    /// Any scope other than User is shown as machine scope.
    /// </summary>
    public static string ScopeText(StartupScope scope) => scope == StartupScope.User
        ? RENDAREN.Windows.Strings.Startup_ScopeUser : RENDAREN.Windows.Strings.Startup_ScopeMachine;

    /// <summary>
    /// Any kind other than Run, Run32 or PackagedTask is shown as a startup folder.
    /// </summary>
    public static string SourceKindText(StartupSourceKind kind) => kind switch
    {
        StartupSourceKind.Run => RENDAREN.Windows.Strings.Startup_SourceRun,
        StartupSourceKind.Run32 => RENDAREN.Windows.Strings.Startup_SourceRun32,
        StartupSourceKind.PackagedTask => RENDAREN.Windows.Strings.Startup_SourcePackage,
        _ => RENDAREN.Windows.Strings.Startup_SourceFolder,
    };

    private bool HasFinding(StartupEntry entry) => analysis.TryGetValue(entry.Key, out var findings) && findings.Count > 0;
    /// <summary>
    /// Joins finding titles with " · "; entries without findings get an empty cell.
    /// </summary>
    private string FindingText(StartupEntry entry) => analysis.TryGetValue(entry.Key, out var findings)
        ? string.Join(" · ", findings.Select(f => f.Title)) : "";

    /// <summary>
    /// The findings checkbox keeps only entries with at least one finding. The search text, as
    /// typed, must appear in the joined name, publisher, command, location and raw name, ignoring
    /// case in the current culture.
    /// </summary>
    private bool MatchesFilter(StartupEntry entry) => (!findings.Checked || HasFinding(entry))
        && (search.TextLength == 0 || string.Join(" ", entry.DisplayName, entry.Publisher, entry.Command,
            entry.Location, entry.Name).Contains(search.Text, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Refreshes the details pane. The pane is visible only with a selection, and nothing runs
    /// while presenting.
    /// </summary>
    private void UpdateDetails()
    {
        if (presenting) return;
        objectDetails.Visible = Selected is not null;
        // The key and target path joined by a NUL character identify what the signature tab should
        // show; a multi-selection gives null.
        var signatureKey = SelectedEntries.Count == 1 ? Selected?.Key + "\0" + Selected?.TargetPath : null;
        if (signatureKey != displayedSignature)
        {
            displayedSignature = signatureKey;
            signatureResults.ClearRecords();
            signatureStatus.Text = RENDAREN.Windows.Strings.Startup_Sigcheck_Explanation;
            // A cached result is reused only if it was taken for the entry's current target path;
            // otherwise the tab keeps the explanation until a new inspection runs.
            if (signatureKey is not null && Selected is { } current && signatures.TryGetValue(current.Key, out var cached)
                && string.Equals(cached.Path, current.TargetPath, StringComparison.OrdinalIgnoreCase))
            {
                RendarenDiagnosticResults.PresentProperties(signatureResults, cached.Data);
                signatureStatus.Text = $"{cached.Path} · {cached.Data.CapturedAtUtc.ToLocalTime():g}";
            }
        }
        // Old labels and buttons are removed and disposed one at a time, because removing a
        // control does not dispose it.
        insight.SuspendLayout();
        while (insight.Controls.Count > 0)
        {
            var stale = insight.Controls[0];
            insight.Controls.RemoveAt(0);
            stale.Dispose();
        }
        if (Selected is not { } entry)
        {
            insight.Visible = false;
            insight.ResumeLayout();
            return;
        }
        var findings = analysis.TryGetValue(entry.Key, out var values) ? values : [];
        insight.Visible = true;
        // Label wrap width is the client width less 48, at least 250; a 600-pixel-wide client
        // gives 552.
        var width = Math.Max(250, ClientSize.Width - 48);
        // A multi-selection shows only the count, since the findings and actions below apply to
        // one entry.
        if (SelectedEntries.Count > 1)
        {
            insight.Controls.Add(new Label { AutoSize = true, Text = string.Format(RENDAREN.Windows.Strings.Startup_SelectedCount, SelectedEntries.Count), MaximumSize = new Size(width, 0) });
            insight.ResumeLayout();
            return;
        }
        insight.Controls.Add(new Label { AutoSize = true, Text = PerformanceText(entry), MaximumSize = new Size(width, 0) });
        foreach (var finding in findings)
        {
            // Each title gets its own bold font, disposed together with the label.
            var title = new Label
            {
                AutoSize = true,
                Text = finding.Title,
                Font = new Font(Font, FontStyle.Bold),
                MaximumSize = new Size(width, 0),
            };
            title.Disposed += (_, _) => title.Font.Dispose();
            insight.Controls.Add(title);
            insight.Controls.Add(new Label { AutoSize = true, Text = finding.Explanation, MaximumSize = new Size(width, 0) });
        }
        var suggested = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(width, 0) };
        // For duplicate commands, the suggested action clears the findings filter and searches by
        // target path or command, so every entry sharing it is listed.
        if (findings.Any(f => f.Kind == StartupFindingKind.DuplicateCommand))
        {
            AddAction(RENDAREN.Windows.Strings.Startup_CompareSources, () =>
            {
                this.findings.Checked = false;
                search.Text = entry.TargetPath ?? entry.Command;
            });
        }
        if (entry.CanDisable) AddAction(RENDAREN.Windows.Strings.Startup_Disable, () => Change(StartupChange.Disable));
        // Removal is suggested only for orphan or missing-file findings, and only when the entry
        // allows removal.
        if (entry.CanRemove && findings.Any(f => f.Kind is StartupFindingKind.Orphan or StartupFindingKind.MissingFile))
            AddAction(RENDAREN.Windows.Strings.Startup_Remove, () => Change(StartupChange.Remove));
        if (findings.Any(f => f.Kind == StartupFindingKind.Signature) && entry.TargetExists)
        {
            if (entry.HasCertificate) AddAction(RENDAREN.Windows.Strings.Startup_Certificate, ShowCertificate);
            AddAction(RENDAREN.Windows.Strings.Startup_FileProperties, ShowFileProperties);
        }
        // The returned task is discarded here; InspectSignatureAsync reports its own errors.
        if (entry is { TargetExists: true, TargetPath.Length: > 0 } && CanInspectImage(entry.TargetPath))
            AddAction(RENDAREN.Windows.Strings.Startup_Sigcheck_Action, () => InspectSignatureAsync(entry));
        insight.Controls.Add(suggested);
        insight.ResumeLayout();
        // Action buttons take their enabled state from the flags when they are built; a later load
        // or change rebuilds them through UpdateDetails.
        void AddAction(string text, Action action)
        {
            var button = new RendarenButton { AutoSize = true, Text = text, Enabled = !loading && !changing };
            button.Click += (_, _) => action();
            suggested.Controls.Add(button);
        }
    }

    /// <summary>
    /// Builds the plain-text description used by Copy details. A WinVerifyTrust error is shown as
    /// eight hex digits, for example 5 becomes 0x00000005.
    /// </summary>
    public static string DetailsText(StartupEntry entry)
    {
        var text = new List<string>
        {
            RENDAREN.Windows.Strings.Startup_ColumnName + ": " + entry.DisplayName,
            RENDAREN.Windows.Strings.Startup_ColumnState + ": " + StateText(entry),
            RENDAREN.Windows.Strings.Startup_ColumnSource + ": " + SourceText(entry.Source),
            RENDAREN.Windows.Strings.Startup_Location + ": " + entry.Location,
            RENDAREN.Windows.Strings.Startup_ColumnCommand + ": " + entry.Command,
        };
        text.Add(RENDAREN.Windows.Strings.Startup_Target + ": " + (entry.TargetPath ?? RENDAREN.Windows.Strings.Startup_TargetUnknown));
        text.Add(RENDAREN.Windows.Strings.Startup_ColumnPublisher + ": " + entry.Publisher);
        text.Add(RENDAREN.Windows.Strings.Startup_ColumnSignature + ": " + SignatureText(entry.Signature)
            + (entry.SignatureError is { } error ? $" (WinVerifyTrust: 0x{error:X8})" : ""));

        // Adds notes only when they apply: disable time, missing file, orphan without an item to
        // enable, and packaged tasks that cannot be removed.
        var information = text;
        if (entry.DisabledAtUtc is { } disabledAtUtc)
            information.Add(RENDAREN.Windows.Strings.Startup_DisabledAt + ": " + disabledAtUtc.ToLocalTime().ToString("g"));
        if (entry.TargetPath is not null && !entry.TargetExists)
            information.Add(RENDAREN.Windows.Strings.Startup_FileMissing);
        if (entry.State == StartupState.ApprovalWithoutItem)
            information.Add(RENDAREN.Windows.Strings.Startup_NoItemToEnable);
        if (entry.Source.Kind == StartupSourceKind.PackagedTask)
            information.Add(RENDAREN.Windows.Strings.Startup_PackageNoRemove);
        return string.Join(Environment.NewLine, information);
    }

    /// <summary>
    /// Rebuilds the context menu and returns whether it should open. Autorunsc rows get file and
    /// copy actions; main entries get change actions that mirror the toolbar buttons, plus
    /// per-entry actions for a single selection.
    /// </summary>
    private bool FillMenu()
    {
        menu.Items.Clear();
        if (autorunscGrid.Visible && autorunscGrid.CurrentRow?.Tag is AutorunscEntry additional)
        {
            // File actions need a fully qualified path that exists; copy actions need only
            // non-empty text.
            var existing = Path.IsPathFullyQualified(additional.ImagePath) && File.Exists(additional.ImagePath);
            Add(RENDAREN.Windows.Strings.Startup_FileProperties, existing, () => ShowFileProperties(additional.ImagePath));
            Add(RENDAREN.Windows.Strings.Startup_OpenFolder, existing, () => OpenFolder(additional.ImagePath));
            Add(RENDAREN.Windows.Strings.Menu_CopyPath, additional.ImagePath.Length > 0, () => Copy(additional.ImagePath));
            Add(RENDAREN.Windows.Strings.Startup_CopyCommand, additional.Command.Length > 0, () => Copy(additional.Command));
            return true;
        }
        // With nothing selected the menu stays closed.
        if (Selected is not { } entry) return false;
        Add(RENDAREN.Windows.Strings.Startup_Enable, enable.Enabled, () => Change(StartupChange.Enable));
        Add(RENDAREN.Windows.Strings.Startup_Disable, disable.Enabled, () => Change(StartupChange.Disable));
        Add(RENDAREN.Windows.Strings.Startup_Remove, remove.Enabled, () => Change(StartupChange.Remove));
        // A multi-selection gets only the change actions.
        if (SelectedEntries.Count > 1) return true;
        menu.Items.Add(new ToolStripSeparator());
        Add(RENDAREN.Windows.Strings.Startup_Certificate, entry.HasCertificate && entry.TargetExists, ShowCertificate);
        Add(RENDAREN.Windows.Strings.Startup_FileProperties, entry.TargetExists, ShowFileProperties);
        Add(RENDAREN.Windows.Strings.Startup_Sigcheck_Action, entry.TargetExists
            && entry.TargetPath is { } sigcheckPath && CanInspectImage(sigcheckPath) && sigcheckOperation is null,
            () => _ = InspectSignatureAsync(entry));
        Add(RENDAREN.Windows.Strings.Startup_OpenFolder, entry.TargetExists, () => OpenFolder(entry.TargetPath));
        menu.Items.Add(new ToolStripSeparator());
        // Copies the current cell's formatted value as shown, for example a duration as "2.3 s".
        Add(RENDAREN.Windows.Strings.Startup_CopyCell, true, () => Copy(grid.CurrentCell?.FormattedValue?.ToString() ?? ""));
        Add(RENDAREN.Windows.Strings.Startup_CopyName, true, () => Copy(entry.DisplayName));
        Add(RENDAREN.Windows.Strings.Startup_CopyCommand, entry.Command.Length > 0, () => Copy(entry.Command));
        Add(RENDAREN.Windows.Strings.Menu_CopyPath, entry.TargetPath is not null, () => Copy(entry.TargetPath));
        Add(RENDAREN.Windows.Strings.Startup_CopyLocation, entry.Location is not null, () => Copy(entry.Location));
        Add(RENDAREN.Windows.Strings.Startup_CopyDetails, true, () => Copy(DetailsText(entry) + Environment.NewLine + PerformanceText(entry)));
        return true;
    }

    private void Add(string text, bool enabled, Action action)
    {
        var item = new ToolStripMenuItem(text) { Enabled = enabled };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Empty text is ignored, and clipboard failures, raised as ExternalException, appear in the
    /// summary line.
    /// </summary>
    private void Copy(string text)
    {
        try { if (text.Length > 0) Clipboard.SetText(text); }
        catch (ExternalException exception) { summary.Text = exception.Message; }
    }

    /// <summary>
    /// Accepts only fully qualified paths with one of five image extensions, ignoring case. For
    /// example, "C:\Tools\app.EXE" passes, while "app.exe" (not rooted) and "C:\x\run.bat" do not.
    /// </summary>
    private static bool CanInspectImage(string path) => Path.IsPathFullyQualified(path)
        && new[] { ".exe", ".dll", ".sys", ".ocx", ".cpl" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs one external inspection of the selected entry's target. It creates its own cancellation
    /// source and publishes it as sigcheckOperation, so other inspections stay disabled and a
    /// selection change, load or dispose can cancel it. A result arriving after cancellation or
    /// after the selection moved is discarded.
    /// </summary>
    private async Task InspectSignatureAsync(StartupEntry entry)
    {
        if (sigcheckOperation is not null || loading || changing || SelectedEntries.Count != 1
            || Selected?.Key != entry.Key || !entry.TargetExists || entry.TargetPath is not { Length: > 0 } fullPath
            || !CanInspectImage(fullPath)) return;
        var operation = new CancellationTokenSource();
        try
        {
            sigcheckOperation = operation;
            sigcheckTargetKey = entry.Key;
            UpdateDetails();
            summary.Text = RENDAREN.Windows.Strings.Startup_Sigcheck_Running;
            try
            {
                var result = await RendarenExternalToolEvidence.InspectFileAsync(this, fullPath, operation.Token);
                if (IsDisposed || operation.IsCancellationRequested || Selected?.Key != entry.Key || result is null) return;
                PresentSignature(entry.Key, fullPath, DiagnosticDataAdapters.Read(result));
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException
                or NotSupportedException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                or System.Net.Http.HttpRequestException or System.Security.Cryptography.CryptographicException)
            {
                if (!IsDisposed && !operation.IsCancellationRequested)
                    RendarenErrorDialog.Show(this, RENDAREN.Windows.Strings.Startup_Sigcheck_Title,
                        RENDAREN.Windows.Strings.Startup_Sigcheck_Failed, exception);
            }
            finally
            {
                // The shared fields are cleared only if they still refer to this operation.
                if (ReferenceEquals(sigcheckOperation, operation)) { sigcheckOperation = null; sigcheckTargetKey = null; }
                if (!IsDisposed) { UpdateButtons(); UpdateDetails(); UpdateSummary(); }
            }
        }
        finally { operation?.Dispose(); }
    }

    /// <summary>
    /// Shows inspection data only if the same entry and path are still selected. Records for other
    /// paths are dropped and the coverage is marked partial; for example, 3 records with 2 matching
    /// keep 2. The result is cached and the signature tab brought forward.
    /// </summary>
    internal void PresentSignature(string entryKey, string path, DiagnosticData data)
    {
        if (Selected?.Key != entryKey || !string.Equals(Selected.TargetPath, path, StringComparison.OrdinalIgnoreCase)) return;
        var inspected = data.Records.Where(record => record.Values.TryGetValue("path", out var value)
            && string.Equals(value as string, path, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (inspected.Length != data.Records.Count) data = data with { Records = inspected, Coverage = "partial" };
        // The cache is bounded by clearing it completely once it reaches 64 items.
        if (signatures.Count >= 64) signatures.Clear();
        signatures[entryKey] = (path, data);
        RendarenDiagnosticResults.PresentProperties(signatureResults, data);
        signatureStatus.Text = $"{path} · {data.Source} · {data.CapturedAtUtc.ToLocalTime():g} · {RendarenDiagnosticResults.CoverageLabel(data.Coverage)}";
        objectDetails.SelectedIndex = 1;
    }

    /// <summary>
    /// Shows the target's certificate in the system viewer and falls back to file properties when
    /// none can be read; the certificate is disposed when the method returns.
    /// </summary>
    private void ShowCertificate()
    {
        if (Selected is not { } entry) return;
        using var certificate = FileSignature.ReadCertificate(entry.TargetPath);
        if (certificate is null || !OperatingSystem.IsWindows()) { ShowFileProperties(); return; }
        try { X509Certificate2UI.DisplayCertificate(certificate, FindForm()?.Handle ?? Handle); }
        catch (CryptographicException exception) { summary.Text = exception.Message; }
    }

    private void ShowFileProperties()
    {
        if (Selected?.TargetPath is { } path) ShowFileProperties(path);
    }

    /// <summary>
    /// Only fully qualified existing paths open the shell properties dialog, owned by the form's
    /// window; failures appear in the summary line.
    /// </summary>
    private void ShowFileProperties(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path)) return;
        Interop.ShellNative.ShellExecuteInfo info = new()
        {
            Size = (uint)Marshal.SizeOf<Interop.ShellNative.ShellExecuteInfo>(),
            // SEE_MASK_INVOKEIDLIST | SEE_MASK_NOASYNC | SEE_MASK_FLAG_NO_UI
            Mask = 0x0000000C | 0x00000100 | 0x00000400,
            Window = FindForm()?.Handle ?? Handle,
            Verb = "properties",
            File = path,
            Show = 1,
        };
        if (!Interop.ShellNative.ShellExecuteEx(ref info))
            summary.Text = RENDAREN.Windows.Strings.Startup_PropertiesFailed;
    }
    /// <summary>
    /// Switches between the history grid and the main grid and always hides the autorunsc grid.
    /// Search, findings and grouping are disabled in history mode because they filter only the main
    /// grid.
    /// </summary>
    private void ShowHistory(bool show)
    {
        autorunscGrid.Visible = false; autorunscButton.Text = RENDAREN.Windows.Strings.Startup_Autorunsc_Button;
        historyGrid.Visible = historyIntro.Visible = show;
        grid.Visible = !show;
        search.Enabled = findings.Enabled = groupApplications.Enabled = !show; performanceInfo.Visible = !show;
        historyButton.Text = show ? RENDAREN.Windows.Strings.Startup_ShowPrograms
            : string.Format(RENDAREN.Windows.Strings.Startup_HistoryCount, history.Observations.Count);
        UpdateSummary(); UpdateButtons(); UpdateDetails();
    }

    /// <summary>
    /// Switches between the autorunsc grid and the main grid. Search stays enabled because it
    /// filters autorunsc rows too; the summary is rebuilt only when leaving, since
    /// FillAdditionalAutostarts writes its own.
    /// </summary>
    private void ShowAutorunsc(bool show)
    {
        historyGrid.Visible = historyIntro.Visible = false;
        historyButton.Text = string.Format(RENDAREN.Windows.Strings.Startup_HistoryCount, history.Observations.Count);
        autorunscGrid.Visible = show; grid.Visible = !show; search.Enabled = true;
        findings.Enabled = groupApplications.Enabled = !show; performanceInfo.Visible = !show;
        autorunscButton.Text = show
            ? RENDAREN.Windows.Strings.Startup_Autorunsc_ShowPrograms
            : RENDAREN.Windows.Strings.Startup_Autorunsc_Button;
        if (!show) UpdateSummary();
        UpdateButtons(); UpdateDetails();
    }

    /// <summary>
    /// Has three roles: cancel a running scan, hide a visible result grid, or start a new scan.
    /// Scans run only for the system locations and never during a load or change.
    /// </summary>
    private async Task ToggleAutorunscAsync()
    {
        if (autorunscOperation is not null)
        {
            autorunscOperation.Cancel();
            return;
        }
        if (autorunscGrid.Visible) { ShowAutorunsc(false); return; }
        if (locations != StartupLocations.System || loading || changing) return;
        using var operation = new CancellationTokenSource();
        autorunscOperation = operation;
        autorunscButton.Text = RENDAREN.Windows.Strings.Startup_Autorunsc_Cancel;
        try
        {
            if (!RendarenPermissions.Demand(FindForm(), "rendaren.external-tools.read",
                    RENDAREN.Windows.Strings.Startup_Autorunsc_Button)) return;
            var descriptor = SysinternalsCatalog.Find("autorunsc") ?? throw new InvalidOperationException("Autorunsc is missing from the SDK catalog.");
            // A null installation, disposal or cancellation ends the scan quietly.
            var installation = await RendarenSysinternals.PrepareAsync(this, descriptor, operation.Token, true);
            if (installation is null || IsDisposed || operation.IsCancellationRequested) return;
            summary.Text = RENDAREN.Windows.Strings.Startup_Autorunsc_Loading;
            var all = await AutorunscProvider.ScanAsync(installation, true, operation.Token);
            if (IsDisposed || operation.IsCancellationRequested) return;
            // Canonical locations compare across hive spellings. For example, an entry at
            // "HKEY_CURRENT_USER\Software\Demo\Run\Foo" and a scanner item at
            // "HKCU\Software\Demo\Run" named "Foo" both become "HKCU\Software\Demo\Run\Foo", so
            // the item is dropped as already listed.
            var knownLocations = entries.Where(entry => !string.IsNullOrEmpty(entry.Location))
                .Select(entry => CanonicalStartupLocation(entry.Location))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Duplicates by canonical location, name and profile keep their first item. The unit
            // separator keeps the fields from running together, and at most 5000 items are kept.
            var additional = all.Where(item => !knownLocations.Contains(CanonicalStartupLocation(item.Location + "\\" + item.Name)))
                .GroupBy(item => string.Join("\u001F", CanonicalStartupLocation(item.Location), item.Name, item.Profile), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First()).Take(5000).ToArray();
            // The reported count is the scanner's total before filtering and deduplication.
            PresentAdditionalAutostarts(additional, all.Count);
        }
        catch (OperationCanceledException)
        {
            // A cancellation that did not come from this scan's own source is reported as a
            // timeout; a user cancel stays silent.
            if (!IsDisposed && !operation.IsCancellationRequested)
                RendarenMessageBox.Show(FindForm(), RENDAREN.Windows.Strings.Startup_Autorunsc_Error + Environment.NewLine + "Timeout", RENDAREN.Windows.Strings.Startup_Autorunsc_Button, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException
            or Win32Exception or SecurityException or System.Security.Cryptography.CryptographicException)
        {
            if (!IsDisposed)
                RendarenMessageBox.Show(FindForm(), RENDAREN.Windows.Strings.Startup_Autorunsc_Error + Environment.NewLine + exception.Message,
                    RENDAREN.Windows.Strings.Startup_Autorunsc_Button, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Clears the busy handle so the button can start or cancel again, then restores the
            // button text for whichever grid is showing.
            autorunscOperation = null;
            if (!IsDisposed)
            {
                autorunscButton.Text = autorunscGrid.Visible
                    ? RENDAREN.Windows.Strings.Startup_Autorunsc_ShowPrograms
                    : RENDAREN.Windows.Strings.Startup_Autorunsc_Button;
                if (!autorunscGrid.Visible) UpdateSummary();
            }
        }
    }

    /// <summary>
    /// Stores the extras and the raw count, then shows and fills the autorunsc grid.
    /// </summary>
    internal void PresentAdditionalAutostarts(IReadOnlyList<AutorunscEntry> additional, int reportedCount)
    {
        additionalAutostarts = additional; reportedAutostarts = reportedCount;
        ShowAutorunsc(true); FillAdditionalAutostarts();
    }

    /// <summary>
    /// Fills the autorunsc grid, filtered by the trimmed search text over its joined fields. The
    /// summary shows visible against reported counts, for example 12 and 340.
    /// </summary>
    private void FillAdditionalAutostarts()
    {
        var filter = search.Text.Trim();
        var visible = additionalAutostarts.Where(item => filter.Length == 0
            || string.Join(" ", item.Name, item.Category, item.Location, item.Profile,
                item.Publisher, item.ImagePath, item.Command).Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        autorunscGrid.SuspendLayout();
        try
        {
            autorunscGrid.Rows.Clear();
            foreach (var item in visible)
            {
                var row = autorunscGrid.Rows.Add(item.Name, item.Category, item.Location, item.Profile,
                    item.Enabled, item.Publisher, item.ImagePath, item.Command);
                autorunscGrid.Rows[row].Tag = item;
                autorunscGrid.Rows[row].Cells["location"].ToolTipText = item.Description;
            }
        }
        finally { autorunscGrid.ResumeLayout(); }
        summary.Text = additionalAutostarts.Count == 0
            ? RENDAREN.Windows.Strings.Startup_Autorunsc_NoExtra
            : string.Format(RENDAREN.Windows.Strings.Startup_Autorunsc_Results, visible.Length, reportedAutostarts);
        UpdateButtons();
    }

    /// <summary>
    /// Trims whitespace and trailing backslashes and shortens the three hive names. For example,
    /// "HKEY_LOCAL_MACHINE\Software\X\ " becomes "HKLM\Software\X".
    /// </summary>
    private static string CanonicalStartupLocation(string location) =>
        location.Trim().TrimEnd('\\').Replace("HKEY_LOCAL_MACHINE", "HKLM",
            StringComparison.OrdinalIgnoreCase).Replace("HKEY_CURRENT_USER", "HKCU",
            StringComparison.OrdinalIgnoreCase).Replace("HKEY_USERS", "HKU",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists observations in reverse of the stored order. Any kind other than Added, Removed or
    /// Command is shown as a state change.
    /// </summary>
    private void FillHistory()
    {
        historyGrid.Rows.Clear();
        foreach (var observation in history.Observations.Reverse())
        {
            var before = observation.Before;
            var after = observation.After;
            var change = observation.Kind switch
            {
                StartupObservationKind.Added => RENDAREN.Windows.Strings.Startup_ChangeAdded,
                StartupObservationKind.Removed => RENDAREN.Windows.Strings.Startup_ChangeRemoved,
                StartupObservationKind.Command => RENDAREN.Windows.Strings.Startup_ChangeCommand,
                _ => RENDAREN.Windows.Strings.Startup_ChangeState,
            };
            // The name comes from the after snapshot, or from the before snapshot for removals.
            var row = historyGrid.Rows.Add(observation.ObservedAtUtc.ToLocalTime().ToString("g"),
                after?.Name ?? before?.Name, change, Detail(before), Detail(after),
                observation.ByRendaren ? "RENDAREN" : RENDAREN.Windows.Strings.Startup_OriginObserved);
            historyGrid.Rows[row].Tag = observation;

            // A missing snapshot shows a dash, and state changes show the state. For a command
            // observation whose commands are equal, the target path is shown instead; for example,
            // a target change behind an unchanged command shows both paths. Other cases show the
            // command, or the state when it is empty.
            string Detail(StartupSnapshot? snapshot)
                => snapshot is null ? "—"
                    : observation.Kind == StartupObservationKind.State ? StateText(snapshot.State)
                    : observation.Kind != StartupObservationKind.Command || before?.Command != after?.Command
                        ? snapshot.Command.Length > 0 ? snapshot.Command : StateText(snapshot.State)
                        : snapshot.TargetPath ?? "—";
        }
        // The button shows the observation count unless history is open.
        historyButton.Text = historyGrid.Visible ? RENDAREN.Windows.Strings.Startup_ShowPrograms
            : string.Format(RENDAREN.Windows.Strings.Startup_HistoryCount, history.Observations.Count);
    }

    /// <summary>
    /// Starts explorer.exe from the Windows folder with /select, so the target is highlighted in
    /// its folder. The process handle is disposed immediately and launch failures go to the summary
    /// line.
    /// </summary>
    private void OpenFolder(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows), "explorer.exe"))
            {
                UseShellExecute = true,
                Arguments = "/select,\"" + path + "\"",
            })?.Dispose();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            summary.Text = exception.Message;
        }
    }

    /// <summary>
    /// Null process data gives the unknown text. Matched process ids are appended, for example
    /// "(PID 412, 980)" after the state text.
    /// </summary>
    private string RuntimeText(StartupEntry entry)
    {
        var runtime = processes?.Match(entry);
        var text = runtime?.State switch
        {
            StartupRuntimeState.Running => RENDAREN.Windows.Strings.Startup_Running,
            StartupRuntimeState.AppRunning => RENDAREN.Windows.Strings.Startup_AppRunning,
            StartupRuntimeState.OtherSession => RENDAREN.Windows.Strings.Startup_RunningElsewhere,
            StartupRuntimeState.NotRunning => RENDAREN.Windows.Strings.Startup_NotRunning,
            _ => RENDAREN.Windows.Strings.Startup_RuntimeUnknown,
        };
        return runtime?.ProcessIds is { Count: > 0 } ? text + " (PID " + string.Join(", ", runtime.ProcessIds) + ")" : text;
    }

    /// <summary>
    /// Without a match, the text says whether the event data was unavailable or simply had no delay
    /// report. Otherwise it formats start time, duration and degradation in seconds, the event log
    /// name and the record id; for example, 4200 ms becomes 4.2.
    /// </summary>
    private string PerformanceText(StartupEntry entry)
    {
        var delay = performance.Match(entry);
        if (delay is null)
            return performance.Error is null ? RENDAREN.Windows.Strings.Startup_NoDelayReport
                : RENDAREN.Windows.Strings.Startup_PerformanceUnavailable;
        return string.Format(RENDAREN.Windows.Strings.Startup_DelayReport,
            delay.StartedAtUtc.ToLocalTime().ToString("g"), delay.DurationMilliseconds / 1000d,
            delay.DegradationMilliseconds is { } degradation
                ? string.Format(RENDAREN.Windows.Strings.Startup_DurationValue, degradation / 1000d)
                : RENDAREN.Windows.Strings.Startup_NotRecorded,
            "Microsoft-Windows-Diagnostics-Performance/Operational",
            delay.RecordId?.ToString() ?? "—");
    }

    /// <summary>
    /// Updates only the runtime column, and only while the main grid is visible and no load or
    /// change runs. Rows are not rebuilt, so order and selection stay intact, and cells are written
    /// only when their text changed.
    /// </summary>
    private async Task RefreshRuntimeAsync()
    {
        if (loading || changing || runtimeRefreshing || !Visible
            || historyGrid.Visible || autorunscGrid.Visible) return;
        runtimeRefreshing = true;
        try
        {
            var observed = await Task.Run(StartupProcesses.Read);
            // A load or change may have started during the read, and its data takes precedence.
            if (IsDisposed || loading || changing) return;
            processes = observed;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.Tag is not StartupEntry entry) continue;
                var value = RuntimeText(entry);
                if (!Equals(row.Cells["runtime"].Value, value)) row.Cells["runtime"].Value = value;
            }
            UpdateSummary();
        }
        catch (Win32Exception) { }
        finally { runtimeRefreshing = false; }
    }

    /// <summary>
    /// Cancels running scans and inspections so their awaiting code stops at the next cancellation
    /// check, then disposes the timer and menu along with the control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            autorunscOperation?.Cancel();
            sigcheckOperation?.Cancel();
            runtimeTimer.Dispose();
            menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
