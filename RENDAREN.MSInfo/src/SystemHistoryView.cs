/*
 * User control with three tabs: an activity log read from pluggable activity sources, a comparison
 * of two stored system snapshots, and a coverage text. A refresh reloads the snapshot list from
 * the store and reads all sources; a capture collects a snapshot, saves it and selects it as
 * current. Changing the baseline or current picker runs Compare, which diffs the pair, rebuilds
 * the domain filter and refills the change grid; the search box and filters only rebuild grid rows
 * from the cached lists. Asynchronous work passes through WorkAsync, where the busy flag admits
 * one operation at a time and a token cancelled on disposal stops late results from touching
 * controls.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.Storage.Core;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

public sealed class SystemHistoryView : UserControl, IPaletteAware
{
    /// <summary>
    /// Snapshot persistence, used for listing, saving, deleting and clearing snapshots, and for the
    /// directory and unreadable-file details shown in the coverage text.
    /// </summary>
    private readonly SystemHistoryStore store;
    /// <summary>
    /// Optional object provider that is handed unchanged to the snapshot collector on each capture.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<HistoryObject>>>? software;
    /// <summary>
    /// Optional callback that shows a navigation target and returns true when it did. Without it,
    /// both Open buttons stay disabled.
    /// </summary>
    private readonly Func<HistoryNavigation, bool>? navigate;
    /// <summary>
    /// Sources read on every refresh. Their order sets the order of the source filter entries and
    /// of the coverage paragraphs.
    /// </summary>
    private readonly HistoryActivitySource[] sources;
    /// <summary>
    /// Cancelled and then disposed in Dispose. Every WorkAsync operation takes its token, so work
    /// that finishes after disposal leaves the controls alone.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One theme context shared by every button and combo box. ApplyPalette updates it once, and
    /// they all read it.
    /// </summary>
    private readonly ThemeContext theme = new(ThemePalette.Light);
    /// <summary>
    /// Five rows: intro subtitle, toolbar, summary, tabs and status.
    /// </summary>
    private readonly TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
    private readonly Label subtitle = new() { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 8) };
    private readonly Label summary = new() { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 10) };
    private readonly Label status = new() { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0), Name = "historyStatus" };
    private readonly RendarenTabControl tabs = new() { Dock = DockStyle.Fill, Name = "historyTabs" };
    private readonly RendarenTextBox search = new() { Width = 220, Name = "historySearch" };
    private readonly RendarenComboBox sourceFilter = new() { AutoSize = true, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList, Name = "historySource" };
    private readonly RendarenComboBox stateFilter = new() { AutoSize = true, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList, Name = "historyState" };
    private readonly RendarenComboBox baseline = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Name = "historyBaseline" };
    private readonly RendarenComboBox current = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Name = "historyCurrent" };
    private readonly RendarenComboBox domainFilter = new() { AutoSize = true, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList, Name = "historyDomain" };
    private readonly RendarenCheckBox unchanged = new() { AutoSize = true, Text = Strings.History_ShowUnchanged, Name = "historyUnchanged" };
    /// <summary>
    /// Each row's Tag holds its HistoryActivityRow. Selection, restore and export read the object
    /// back from the Tag rather than from cell text.
    /// </summary>
    private readonly RendarenDataGridView activities = Grid("historyActivities");
    /// <summary>
    /// Each row's Tag holds its HistoryChange. Selection, navigation and export read it back.
    /// </summary>
    private readonly RendarenDataGridView changes = Grid("historyChanges");
    private readonly RendarenTextBox activityDetails = Details("historyActivityDetails");
    private readonly RendarenTextBox changeDetails = Details("historyChangeDetails");
    private readonly RendarenTextBox coverage = Details("historyCoverage");
    private readonly RendarenButton capture = Button(Strings.History_Capture, "historyCapture", true);
    private readonly RendarenButton refresh = Button(Strings.History_Refresh, "historyRefresh");
    private readonly RendarenButton export = Button(Strings.History_Export, "historyExport");
    private readonly RendarenButton restore = Button(Strings.History_Restore, "historyRestore");
    private readonly RendarenButton openActivity = Button(Strings.History_Open, "historyOpenActivity");
    private readonly RendarenButton openChange = Button(Strings.History_Open, "historyOpenChange");
    private readonly RendarenButton delete = Button(Strings.History_DeleteSnapshot, "historyDelete");
    private readonly RendarenButton clear = Button(Strings.History_ClearSnapshots, "historyClear");
    /// <summary>
    /// Shown in place of the activity grid when it has no rows.
    /// </summary>
    private readonly Label activityEmpty = EmptyLabel();
    private readonly Label changeEmpty = EmptyLabel();
    /// <summary>
    /// Unfiltered activity rows from the last source read. Filters rebuild the grid from this list
    /// without reading the sources again.
    /// </summary>
    private IReadOnlyList<HistoryActivityRow> entries = [];
    /// <summary>
    /// Per-source read errors from the last read. They switch the status to the error text and are
    /// listed in the coverage tab.
    /// </summary>
    private IReadOnlyList<HistorySourceFailure> failures = [];
    /// <summary>
    /// Result of the last Compare. It stays empty when no valid pair is selected or the pair was
    /// rejected.
    /// </summary>
    private IReadOnlyList<HistoryChange> differences = [];
    /// <summary>
    /// Snapshots from the last store listing. Both picker combos hold one item per entry in this
    /// same order, so indexes line up.
    /// </summary>
    private IReadOnlyList<SystemSnapshot> snapshots = [];
    /// <summary>
    /// busy covers a whole WorkAsync operation and disables the actions. reloading suppresses
    /// Compare while the combos are repopulated.
    /// </summary>
    private bool busy, reloading;
    /// <summary>
    /// Set on Load, so VisibleChanged only queues refreshes after the first load has happened.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Keeps at most one refresh pending on the message queue.
    /// </summary>
    private bool refreshQueued;
    /// <summary>
    /// Reason the chosen pair cannot be compared. When set, it takes precedence as the empty text
    /// of the change grid.
    /// </summary>
    private string? comparisonIssue;

    /// <summary>
    /// Every dependency takes its default: a new store, no object provider, no navigation and no
    /// activity sources.
    /// </summary>
    public SystemHistoryView() : this(null, null, null, null)
    {
    }

    /// <summary>
    /// Builds the whole control tree and wires the events. No data is read here; the first refresh
    /// is queued from Load.
    /// </summary>
    public SystemHistoryView(SystemHistoryStore? store = null,
        Func<CancellationToken, Task<IReadOnlyList<HistoryObject>>>? software = null,
        Func<HistoryNavigation, bool>? navigate = null,
        IEnumerable<HistoryActivitySource>? activitySources = null)
    {
        // Falls back to a store created here when none is injected.
        this.store = store ?? new(null);
        this.software = software;
        this.navigate = navigate;
        // Copied into an array so that every later enumeration sees the same fixed set of sources.
        sources = (activitySources?.ToArray() ?? []);
        Name = nameof(SystemHistoryView);
        Dock = DockStyle.Fill;
        Size = new Size(1100, 700);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        // Double buffering reduces flicker while the grids and cards are repositioned during
        // layout.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        subtitle.Text = Strings.History_Intro;
        search.PlaceholderText = search.AccessibleName = Strings.History_Search;
        sourceFilter.AccessibleName = Strings.History_Source;
        stateFilter.AccessibleName = Strings.History_Outcome;
        baseline.AccessibleName = Strings.History_Baseline;
        current.AccessibleName = Strings.History_Current;
        domainFilter.AccessibleName = Strings.History_Domain;
        // Only the fourth row, the tabs, is sized by percent (100). The other rows size to their
        // content, so any extra height goes to the tabs.
        foreach (var type in new[] { SizeType.AutoSize, SizeType.AutoSize, SizeType.AutoSize, SizeType.Percent, SizeType.AutoSize })
            layout.RowStyles.Add(new RowStyle(type, type == SizeType.Percent ? 100 : 0));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var toolbar = Flow(capture, refresh, export, search);
        toolbar.Dock = DockStyle.Fill;
        layout.Controls.Add(subtitle, 0, 0);
        layout.Controls.Add(toolbar, 0, 1);
        layout.Controls.Add(summary, 0, 2);
        layout.Controls.Add(tabs, 0, 3);
        layout.Controls.Add(status, 0, 4);
        Controls.Add(layout);

        var activity = Page(Strings.History_ActivityTab);
        var snapshot = Page(Strings.History_SnapshotTab);
        var coverageTab = Page(Strings.History_CoverageTab);
        tabs.TabPages.AddRange([activity, snapshot, coverageTab]);
        // Column order must match the argument order of Rows.Add in FilterActivities.
        AddColumns(activities, Strings.History_When, Strings.History_Source, Strings.History_Action,
            Strings.History_Object, Strings.History_Outcome, Strings.History_Recovery);
        // Column order must match the argument order of Rows.Add in FilterChanges.
        AddColumns(changes, Strings.History_State, Strings.History_Domain, Strings.History_Object,
            Strings.History_Property, Strings.History_Before, Strings.History_After);
        var activityFilters = Flow(sourceFilter, stateFilter);
        activity.Controls.Add(BodyLayout(activity, activityFilters, GridPanel(activities, activityEmpty),
            DetailCard(Strings.History_Details, activityDetails, restore, openActivity)));
        // An empty Id means all sources. FilterActivities treats an empty Id as no restriction.
        sourceFilter.Items.Add(new Filter(Strings.History_AllSources, ""));
        foreach (var source in sources) sourceFilter.Items.Add(new Filter(source.Name, source.Id));
        stateFilter.Items.Add(new Filter(Strings.History_AllStates, ""));
        // State filter Ids are enum names, compared against State.ToString() when filtering.
        foreach (var state in Enum.GetValues<HistoryActivityState>()) stateFilter.Items.Add(new Filter(State(state), state.ToString()));
        // Both filters start on their all entry. Their change handlers are attached further down,
        // so this assignment triggers no filtering during construction.
        sourceFilter.SelectedIndex = stateFilter.SelectedIndex = 0;
        // Two equal columns: a label row, then the baseline and current combos, then the domain
        // filter and unchanged toggle spanning both columns.
        var picker = new TableLayoutPanel() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
        picker.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        picker.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        picker.Controls.Add(new Label { Text = Strings.History_Baseline, AutoSize = true }, 0, 0);
        picker.Controls.Add(new Label { Text = Strings.History_Current, AutoSize = true }, 1, 0);
        picker.Controls.Add(baseline, 0, 1);
        picker.Controls.Add(current, 1, 1);
        var changeFilters = Flow(domainFilter, unchanged);
        changeFilters.Dock = DockStyle.Fill;
        picker.Controls.Add(changeFilters, 0, 2);
        picker.SetColumnSpan(changeFilters, 2);
        snapshot.Controls.Add(BodyLayout(snapshot, picker, GridPanel(changes, changeEmpty),
            DetailCard(Strings.History_Details, changeDetails, openChange, delete, clear)));
        coverageTab.Controls.Add(coverage);

        // The three asynchronous actions go through WorkAsync. The synchronous ones go through
        // Run, which turns any exception into status text.
        capture.Click += async (_, _) => await CaptureAsync();
        refresh.Click += async (_, _) => await RefreshAsync();
        restore.Click += async (_, _) => await RestoreAsync();
        export.Click += (_, _) => Run(Export);
        openActivity.Click += (_, _) => Run(() => Open(SelectedActivity?.Activity.Navigation));
        openChange.Click += (_, _) => Run(() => Open(SelectedChange?.Navigation));
        delete.Click += (_, _) => Run(Delete);
        clear.Click += (_, _) => Run(Clear);
        // The search text applies to both grids, so both are rebuilt on every keystroke.
        search.TextChanged += (_, _) => { FilterActivities(); FilterChanges(); };
        sourceFilter.SelectedIndexChanged += (_, _) => FilterActivities();
        stateFilter.SelectedIndexChanged += (_, _) => FilterActivities();
        // Changing either snapshot, or the unchanged toggle, recomputes the whole diff. A domain
        // change only refilters the existing differences.
        baseline.SelectedIndexChanged += (_, _) => Run(Compare);
        current.SelectedIndexChanged += (_, _) => Run(Compare);
        domainFilter.SelectedIndexChanged += (_, _) => FilterChanges();
        unchanged.CheckedChanged += (_, _) => Run(Compare);
        activities.SelectionChanged += (_, _) => ShowActivity();
        changes.SelectionChanged += (_, _) => ShowChange();
        // Export is enabled per tab, so changing tabs recomputes the action states.
        tabs.SelectedIndexChanged += (_, _) => UpdateActions();
        // The first refresh is queued rather than run inline, so it starts after the Load handlers
        // have returned.
        Load += (_, _) => { loaded = true; QueueRefresh(); };
        // Showing the control again re-reads all data unless an operation is already running.
        VisibleChanged += (_, _) => { if (loaded && Visible && !busy) QueueRefresh(); };
        ApplyPalette(ThemePalette.Light);
        UpdateActions();
    }

    /// <summary>
    /// Raised only after the navigate callback reports that it showed a target.
    /// </summary>
    public event EventHandler? Navigated;

    /// <summary>
    /// In embedded use the intro subtitle is hidden. The rest of the layout is unchanged.
    /// </summary>
    public void UseEmbeddedLayout(bool enabled = true) => subtitle.Visible = !enabled;

    /// <summary>
    /// The DPI-dependent sizes are set again once the handle exists, because device units depend on
    /// the handle's DPI.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ScaleMetrics(); }
    protected void OnDpiChangedAfterParent(EventArgs e) => ScaleMetrics();

    /// <summary>
    /// Converts the logical sizes used at construction into device pixels for the current DPI. At
    /// 144 DPI, for example, the 220 search width becomes 330 and the 190 filter width becomes 285.
    /// </summary>
    private void ScaleMetrics()
    {
        layout.Padding = new Padding(this.LogicalToDeviceUnits(12));
        search.Width = this.LogicalToDeviceUnits(220);
        sourceFilter.Width = stateFilter.Width = domainFilter.Width = this.LogicalToDeviceUnits(190);
    }

    /// <summary>
    /// Null when the grid has no current row.
    /// </summary>
    private HistoryActivityRow? SelectedActivity => activities.CurrentRow?.Tag as HistoryActivityRow;
    private HistoryChange? SelectedChange => changes.CurrentRow?.Tag as HistoryChange;

    /// <summary>
    /// Every action is a toolbar button. Only Capture passes accent as true.
    /// </summary>
    private static RendarenButton Button(string text, string name, bool accent = false) => new RendarenToolbarButton { Text = text, Name = name, Accent = accent };
    /// <summary>
    /// Read-only grid with single, full-row selection and no user-added or deleted rows. Columns
    /// fill the width.
    /// </summary>
    private static RendarenDataGridView Grid(string name) => new()
    {
        Name = name, Dock = DockStyle.Fill, ReadOnly = true, MultiSelect = false,
        RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        BorderStyle = BorderStyle.None,
    };
    /// <summary>
    /// Read-only multiline text box used for the detail and coverage text.
    /// </summary>
    private static RendarenTextBox Details(string name) => new() { Name = name, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
    /// <summary>
    /// Hidden until ShowEmpty swaps it in for an empty grid.
    /// </summary>
    private static Label EmptyLabel() => new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(20, 0, 20, 0), Visible = false };
    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = Padding.Empty };
        panel.Controls.AddRange(controls);
        return panel;
    }
    private static TabPage Page(string text) => new(text) { Padding = new Padding(8) };
    /// <summary>
    /// Columns cannot be sorted, so row order stays the order in which the filtered lists were
    /// enumerated.
    /// </summary>
    private static void AddColumns(DataGridView grid, params string[] titles)
    {
        foreach (var title in titles) grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = title,
            MinimumWidth = 75,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
    }
    /// <summary>
    /// Lays out the filters, grid and detail card by hand inside a top-docked panel whose height is
    /// set explicitly. The tab page autoscrolls, so once the page is shorter than the minimum body,
    /// the body grows past it and a scrollbar appears.
    /// </summary>
    private static Panel BodyLayout(TabPage page, Control filters, Control grid, (RendarenCard card, Control evidence, FlowLayoutPanel actions) detail)
    {
        var body = new Panel { Dock = DockStyle.Top, Margin = Padding.Empty };
        page.AutoScroll = true;
        var (card, evidence, actions) = detail;
        filters.Dock = DockStyle.Top;
        card.Dock = DockStyle.Bottom;
        grid.Dock = DockStyle.Fill;
        body.Controls.AddRange([grid, card, filters]);
        body.Layout += (_, _) =>
        {
            // Layout can fire while the controls are being torn down. Measuring disposed controls
            // is skipped.
            if (body.IsDisposed || body.Disposing || grid.IsDisposed || grid.Disposing) return;
            card.Width = body.ClientSize.Width;
            // Card height not available for text: its vertical padding, the header offset (display
            // top minus top padding) and the action row.
            var chrome = card.Padding.Vertical
                + card.DisplayRectangle.Top - card.Padding.Top
                + actions.Height;
            var minimumText = body.LogicalToDeviceUnits(4);
            // A card with two text lines plus a small margin. Example: chrome 90 and font 20 give
            // 90 + 40 + 4 = 134 at 96 DPI.
            var minimumCard = chrome + evidence.Font.Height * 2 + minimumText;
            // The grid argument is the panel from GridPanel. Its single DataGridView child is the
            // grid being measured, and Single throws if that ever changes.
            var grids = grid.Controls.OfType<DataGridView>().Single();
            // Height needed to show the header and one data row.
            var gridChrome = grids.ColumnHeadersHeight + grids.RowTemplate.Height;
            // Give the grid priority down to one visible row. The scroll
            // container only scrolls after both controls reach their own
            // minimal usable height.
            var available = Math.Max(0, page.ClientSize.Height - page.Padding.Vertical);
            // Smallest useful body: the filters, a one-line card and one grid row. Example: 40 +
            // 90 + 20 + 4 + 50 = 204, so a page offering 150 pixels gets a 204-pixel body and
            // scrolls.
            var minimumBody = filters.Height + chrome + evidence.Font.Height + minimumText + gridChrome;
            var height = Math.Max(available, minimumBody);
            if (body.Height != height) body.Height = height;
            var bodyHeight = Math.Max(0, body.ClientSize.Height - filters.Height);
            var gridGap = body.LogicalToDeviceUnits(8);
            // When the body cannot fit the two-line card, one grid row and an 8-pixel gap above
            // and below, the gaps are dropped to save space.
            var compactGrid = bodyHeight < minimumCard + gridChrome + gridGap * 2;
            grid.Padding = compactGrid ? Padding.Empty : new Padding(0, gridGap, 0, gridGap);
            // Largest card height that still leaves one grid row and its padding.
            var gridMaximum = Math.Max(0, bodyHeight - gridChrome - grid.Padding.Vertical);
            // Card height: half the body, but at least two text lines, at most gridMaximum, and
            // never below one line. Example: a 600-pixel body gives max(114, min(max(134, 300),
            // 534)) = 300. A 180-pixel body is compact and gives max(114, min(134, 130)) = 130,
            // leaving 50 pixels for the grid.
            var desired = Math.Max(chrome + evidence.Font.Height + minimumText,
                Math.Min(Math.Max(minimumCard, bodyHeight / 2), gridMaximum));
            // The card is anchored to the bottom of the body.
            card.Bounds = new Rectangle(0, body.ClientSize.Height - desired, body.ClientSize.Width, desired);
            // The grid takes whatever lies between the filters and the card.
            grid.Bounds = new Rectangle(0, filters.Bottom, body.ClientSize.Width,
                Math.Max(0, card.Top - filters.Bottom));
        };
        // The card's fixed parts changing size changes every measurement, so layout runs again.
        actions.SizeChanged += (_, _) => body.PerformLayout();
        evidence.FontChanged += (_, _) => body.PerformLayout();
        card.FontChanged += (_, _) => body.PerformLayout();
        // Page resizes drive the layout. The handler is removed when the body is disposed, so the
        // page stops calling into a disposed panel.
        EventHandler resized = (_, _) => { if (!body.IsDisposed) body.PerformLayout(); };
        page.SizeChanged += resized;
        body.Disposed += (_, _) => page.SizeChanged -= resized;
        return body;
    }
    /// <summary>
    /// The grid and its empty label share one panel, and ShowEmpty shows exactly one of them.
    /// BodyLayout later replaces this panel's padding.
    /// </summary>
    private static Panel GridPanel(Control grid, Control empty)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 8) };
        panel.Controls.Add(grid);
        panel.Controls.Add(empty);
        return panel;
    }
    /// <summary>
    /// Returns the detail control and the action row alongside the card, because BodyLayout
    /// measures their font and height.
    /// </summary>
    private static (RendarenCard card, Control details, FlowLayoutPanel actions) DetailCard(string title, Control details, params Control[] buttons)
    {
        var card = new RendarenCard { Title = title, Dock = DockStyle.Fill, Margin = Padding.Empty };
        var body = new Panel { Dock = DockStyle.Fill };
        var actions = Flow(buttons);
        actions.Dock = DockStyle.Bottom;
        body.Controls.AddRange([details, actions]);
        card.Controls.Add(body);
        return (card, details, actions);
    }

    /// <summary>
    /// Updates the shared theme, then walks the control tree recoloring each control.
    /// </summary>
    public void ApplyPalette(ThemePalette palette)
    {
        // Depth-first walk: every control gets the surface and text colors, and cards, buttons,
        // combos and grids get their own extra styling.
        void Style(Control control)
        {
            control.BackColor = palette.Surface;
            control.ForeColor = palette.Text;
            if (control is RendarenCard card) card.ApplyPalette(palette);
            if (control is RendarenButton button) button.ThemeContext = theme;
            if (control is RendarenComboBox combo) combo.ThemeContext = theme;
            if (control is DataGridView grid)
            {
                // Header cell colors only take effect once header visual styles are switched off.
                grid.EnableHeadersVisualStyles = false;
                grid.BackgroundColor = palette.Surface; grid.GridColor = palette.Border;
                grid.DefaultCellStyle.BackColor = palette.Surface; grid.DefaultCellStyle.ForeColor = palette.Text;
                grid.DefaultCellStyle.SelectionBackColor = palette.Selection;
                grid.DefaultCellStyle.SelectionForeColor = palette.Text;
                grid.ColumnHeadersDefaultCellStyle.BackColor = palette.Header;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = palette.Text;
                grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = palette.Header;
                grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = palette.Text;
            }
            foreach (Control child in control.Controls) Style(child);
        }
        theme.Apply(palette);
        Style(this);
        // Applied after the walk, because the walk gave these labels the normal text color too.
        subtitle.ForeColor = summary.ForeColor = status.ForeColor = activityEmpty.ForeColor = changeEmpty.ForeColor = palette.Muted;
    }

    /// <summary>
    /// Reloads the snapshot list synchronously, then reads all activity sources asynchronously and
    /// refills the activity grid and the coverage text.
    /// </summary>
    private async Task RefreshAsync()
    {
        await WorkAsync(async token =>
        {
            ReloadSnapshots();
            var activity = await HistoryActivities.ReadAsync(sources, token);
            // Results that arrive after disposal or cancellation are dropped without touching any
            // control.
            if (IsDisposed || token.IsCancellationRequested) return;
            entries = activity.Rows;
            failures = activity.Failures;
            FilterActivities();
            UpdateCoverage();
            status.Text = failures.Count == 0 ? Strings.History_Ready : Strings.History_SourceErrors;
        });
    }

    /// <summary>
    /// Posts a refresh to the control's message queue. Nothing is posted in the designer, when the
    /// control cannot dispatch, or while another refresh is already pending.
    /// </summary>
    private void QueueRefresh()
    {
        if (refreshQueued || !RendarenApplication.CanDispatch(this) || IsDisposed
            || Disposing || LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
        refreshQueued = true;
        BeginInvoke(async () =>
        {
            // Cleared before the refresh runs, so a later request can queue again. WorkAsync then
            // drops it if the first refresh is still busy.
            refreshQueued = false;
            if (IsDisposed || Disposing || lifetime.IsCancellationRequested) return;
            await RefreshAsync();
        });
    }

    /// <summary>
    /// Runs one operation at a time. A call made while busy returns immediately and its action is
    /// dropped, not queued.
    /// </summary>
    private async Task WorkAsync(Func<CancellationToken, Task> action)
    {
        if (busy || IsDisposed || Disposing || lifetime.IsCancellationRequested) return;
        busy = true;
        status.Text = Strings.History_Working;
        UpdateActions();
        var token = lifetime.Token;
        try { await action(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception) { if (!IsDisposed && !Disposing && !token.IsCancellationRequested) status.Text = Strings.History_Error + ": " + exception.Message; }
        finally { if (!IsDisposed && !Disposing && !token.IsCancellationRequested) { busy = false; UpdateActions(); } }
    }

    /// <summary>
    /// Collects a snapshot, saves it on a worker thread, reloads the pickers with the new snapshot
    /// as current and switches to the snapshot tab.
    /// </summary>
    private async Task CaptureAsync()
    {
        await WorkAsync(async token =>
        {
            status.Text = Strings.History_Capturing;
            var snapshot = await SystemInformationCollector.CaptureSnapshotAsync(software, token);
            token.ThrowIfCancellationRequested();
            // Saving touches storage, so it runs off the UI thread. The continuation resumes on
            // the UI thread to update the controls.
            await Task.Run(() => store.Save(snapshot), token);
            if (IsDisposed) return;
            ReloadSnapshots(snapshot.Id);
            UpdateCoverage();
            // Index 1 is the snapshot tab, in the order the pages were added.
            tabs.SelectedIndex = 1;
            // A capture with unavailable domains still counts as saved. The status lists the
            // labels of the domains that could not be read.
            status.Text = snapshot.UnavailableDomains.Count == 0 ? Strings.History_Captured
                : Strings.History_Partial + ": " + string.Join(", ",
                    snapshot.UnavailableDomains.Select(SystemInformationCollector.HistoryDomainLabel));
        });
    }

    /// <summary>
    /// Rebuilds both picker combos from the store while keeping earlier selections by snapshot Id.
    /// When newest is given, it becomes the current snapshot.
    /// </summary>
    private void ReloadSnapshots(Guid? newest = null)
    {
        // Position of the snapshot with the given Id, or the fallback when that Id is null or no
        // longer listed.
        int Find(Guid? id, int fallback)
        {
            if (id is { } value && snapshots.Any(s => s.Id == value))
            {
                return snapshots.ToList().FindIndex(s => s.Id == value);
            }

            return fallback;
        }

        var previousBaseline = (baseline.SelectedItem as SnapshotItem)?.Snapshot.Id;
        // A newly captured Id takes precedence over the current picker's previous selection.
        var previousCurrent = newest ?? (current.SelectedItem as SnapshotItem)?.Snapshot.Id;
        snapshots = store.List();
        // Filling the combos raises selection changes. reloading makes Compare ignore them, and
        // Compare runs once after the reload.
        reloading = true;
        baseline.BeginUpdate();
        current.BeginUpdate();
        try
        {
            baseline.Items.Clear();
            current.Items.Clear();
            foreach (var snapshot in snapshots)
            {
                baseline.Items.Add(new SnapshotItem(snapshot));
                current.Items.Add(new SnapshotItem(snapshot));
            }

            // The fallbacks put current on the first listed snapshot and baseline on the second.
            // So two or more snapshots always yield a selected pair, while a single snapshot
            // leaves baseline unselected.
            if (snapshots.Count > 0) current.SelectedIndex = Find(previousCurrent, 0);
            if (snapshots.Count > 1) baseline.SelectedIndex = Find(previousBaseline, 1);
        }
        finally { baseline.EndUpdate(); current.EndUpdate(); reloading = false; }
        Compare();
    }

    /// <summary>
    /// Diffs the baseline against the current snapshot, or records why it cannot, then rebuilds the
    /// domain filter from the resulting differences and refills the change grid.
    /// </summary>
    private void Compare()
    {
        // Ignores selection events raised while ReloadSnapshots repopulates the combos.
        if (reloading) return;
        differences = [];
        comparisonIssue = null;
        changes.Rows.Clear();
        var selectedDomain = (domainFilter.SelectedItem as Filter)?.Id;
        // Both pickers must hold snapshots with different Ids, otherwise the difference list stays
        // empty and no issue is set.
        if (baseline.SelectedItem is SnapshotItem oldItem && current.SelectedItem is SnapshotItem newItem
            && oldItem.Snapshot.Id != newItem.Snapshot.Id)
        {
            // A baseline captured after the current snapshot is rejected instead of being diffed
            // in reverse.
            if (oldItem.Snapshot.CapturedAt > newItem.Snapshot.CapturedAt)
            {
                comparisonIssue = Strings.History_Chronology;
            }
            else if (!StringComparer.OrdinalIgnoreCase.Equals(oldItem.Snapshot.Computer, newItem.Snapshot.Computer))
            {
                comparisonIssue = Strings.History_DifferentComputer;
            }
            else
            {
                differences = SystemHistoryDiff.Compare(oldItem.Snapshot, newItem.Snapshot, unchanged.Checked);
            }
        }
        // Lists only the domains present in the new differences. The previous domain is reselected
        // if it still appears; otherwise FindIndex returns -1 and Max turns that into 0, the all
        // entry.
        domainFilter.BeginUpdate();
        try
        {
            domainFilter.Items.Clear();
            domainFilter.Items.Add(new Filter(Strings.History_AllDomains, ""));
            foreach (var id in differences.Select(d => d.Domain).Distinct().Order())
                domainFilter.Items.Add(new Filter(SystemInformationCollector.HistoryDomainLabel(id), id));
            domainFilter.SelectedIndex = Math.Max(0, domainFilter.Items.Cast<Filter>().ToList().FindIndex(f => f.Id == selectedDomain));
        }
        finally { domainFilter.EndUpdate(); }
        FilterChanges();
        UpdateActions();
    }

    /// <summary>
    /// Case-insensitive substring match on the trimmed search text. An empty search matches any row
    /// with at least one non-null value, and null values never match.
    /// </summary>
    private bool Matches(params string?[] values) =>
        values.Any(v => v?.Contains(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) == true);

    /// <summary>
    /// Rebuilds the activity grid from the cached entries using the source, outcome and search
    /// filters. The previous selection is restored by source Id and activity Id.
    /// </summary>
    private void FilterActivities()
    {
        var selected = SelectedActivity;
        activities.SuspendLayout();
        try
        {
            activities.Rows.Clear();
            var source = (sourceFilter.SelectedItem as Filter)?.Id ?? "";
            var state = (stateFilter.SelectedItem as Filter)?.Id ?? "";
            foreach (var row in entries.Where(r => (source.Length == 0 || r.Source.Id == source)
                && (state.Length == 0 || r.Activity.State.ToString() == state)
                && Matches(r.Activity.Title, r.Activity.Target, r.Activity.Details, r.Source.Name)))
            {
                var item = row.Activity;
                // Recovery column: restore is available only when the activity allows it and its
                // source provides a restore; otherwise Restored activities say so, and all others
                // are not restorable.
                var index = activities.Rows.Add(item.At.ToLocalTime().ToString("g"), row.Source.Name,
                    item.Title, item.Target, State(item.State),
                    item.CanRestore && row.Source.Restore is not null ? Strings.History_RestoreAvailable
                        : item.State == HistoryActivityState.Restored ? Strings.History_Restored : Strings.History_NotRestorable);
                activities.Rows[index].Tag = row;
                if (selected?.Source.Id == row.Source.Id && selected.Activity.Id == item.Id)
                    activities.CurrentCell = activities.Rows[index].Cells[0];
            }
        }
        finally { activities.ResumeLayout(); }
        // Tells apart "no activity at all" from "nothing matches the filters".
        activityEmpty.Text = entries.Count == 0 ? Strings.History_ActivityEmpty : Strings.History_NoMatches;
        ShowEmpty(activities, activityEmpty, activities.Rows.Count == 0);
        ShowActivity();
        UpdateSummary();
    }

    /// <summary>
    /// Rebuilds the change grid from the cached differences using the domain filter and the search
    /// text.
    /// </summary>
    private void FilterChanges()
    {
        changes.SuspendLayout();
        try
        {
            changes.Rows.Clear();
            var domain = (domainFilter.SelectedItem as Filter)?.Id ?? "";
            foreach (var change in differences.Where(d => (domain.Length == 0 || d.Domain == domain)
                && Matches(d.Name, d.Domain, d.Property, d.Before, d.After)))
            {
                var index = changes.Rows.Add(Kind(change.Kind), SystemInformationCollector.HistoryDomainLabel(change.Domain), change.Name,
                    change.Property is null ? "" : SystemInformationCollector.HistoryFieldLabel(change.Property),
                    change.Before, change.After);
                changes.Rows[index].Tag = change;
            }
        }
        finally { changes.ResumeLayout(); }
        // Empty text priority: a comparison issue first, then no usable pair (fewer than two
        // snapshots, no baseline, or the same position chosen twice), then no differences, and
        // otherwise a filter mismatch.
        changeEmpty.Text = comparisonIssue
            ?? (snapshots.Count < 2 || baseline.SelectedIndex < 0 || baseline.SelectedIndex == current.SelectedIndex ? Strings.History_SnapshotEmpty
            : differences.Count == 0 ? Strings.History_NoChanges : Strings.History_NoMatches);
        ShowEmpty(changes, changeEmpty, changes.Rows.Count == 0);
        ShowChange();
    }

    /// <summary>
    /// Shows either the grid or its empty label. The label is brought to the front because both
    /// share one panel.
    /// </summary>
    private static void ShowEmpty(Control grid, Control empty, bool show)
    {
        grid.Visible = !show;
        empty.Visible = show;
        if (show) empty.BringToFront();
    }

    /// <summary>
    /// Fills the activity details from the selected row, or shows a selection prompt when there is
    /// none.
    /// </summary>
    private void ShowActivity()
    {
        var row = SelectedActivity;
        activityDetails.Text = row is null ? Strings.History_SelectEntry
            : $"{row.Activity.Title}{Environment.NewLine}{row.Activity.At.ToLocalTime():F} · {row.Source.Name}{Environment.NewLine}"
                + $"{row.Activity.Target}{Environment.NewLine}{State(row.Activity.State)} · "
                + (row.Activity.ByRendaren ? Strings.History_ByRendaren : Strings.History_Observed)
                + $"{Environment.NewLine}{Environment.NewLine}{row.Activity.Details}{Environment.NewLine}{Environment.NewLine}"
                + (row.Activity.CanRestore && row.Source.Restore is not null ? Strings.History_RestoreExplanation : Strings.History_NotRestorable);
        UpdateActions();
    }

    /// <summary>
    /// Details take one of three forms: an explanation for unavailable entries, the before and
    /// after values for a property change, and otherwise every fact of the object in the baseline
    /// and current snapshots, sorted by key.
    /// </summary>
    private void ShowChange()
    {
        var change = SelectedChange;
        if (change is null) { changeDetails.Text = Strings.History_SelectEntry; UpdateActions(); return; }
        var details = new StringBuilder().AppendLine(change.Name).AppendLine(change.Identity)
            .AppendLine(Kind(change.Kind)).AppendLine();
        if (change.Kind == HistoryChangeKind.Unavailable) details.AppendLine(Strings.History_UnavailableExplanation);
        else if (change.Property is not null)
            details.AppendLine(SystemInformationCollector.HistoryFieldLabel(change.Property))
                .AppendLine(Strings.History_Before + ": " + change.Before)
                .AppendLine(Strings.History_After + ": " + change.After);
        else
        {
            foreach (var (label, combo) in new (string Label, RendarenComboBox Box)[]
            {
                (Strings.History_Before, baseline), (Strings.History_After, current)
            })
            {
                details.AppendLine(label + ":");
                // The object is looked up by domain and identity in each picker's snapshot. A side
                // that lacks it prints only its label.
                var item = (combo.SelectedItem as SnapshotItem)?.Snapshot.Objects
                    .FirstOrDefault(o => o.Domain == change.Domain && o.Identity == change.Identity);
                if (item is not null)
                    foreach (var fact in item.Facts.OrderBy(f => f.Key))
                        details.AppendLine(SystemInformationCollector.HistoryFieldLabel(fact.Key) + ": " + fact.Value);
                details.AppendLine();
            }
        }
        changeDetails.Text = details.AppendLine().Append(Strings.History_SnapshotReadOnly).ToString();
        UpdateActions();
    }

    /// <summary>
    /// Totals come from the unfiltered entries and the snapshot list, so filtering does not change
    /// the summary.
    /// </summary>
    private void UpdateSummary()
    {
        summary.Text = string.Format(Strings.History_Summary, entries.Count,
            entries.Count(r => r.Activity.CanRestore && r.Source.Restore is not null), snapshots.Count, 30);
    }
    /// <summary>
    /// Coverage text: an intro, each source's name and coverage, the store directory, any
    /// unreadable snapshot files and any source read errors.
    /// </summary>
    private void UpdateCoverage()
    {
        UpdateSummary();
        coverage.Text = Strings.History_CoverageIntro + Environment.NewLine + Environment.NewLine
            + string.Join(Environment.NewLine + Environment.NewLine, sources.Select(s => s.Name + Environment.NewLine + s.Coverage))
            + Environment.NewLine + Environment.NewLine + Strings.History_Hint + Environment.NewLine + store.DirectoryPath
            + (store.UnreadableFiles.Count == 0 ? "" : Environment.NewLine + Strings.History_InvalidSnapshot + ": " + string.Join(", ", store.UnreadableFiles))
            + (failures.Count == 0 ? "" : Environment.NewLine + Environment.NewLine + Strings.History_SourceErrors
                + Environment.NewLine + string.Join(Environment.NewLine, failures.Select(f => f.Source + ": " + f.Error)));
    }

    /// <summary>
    /// Recomputes every action's enabled state from the busy flag, the selected tab, the grid
    /// contents and the current selections.
    /// </summary>
    private void UpdateActions()
    {
        capture.Enabled = refresh.Enabled = !busy;
        // Export needs rows in the grid of the visible tab. It stays disabled on the coverage tab.
        export.Enabled = !busy && (tabs.SelectedIndex == 0 ? activities.Rows.Count > 0
            : tabs.SelectedIndex == 1 && changes.Rows.Count > 0);
        restore.Enabled = !busy && SelectedActivity is { Activity.CanRestore: true, Source.Restore: not null };
        openActivity.Enabled = !busy && navigate is not null && SelectedActivity?.Activity.Navigation is not null;
        openChange.Enabled = !busy && navigate is not null && SelectedChange?.Navigation is not null;
        // Delete acts on the current picker's snapshot, not on the baseline.
        delete.Enabled = !busy && current.SelectedItem is not null;
        // Unreadable files also enable Clear, even when no readable snapshot is listed.
        clear.Enabled = !busy && snapshots.Count + store.UnreadableFiles.Count > 0;
        baseline.Enabled = current.Enabled = !busy;
    }

    /// <summary>
    /// Asks for confirmation with No as the default button, restores the selected activity,
    /// re-reads every source and reselects the same activity by source Id and activity Id.
    /// </summary>
    private async Task RestoreAsync()
    {
        // busy is checked before the dialog, so no confirmation appears while other work runs.
        if (busy || SelectedActivity is not { } row) return;
        if (RendarenMessageBox.Show(this, string.Format(Strings.History_ConfirmRestore, row.Activity.Title, row.Activity.Target),
            Strings.History_Restore, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        await WorkAsync(async token =>
        {
            var result = await HistoryActivities.RestoreAsync(row, token);
            token.ThrowIfCancellationRequested();
            var refreshed = await HistoryActivities.ReadAsync(sources, token);
            token.ThrowIfCancellationRequested();
            if (IsDisposed) return;
            entries = refreshed.Rows; failures = refreshed.Failures; FilterActivities(); UpdateCoverage();
            status.Text = Strings.History_StateRestored + ": " + result.Title;
            var match = activities.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is HistoryActivityRow candidate
                && candidate.Source.Id == row.Source.Id && candidate.Activity.Id == row.Activity.Id);
            if (match is not null) activities.CurrentCell = match.Cells[0];
            ShowActivity();
        });
    }

    /// <summary>
    /// Does nothing without a target or while busy. The status reports whether the callback showed
    /// the target.
    /// </summary>
    private void Open(HistoryNavigation? target)
    {
        if (target is null || busy) return;
        var shown = navigate?.Invoke(target) == true;
        status.Text = shown ? Strings.History_Opened : Strings.History_NoTarget;
        if (shown) Navigated?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Deletes the snapshot chosen in the current picker after confirmation, then reloads the
    /// pickers and the coverage text.
    /// </summary>
    private void Delete()
    {
        if (busy || current.SelectedItem is not SnapshotItem item || RendarenMessageBox.Show(this,
            Strings.History_ConfirmDelete + Environment.NewLine + item, Strings.History_Title,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        store.Delete(item.Snapshot.Id); ReloadSnapshots(); UpdateCoverage(); status.Text = Strings.History_Ready;
    }
    /// <summary>
    /// Clears the whole store after confirmation, then reloads the pickers and the coverage text.
    /// </summary>
    private void Clear()
    {
        if (busy || RendarenMessageBox.Show(this, Strings.History_ConfirmClear, Strings.History_Title,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        store.Clear(); ReloadSnapshots(); UpdateCoverage(); status.Text = Strings.History_Ready;
    }
    /// <summary>
    /// Writes the rows currently shown (after filtering) as indented JSON: activities on the first
    /// tab, and on any other tab the comparison with both capture times.
    /// </summary>
    private void Export()
    {
        if (busy) return;
        using var dialog = new SaveFileDialog { Filter = "JSON (*.json)|*.json", FileName = "RENDAREN-History.json", AddExtension = true, DefaultExt = "json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        object export = tabs.SelectedIndex == 0
            ? new { schema = "RENDAREN.History.Activities", schemaVersion = 1, exportedAt = DateTimeOffset.UtcNow,
                activities = activities.Rows.Cast<DataGridViewRow>().Select(r => (HistoryActivityRow)r.Tag!).Select(r => new { source = r.Source.Name, r.Activity }).ToArray() }
            : new { schema = "RENDAREN.History.Comparison", schemaVersion = 1,
                before = (baseline.SelectedItem as SnapshotItem)?.Snapshot.CapturedAt,
                after = (current.SelectedItem as SnapshotItem)?.Snapshot.CapturedAt,
                changes = changes.Rows.Cast<DataGridViewRow>().Select(r => (HistoryChange)r.Tag!).ToArray() };
        File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true }));
        status.Text = Strings.History_Exported;
    }
    /// <summary>
    /// Synchronous actions report any exception in the status label instead of letting it escape
    /// the event handler.
    /// </summary>
    private void Run(Action action) { try { action(); } catch (Exception exception) { status.Text = Strings.History_Error + ": " + exception.Message; } }
    /// <summary>
    /// Looks up a localized resource named after the enum value, and falls back to the enum name
    /// when the key is missing.
    /// </summary>
    internal static string State(HistoryActivityState state) => Strings.ResourceManager.GetString("History_Activity_" + state)
        ?? state.ToString();
    /// <summary>
    /// Any value not listed, Unavailable included, is shown as unavailable.
    /// </summary>
    private static string Kind(HistoryChangeKind kind) => kind switch
    {
        HistoryChangeKind.Added => Strings.History_Added,
        HistoryChangeKind.Removed => Strings.History_Removed,
        HistoryChangeKind.Changed => Strings.History_Changed,
        HistoryChangeKind.Unchanged => Strings.History_Unchanged,
        _ => Strings.History_Unavailable,
    };

    /// <summary>
    /// Cancels the lifetime token before the base disposal so that running work sees the
    /// cancellation, and disposes the token source afterwards. Both steps happen only on the first
    /// disposing call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        var canceled = disposing && !IsDisposed;
        if (canceled) lifetime.Cancel();
        base.Dispose(disposing);
        if (canceled) lifetime.Dispose();
    }

    /// <summary>
    /// ToString supplies the text the combo box displays.
    /// </summary>
    private sealed record Filter(string Name, string Id) { public override string ToString() => Name; }
    /// <summary>
    /// Displayed as local capture time, computer and object count, separated by middle dots.
    /// </summary>
    private sealed record SnapshotItem(SystemSnapshot Snapshot)
    {
        public override string ToString() => Snapshot.CapturedAt.ToLocalTime().ToString("g") + " · "
            + Snapshot.Computer + " · " + Snapshot.Objects.Count;
    }
}
