/*
 * A package manager control that lists updates, installed packages, search results, catalog
 * shelves and a queue on tabs, with a detail panel for the current row. It also installs,
 * upgrades, uninstalls or deploys packages. One token source, `running`, allows only one long
 * action at a time: each action returns early while it is set, sets it, and clears it in finally,
 * and SetBusy and UpdateButtons reflect it. The row lists are kept in fields and rebound to the
 * grids as fresh BindingLists by ShowLists, with `presenting` suppressing detail refreshes during
 * rebinding. Per-package outcome text in `outcomes` outlives list rebuilds, and every write
 * operation ends by reloading the installed packages.
 */
using System.ComponentModel;
using TextForms;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.WinGet;

/// <summary>Package manager for Winget and the Microsoft Store.</summary>
public partial class PackageView : UserControl, IPaletteAware
{
    /// <summary>
    /// `running` is the single slot for the long operation that holds the worker; `details` cancels
    /// the detail fetch for the previous selection.
    /// </summary>
    CancellationTokenSource? running, details;
    WinGetStatus? winget;
    /// <summary>
    /// `presenting` mutes CurrentCellChanged while grids are rebound; `updatingMinimumExtent` stops
    /// UpdateMinimumExtent from re-entering through the layout events its own changes raise.
    /// </summary>
    bool presenting, updatingMinimumExtent;
    /// <summary>
    /// When false the control does not connect on Load, prefetches no icons or metadata, and
    /// fetches no online details.
    /// </summary>
    readonly bool usePackageServices;
    Color surface, text, selection, border, header, accent;
    readonly IDisposable? winGetSession;
    bool splitPlaced;
    IconPrefetcher? iconPrefetcher, metadataPrefetcher;
    bool prefetchScheduled;
    CancellationTokenSource? localIconWarmup;
    /// <summary>
    /// Holds the queue hint text from the first ShowElevationNotice call so it can be restored
    /// after the notice.
    /// </summary>
    string? normalQueueHint;
    bool elevationNotice;
    List<PackageRow> installedRows = [], searchRows = [], catalogRows = [];
    /// <summary>
    /// Packages that were uninstalled successfully, keyed by source and id, so their leftover
    /// folders can still be reviewed once they are no longer installed.
    /// </summary>
    readonly Dictionary<string, PackageInfo> folderReviews = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last outcome text per package id, ignoring case; rows rebuilt by a reload, search or browse
    /// start with this status.
    /// </summary>
    readonly Dictionary<string, string> outcomes = new(StringComparer.OrdinalIgnoreCase);
    ThemePalette palette = ThemePalette.Light;

    /// <summary>True while a long-running operation holds the worker.</summary>
    public bool IsBusy => running is not null;

    /// <summary>True while a write operation may be changing the machine.</summary>
    public bool IsOperating { get; private set; }

    /// <summary>Installed package inventory returned by the winget COM API.</summary>
    public IReadOnlyList<PackageRow> InstalledRows => installedRows;

    enum Operation { Upgrade, Install, Uninstall, Deploy }
    static string AllPackages => Strings.Shelf_All;

    /// <summary>Creates the package manager, detects Winget and loads installed packages.</summary>
    public PackageView() : this(true) { }

    /// <summary>
    /// In the designer only InitializeComponent runs. Outside it, the session is acquired before
    /// InitializeExtensions and the handlers are wired. Connecting is deferred to Load and happens
    /// only when package services are on.
    /// </summary>
    internal PackageView(bool usePackageServices)
    {
        InitializeComponent();
        this.usePackageServices = usePackageServices;
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
        AutoScroll = true;
        layout.Layout += (_, _) => UpdateMinimumExtent();
        HandleCreated += (_, _) => UpdateMinimumExtent();
        this.DpiChangedAfterParent += (_, _) => UpdateMinimumExtent();
        winGetSession = PackageAgent.AcquireSession();
        InitializeExtensions();
        foreach (var grid in new[] { updates, installed, results, catalog, facts })
            GridCopy.Attach(grid);
        reload.Click += async (_, _) =>
        {
            // The agent cache is refreshed only when idle; LoadInstalledAsync also returns at once
            // if an operation is running.
            if (running is null) PackageAgent.Refresh();
            await LoadInstalledAsync();
        };
        search.Click += async (_, _) => await SearchAsync();
        query.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SearchAsync(); } };
        upgradeSelected.Click += async (_, _) =>
        {
            // On the updates tab the ticked rows are used; elsewhere the current row is used only
            // if it has an update. Otherwise the list is empty and RunAsync does nothing.
            var rows = lists.SelectedTab != updatesPage ? Current()?.Info.UpdateAvailable == true ? new List<PackageRow> { Current()! } : [] : UpdateRows().Where(r => r.Selected).ToList();
            await RunAsync(Operation.Upgrade, rows);
        };
        upgradeAll.Click += async (_, _) => await RunAsync(Operation.Upgrade, UpdateRows().ToList());
        install.Click += async (_, _) =>
        {
            if (Current() is { Info.Installed: false } row) await RunAsync(Operation.Install, [row]);
        };
        uninstall.Click += async (_, _) =>
        {
            if (Current() is { Info.Installed: true } row) await RunAsync(Operation.Uninstall, [row]);
        };
        reviewFilesButton.Click += (_, _) => ReviewFiles();
        // Cancel only signals the token; the summary changes only for write operations, while
        // loads report cancellation when they end.
        cancel.Click += (_, _) => { running?.Cancel(); if (IsOperating) summary.Text = Strings.Summary_Cancelling; };
        installedFilter.TextChanged += (_, _) => { ShowInstalledList(); ShowDetails(); UpdateButtons(); };
        installed.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || installed.Columns[e.ColumnIndex] != installedSizeColumn) return;
            // The raw value is treated as a nullable long byte count and replaced by display text.
            e.Value = InstalledFactsPresentation.Size(e.Value as long?);
            e.FormattingApplied = true;
        };
        lists.SelectedIndexChanged += (_, _) =>
        {
            ShowDetails(); UpdateButtons();
            if (lists.SelectedTab == searchPage && query.Enabled) query.Focus();
        };
        // The extra "all" entry sits after the shelves, so its index equals Shelves.Count, which
        // BrowseAsync treats as listing every package.
        shelves.Items.AddRange(PackageAgent.Shelves.Select(shelf => shelf.Name).Cast<object>().Append(AllPackages).ToArray());
        shelves.DrawItem += (_, e) =>
        {
            if (e.Index < 0) return;
            // Owner drawing fills the item with the palette selection colour, because the list
            // does not follow the palette by itself.
            using var background = new SolidBrush(e.State.HasFlag(DrawItemState.Selected) ? selection : shelves.BackColor);
            e.Graphics.FillRectangle(background, e.Bounds);
            TextRenderer.DrawText(e.Graphics, shelves.Items[e.Index].ToString(), shelves.Font, Rectangle.Inflate(e.Bounds, -8, 0), shelves.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
        shelves.SelectedIndexChanged += async (_, _) => await BrowseAsync(shelves.SelectedIndex);
        catalogFilter.TextChanged += (_, _) => ShowLists();
        lists.SelectedIndexChanged += (_, _) =>
        {
            // On the first visit to the catalog tab the first shelf is selected automatically, but
            // only when connected and idle.
            if (usePackageServices && lists.SelectedTab == catalogPage && shelves.SelectedIndex < 0 && winget?.Available == true && running is null) shelves.SelectedIndex = 0;
        };
        foreach (DataGridView grid in new[] { updates, installed, results, catalog, queue })
            grid.CurrentCellChanged += (_, _) => { if (!presenting && (grid.Parent == lists.SelectedTab || grid.Parent?.Parent == lists.SelectedTab)) { ShowDetails(); UpdateButtons(); } };
        // Committing the checkbox edit at once raises CellValueChanged right away, so the upgrade
        // buttons follow the tick without the user leaving the cell.
        updates.CurrentCellDirtyStateChanged += (_, _) => { if (updates.IsCurrentCellDirty) updates.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        updates.CellValueChanged += (_, _) => UpdateButtons();
        // Entering the description box collapses any selection to the caret so the text is not
        // shown highlighted.
        description.Enter += (_, _) => description.Select(description.SelectionStart, 0);
        installWinGet.Click += async (_, _) => await InstallWinGetAsync();
        status.Click += (_, _) =>
        {
            // ShowStatus puts technical details in Tag only when connecting fails, so a click
            // opens them only in that case.
            if (status.Tag is string diagnostics && diagnostics.Length > 0)
                RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.WinGet", Strings.Summary_NotAvailable, diagnostics);
        };
        if (usePackageServices) Load += async (_, _) => await ConnectAsync();
        ApplyPalette(ThemeResolver.LoadActive());
    }

    /// <summary>
    /// Re-entrancy and disposal guards come first because changing MinimumSize raises Layout, which
    /// calls this method again. The minimum width is the larger of 284 logical pixels and the two
    /// split panel minimums plus the splitter. The height starts from that value and adds the
    /// heading when it is visible, plus status, toolbar and footer. Only the height is applied
    /// (width 0), and values are written only when they change.
    /// </summary>
    void UpdateMinimumExtent()
    {
        if (updatingMinimumExtent || !RendarenApplication.CanDispatch(this) ||
            IsDisposed || Disposing) return;
        updatingMinimumExtent = true;
        try
        {
            int minimumWidth = Math.Max(
                this.LogicalToDeviceUnits(284), split.Panel1MinSize + split.Panel2MinSize +
                split.SplitterWidth) + split.Margin.Vertical + layout.Padding.Vertical;
            int minimumHeight = minimumWidth;
            if (layout.RowStyles[0].Height > 0f) minimumHeight += heading.Height + heading.Margin.Vertical;
            foreach (var control in new Control[] { status, toolbar, footer })
                minimumHeight += control.Height + control.Margin.Vertical;
            var minimum = new Size(0, minimumHeight);
            if (layout.MinimumSize != minimum) layout.MinimumSize = minimum;
            if (AutoScrollMinSize != minimum) AutoScrollMinSize = minimum;
        }
        finally { updatingMinimumExtent = false; }
    }

    /// <summary>Keeps the first real page and the detail panel proportional.</summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Waits until the splitter has real height; once a placement succeeds, it is never placed
        // again.
        if (splitPlaced || split == null || split.Height <= split.SplitterWidth) return;
        splitPlaced = DpiLayout.SetInitialSplit(split, 0.62f, 160, 120);
        int range = split.Height - split.SplitterWidth;
        // Fallback when SetInitialSplit fails: 60% of the range, clamped to both panel minimums.
        // For example, height 504 and splitter 4 give a range of 500 and a distance of 300.
        // splitPlaced stays false, so later resizes try again.
        if (!splitPlaced && range >= split.Panel1MinSize + split.Panel2MinSize)
            split.SplitterDistance = Math.Clamp(
                (int)(range * 0.60f), split.Panel1MinSize,
                range - split.Panel2MinSize);
    }

    /// <summary>
    /// Busy while the status is queried; if the control is disposed meanwhile it returns without
    /// clearing busy. When winget is available, the installed packages are loaded and the updates
    /// tab is preferred.
    /// </summary>
    async Task ConnectAsync()
    {
        SetBusy(true);
        var state = await PackageAgent.GetStatusAsync();
        if (IsDisposed) return;
        SetBusy(false);
        ShowStatus(state);
        if (state.Available) await LoadInstalledAsync(true);
    }

    internal void ShowStatus(WinGetStatus state)
    {
        winget = state;
        // The install button appears only when winget is missing and the status says it can be
        // installed.
        installWinGet.Visible = installWinGet.Enabled = !state.Available && state.CanInstall;
        if (!state.Available)
        {
            status.Text = state.Error;
            summary.Text = Strings.Summary_NotAvailable;
            status.Tag = state.TechnicalDetails;
            status.Cursor = string.IsNullOrWhiteSpace(state.TechnicalDetails) ? Cursors.Default : Cursors.Hand;
            if (!string.IsNullOrWhiteSpace(state.TechnicalDetails)) description.Text = Strings.TechnicalDetails_ClickStatus;
            // Every action that needs winget is disabled until a later status reports it
            // available.
            foreach (var control in new Control[] { reload, query, search, upgradeSelected, upgradeAll, install, uninstall }) control.Enabled = false;
        }
        else
        {
            reload.Enabled = query.Enabled = search.Enabled = true;
            status.Tag = null; status.Cursor = Cursors.Default;
            status.Text = string.Format(Strings.Status_Connected, state.Version, string.Join(", ", state.Sources)) +
                (PackageAgent.IsElevated ? "" : "\r\n" + Strings.Status_Uac);
        }
        UpdateButtons();
    }

    /// <summary>
    /// Requires the write permission and a yes answer, then holds `running` and IsOperating for the
    /// whole install. After success the button stays disabled, the agent is refreshed and
    /// ConnectAsync runs again to pick up the new winget.
    /// </summary>
    async Task InstallWinGetAsync()
    {
        if (running != null) return;
        if (!RendarenPermissions.Demand(FindForm(), "winget.write", Strings.Setup_Title)) return;
        if (RendarenMessageBox.Show(FindForm(), string.Format(Strings.Setup_Confirm, Environment.UserName, WinGetSetup.SourceText),
                Strings.Setup_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        using var operation = new CancellationTokenSource();
        running = operation;
        IsOperating = true;
        SetBusy(true);
        installWinGet.Enabled = false;
        progress.Value = 0;
        progress.Visible = true;
        var reporter = new Progress<OperationProgress>(p =>
        {
            if (IsDisposed) return;
            progress.Value = Math.Clamp(p.Percent, 0, 100);
            summary.Text = string.Format(Strings.PackageView_Winget, p.Stage, p.Percent);
        });
        bool installed = false;
        try
        {
            await WinGetSetup.InstallAsync(reporter, operation.Token);
            installed = true;
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed) summary.Text = Strings.Setup_Cancelled;
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
            {
                summary.Text = Strings.Setup_Failed;
                description.Text = Strings.TechnicalDetails_Available;
                RendarenErrorDialog.Show(this, Strings.Setup_Title, Strings.Setup_Failed, exception);
            }
        }
        finally
        {
            running = null; IsOperating = false;
            if (!IsDisposed)
            {
                progress.Visible = false;
                SetBusy(false);
                installWinGet.Enabled = !installed;
            }
        }
        if (installed && !IsDisposed)
        {
            PackageAgent.Refresh();
            await ConnectAsync();
        }
    }

    /// <summary>Reads the current installed-package list from the Winget COM API.</summary>
    public async Task LoadInstalledAsync(bool selectUpdates = false)
    {
        // Has a two-minute timeout. It rebuilds installedRows and keeps each row's Selected flag
        // by id, so newly seen packages start ticked. It then rewrites the installed facts on
        // search, catalog and queue rows, and clears them for packages that are no longer
        // installed.
        if (running != null || IsDisposed) return;
        using CancellationTokenSource cts = new(TimeSpan.FromMinutes(2));
        running = cts; SetBusy(true);
        summary.Text = Strings.Summary_Loading;
        try
        {
            var packages = await PackageAgent.GetInstalledAsync(cts.Token);
            if (IsDisposed) return;
            // A duplicate Id, ignoring case, in either the previous rows or the new packages makes
            // ToDictionary throw, which ends in the load-failed branch.
            var previous = installedRows.ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);
            installedRows = packages.Select(p => new PackageRow(p, outcomes.GetValueOrDefault(p.Id, "")) { Selected = !previous.TryGetValue(p.Id, out var old) || old.Selected }).ToList();
            var lookup = packages.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var row in searchRows.Concat(catalogRows).Concat(queueRows))
            {
                PackageInfo refreshed = lookup.TryGetValue(row.Id, out var match)
                    ? row.Info with {
                        Installed = true, InstalledVersion = match.InstalledVersion,
                        UpdateAvailable = match.UpdateAvailable, InstalledId = match.InstalledId,
                        InstalledName = match.InstalledName, InstallLocation = match.InstallLocation,
                        InstalledScope = match.InstalledScope, LocalFacts = match.LocalFacts }
                    : row.Info with {
                        Installed = false, InstalledVersion = "", UpdateAvailable = false,
                        InstalledId = "", InstalledName = "", InstallLocation = "",
                        InstalledScope = "", LocalFacts = null };
                row.Info = refreshed;
            }
            ShowLists();
            // Not awaited: icon warm-up runs in the background after the grids are bound.
            WarmInstalledIcons();
            var updateCount = installedRows.Count(r => r.Info.UpdateAvailable);
            // The tab is switched only when the caller asks, as ConnectAsync does; reloads after
            // an operation leave the tab where it is.
            if (selectUpdates) lists.SelectedTab = updateCount > 0 ? updatesPage : installedPage;
            summary.Text = $"{string.Format(Strings.Summary_Installed, installedRows.Count)} · {(updateCount == 0 ? Strings.Summary_AllCurrent : string.Format(Strings.Summary_Updates, updateCount))}";
        }
        catch (OperationCanceledException) { if (!IsDisposed) summary.Text = Strings.Summary_Cancelled; }
        catch (Exception exception)
        {
            if (!IsDisposed)
            {
                summary.Text = Strings.Summary_LoadFailed;
                description.Text = Strings.TechnicalDetails_Available;
                RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.WinGet", Strings.Summary_LoadFailed, exception);
            }
        }
        finally { running = null; if (!IsDisposed) SetBusy(false); }
    }

    /// <summary>
    /// Needs non-blank trimmed text and a connected winget, with a three-minute timeout. Each
    /// result gets local facts from the matching installed row and its stored outcome as status.
    /// </summary>
    async Task SearchAsync()
    {
        string text = query.Text.Trim();
        if (running != null || text.Length == 0 || winget?.Available != true) return;
        using var operation = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        running = operation; SetBusy(true);
        summary.Text = string.Format(Strings.Search_Running, text);
        try
        {
            var found = await PackageAgent.SearchAsync(text, operation.Token);
            if (IsDisposed) return;
            searchRows = found.Select(p => new PackageRow(WithInstalledFacts(p), outcomes.GetValueOrDefault(p.Id, ""))).ToList();
            ShowLists(); lists.SelectedTab = searchPage;
            // A count of 200 or more uses the alternative wording for a result list that may be
            // cut short.
            summary.Text = found.Count == 0 ? string.Format(Strings.Search_None, text) :
                string.Format(found.Count >= 200 ? Strings.Search_FoundFirst : Strings.Search_Found, found.Count, text);
        }
        catch (OperationCanceledException) { if (!IsDisposed) summary.Text = Strings.Search_Cancelled; }
        catch (Exception exception)
        {
            if (!IsDisposed)
            {
                summary.Text = Strings.Search_Failed;
                description.Text = Strings.TechnicalDetails_Available;
                RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.WinGet", Strings.Search_Failed, exception);
            }
        }
        finally { running = null; if (!IsDisposed) SetBusy(false); }
    }

    /// <summary>
    /// Needs idle state, at least one row, the write permission (prompted with the first row's
    /// name) and a yes answer. The confirmation lists at most 8 rows; for 11 rows it shows 8
    /// bullets and a line for 3 more. Uninstall shows installed versions, defaults to No and uses a
    /// warning icon.
    /// </summary>
    async Task RunAsync(Operation kind, IReadOnlyList<PackageRow> rows)
    {
        if (running != null || rows.Count == 0) return;
        if (!RendarenPermissions.Demand(FindForm(), "winget.write", rows[0].Name)) return;
        string list = string.Join("\r\n", rows.Take(8).Select(r => $"• {r.Name} ({(kind == Operation.Uninstall ? r.InstalledVersion : r.AvailableVersion)})"));
        if (rows.Count > 8) list += "\r\n• … " + string.Format(Strings.Confirm_More, rows.Count - 8);
        string message = kind switch
        {
            Operation.Deploy => string.Format(Strings.Confirm_Deploy, rows.Count, list),
            Operation.Upgrade => string.Format(Strings.Confirm_Upgrade, rows.Count, list),
            Operation.Install => string.Format(Strings.Confirm_Install, list.Replace("()", "(" + Strings.Confirm_Latest + ")"), rows[0].Id, rows[0].Source),
            _ => string.Format(Strings.Confirm_Uninstall, list, rows[0].Id),
        };
        string title = kind switch { Operation.Upgrade => Strings.Title_Upgrade, Operation.Install => Strings.Title_Install, Operation.Deploy => Strings.Title_Deploy, _ => Strings.Title_Uninstall };
        if (RendarenMessageBox.Show(FindForm(), message, title, MessageBoxButtons.YesNo,
                kind == Operation.Uninstall ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                kind == Operation.Uninstall ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
        PackageAgent.AllowInstallerForeground();

        // From here on `rows` are queue rows, so every status written below shows on the queue
        // tab.
        rows = StageOperation(kind, rows);
        using var operation = new CancellationTokenSource();
        running = operation; IsOperating = true; SetBusy(true);
        // Every row starts with the pending status text; the sweep after the loop relies on it to
        // find rows that never started.
        foreach (var row in rows) { row.Pending = false; row.Status = Strings.Row_Pending; }
        lists.SelectedTab = queuePage; ShowElevationNotice(!PackageAgent.IsElevated);
        progress.Value = 0; progress.Visible = true;
        var results = new List<OperationResult>();
        try
        {
            // Cancellation is checked between packages; the package in progress receives the token
            // and may stop partway.
            for (int i = 0; i < rows.Count && !operation.IsCancellationRequested; i++)
            {
                // `finished` makes progress reports that arrive after the call has returned do
                // nothing, so a late report cannot overwrite the final outcome text.
                var row = rows[i]; int index = i + 1; bool finished = false;
                var reporter = new Progress<OperationProgress>(p =>
                {
                    if (IsDisposed || finished) return;
                    row.Status = $"{p.Stage} {p.Percent} %"; // Installer/download progress must update the visible outcome, not only the footer.
                    progress.Value = Math.Clamp(p.Percent, 0, 100);
                    summary.Text = string.Format(Strings.Summary_Progress, index, rows.Count, p.Stage, p.Percent, row.Name);
                });
                try
                {
                    row.Status = Strings.Row_Checking;
                    var result = kind switch
                    {
                        Operation.Deploy => await PackageDeployment.RunAsync(row.Info, reporter, operation.Token),
                        Operation.Upgrade => await PackageAgent.UpgradeAsync(row.Info, reporter, operation.Token),
                        Operation.Install => await PackageAgent.InstallAsync(row.Info, reporter, operation.Token),
                        _ => await PackageAgent.UninstallAsync(row.Info, reporter, operation.Token),
                    };
                    results.Add(result);
                    if (kind == Operation.Uninstall) RecordUninstall(row.Info, result);
                    // Success shows the upgraded text for upgrades and the agent's status
                    // otherwise; failure shows the status plus the error code in parentheses when
                    // there is one. A reboot suffix is added in both cases.
                    string outcome = (result.Succeeded
                        ? kind == Operation.Upgrade ? Strings.Row_Upgraded : result.Status
                        : result.Status + (result.ErrorCode.Length > 0 ? " (" + result.ErrorCode + ")" : "")) +
                        (result.RebootRequired ? " · " + Strings.Row_RestartRequired : "");
                    outcomes[row.Id] = row.Status = outcome;
                }
                catch (OperationCanceledException) { outcomes[row.Id] = row.Status = Strings.Row_Cancelled; }
                catch (Exception) { outcomes[row.Id] = row.Status = Strings.Row_Failed; }
                finally { finished = true; }
            }
            // Rows never attempted end as cancelled.
            foreach (var unattempted in rows.Where(r => r.Status == Strings.Row_Pending))
                outcomes[unattempted.Id] = unattempted.Status = Strings.Row_Cancelled;
        }
        finally
        {
            running = null; IsOperating = false;
            if (!IsDisposed) { progress.Visible = false; ShowElevationNotice(false); SetBusy(false); }
        }
        if (IsDisposed) return;
        // The done text is built before the reload and put in front of the summary that the reload
        // writes, for example "2 of 3 done · restart required." followed by the installed counts.
        int succeeded = results.Count(r => r.Succeeded);
        string done = $"{string.Format(Strings.Summary_Done, succeeded, rows.Count)}{(results.Any(r => r.RebootRequired) ? " · " + Strings.Row_RestartRequired : "")}.";
        await LoadInstalledAsync();
        if (!IsDisposed) summary.Text = done + " " + summary.Text;
    }

    /// <summary>
    /// Fills the lists from supplied data without the agent, assuming winget is available if no
    /// status has been set yet.
    /// </summary>
    internal void Present(IEnumerable<PackageInfo> installedPackages, IEnumerable<PackageInfo> searchResults)
    {
        winget ??= new WinGetStatus(true, "", [], null);
        installedRows = installedPackages.Select(p => new PackageRow(p, "")).ToList();
        searchRows = searchResults.Select(p => new PackageRow(p, "")).ToList();
        ShowLists();
    }

    /// <summary>
    /// Has a five-minute timeout. An index at or past the shelf count lists every package with a
    /// progress bar; a single shelf shows none. Installed facts are merged by id from
    /// installedRows, and a duplicate id there makes ToDictionary throw into the failure branch.
    /// </summary>
    async Task BrowseAsync(int shelf)
    {
        if (shelf < 0 || running != null || winget?.Available != true) return;
        using var operation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        running = operation; SetBusy(true);
        var all = shelf >= PackageAgent.Shelves.Count;
        summary.Text = all ? Strings.Browse_LoadingAll : string.Format(Strings.Browse_LoadingShelf, PackageAgent.Shelves[shelf].Name);
        progress.Value = 0; progress.Visible = all;
        try
        {
            var reporter = new Progress<int>(p =>
            {
                if (IsDisposed) return;
                progress.Value = Math.Clamp(p, 0, 100);
                summary.Text = string.Format(Strings.Browse_Progress, p);
            });
            var packages = all ? await PackageAgent.ListAllAsync(reporter, operation.Token)
                : await PackageAgent.BrowseAsync(PackageAgent.Shelves[shelf], operation.Token);
            if (IsDisposed) return;
            var installedById = installedRows.ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);
            catalogRows = packages.Select(p =>
            {
                if (!installedById.TryGetValue(p.Id, out var installed))
                    return new PackageRow(p, outcomes.GetValueOrDefault(p.Id, ""));
                p = p with {
                Installed = true,
                InstalledVersion = installed.InstalledVersion,
                UpdateAvailable = installed.Info.UpdateAvailable,
                InstalledId = installed.Info.InstalledId,
                InstalledName = installed.Info.InstalledName,
                InstallLocation = installed.Info.InstallLocation,
                InstalledScope = installed.Info.InstalledScope,
                LocalFacts = installed.Info.LocalFacts };
                return new PackageRow(p, outcomes.GetValueOrDefault(p.Id, ""));
            }).ToList();
            ShowLists();
            summary.Text = string.Format(Strings.Browse_Loaded, catalogRows.Count, catalogRows.Count(r => r.Info.Installed));
        }
        catch (OperationCanceledException) { if (!IsDisposed) summary.Text = Strings.Summary_Cancelled; }
        catch (Exception exception)
        {
            if (!IsDisposed)
            {
                summary.Text = Strings.Browse_Failed;
                description.Text = Strings.TechnicalDetails_Available;
                RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.WinGet", Strings.Browse_Failed, exception);
            }
        }
        finally
        {
            running = null;
            if (!IsDisposed) { progress.Visible = false; SetBusy(false); }
        }
    }

    IEnumerable<PackageRow> UpdateRows() => installedRows.Where(r => r.Info.UpdateAvailable);
    /// <summary>
    /// The search page and any other tab fall through to the results grid.
    /// </summary>
    DataGridView CurrentGrid => lists.SelectedTab == queuePage ? queue : lists.SelectedTab == updatesPage ? updates : lists.SelectedTab == installedPage ? installed : lists.SelectedTab == catalogPage ? catalog : results;
    PackageRow? Current() => CurrentGrid.CurrentRow?.DataBoundItem as PackageRow;

    /// <summary>
    /// Every space-separated term must appear, ignoring case, in the row's name, id, publisher or
    /// local location; for example "micro edge" needs both words. The previously current package is
    /// reselected by id. `presenting` is saved and restored because ShowLists calls this while it
    /// is already set.
    /// </summary>
    void ShowInstalledList()
    {
        string? id = (installed.CurrentRow?.DataBoundItem as PackageRow)?.Id;
        string[] terms = installedFilter.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool wasPresenting = presenting;
        presenting = true;
        try
        {
            installed.DataSource = new BindingList<PackageRow>(installedRows.Where(r =>
                terms.All(t => $"{r.Name} {r.Id} {r.Publisher} {r.Info.LocalFacts?.Location}"
                    .Contains(t, StringComparison.CurrentCultureIgnoreCase))).ToList());
            if (id is not null)
                foreach (DataGridViewRow row in installed.Rows)
                    if (row.DataBoundItem is PackageRow found && found.Id == id)
                    { installed.CurrentCell = row.Cells[1]; break; }
        }
        finally { presenting = wasPresenting; }
    }

    static string FolderReviewKey(PackageInfo package) => package.Source + "\n" + package.Id;

    /// <summary>
    /// A package is recorded for folder review only when the uninstall succeeded and the result
    /// refers to the same id.
    /// </summary>
    internal void RecordUninstall(PackageInfo package, OperationResult result)
    {
        if (result.Succeeded && result.Id.Equals(package.Id, StringComparison.OrdinalIgnoreCase))
            folderReviews[FolderReviewKey(package)] = package;
        UpdateButtons();
    }

    /// <summary>
    /// Copies only local facts, install location and scope; installed flag and versions keep the
    /// search result's values.
    /// </summary>
    PackageInfo WithInstalledFacts(PackageInfo package)
    {
        var installed = installedRows.FirstOrDefault(row => row.Id.Equals(package.Id, StringComparison.OrdinalIgnoreCase));
        if (installed is null) return package;
        return package with {
            LocalFacts = installed.Info.LocalFacts,
            InstallLocation = installed.Info.InstallLocation,
            InstalledScope = installed.Info.InstalledScope
        };
    }

    PackageInfo? FolderReviewPackage()
    {
        var row = Current();
        if (row is null) return null;
        // Installed rows review their own info; otherwise a package recorded by a successful
        // uninstall is used, if one exists.
        return row.Info.Installed ? row.Info : folderReviews.GetValueOrDefault(FolderReviewKey(row.Info));
    }

    void ReviewFiles()
    {
        if (running != null || FolderReviewPackage() is not { } package) return;
        using var form = new PackageFolderForm();
        form.UseTheme(palette);
        // The second argument is true when the current row is not installed, meaning its folders
        // are reviewed after uninstall.
        form.Present(package, Current()?.Info.Installed != true);
        form.ShowDialog(FindForm());
    }

    /// <summary>
    /// Every grid receives a new BindingList, so current cells change without triggering detail
    /// refreshes while `presenting` is set. The catalog filter matches name and id only. Details
    /// and buttons are refreshed once at the end.
    /// </summary>
    void ShowLists()
    {
        presenting = true;
        try
        {
            updates.DataSource = new BindingList<PackageRow>(UpdateRows().ToList());
            ShowInstalledList();
            results.DataSource = new BindingList<PackageRow>(searchRows);
            updatesPage.Text = string.Format(Strings.PackageView_Updates, UpdateRows().Count());
            installedPage.Text = $"{Strings.Page_Installed} ({installedRows.Count})";
            searchPage.Text = searchRows.Count > 0 ? $"{Strings.Page_Search} ({searchRows.Count})" : Strings.Page_Search;
            string[] catalogTerms = catalogFilter.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            catalog.DataSource = new BindingList<PackageRow>(catalogRows.Where(r =>
                catalogTerms.All(t => (r.Name + " " + r.Id).Contains(t, StringComparison.CurrentCultureIgnoreCase))).ToList());
            catalogPage.Text = catalogRows.Count > 0 ? $"{Strings.Page_Catalog} ({catalogRows.Count})" : Strings.Page_Catalog;
        }
        finally { presenting = false; }
        ShowDetails(); UpdateButtons();
    }

    /// <summary>
    /// Fire-and-forget wrapper so event handlers can start the async detail load and still show a
    /// failure message.
    /// </summary>
    async void ShowDetails()
    {
        try { await ShowDetailsAsync(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { if (!IsDisposed) description.Text = Strings.Details_Failed; }
    }

    /// <summary>
    /// Cancels the previous fetch and fills the local facts at once. Online details are fetched
    /// only for rows with a source when services are on. The result is dropped if the selection
    /// changed meanwhile. A missing publisher or available version is written back into the row,
    /// and up to 8 more versions are listed after skipping the first entry.
    /// </summary>
    async Task ShowDetailsAsync()
    {
        details?.Cancel(); facts.Rows.Clear(); description.Clear();
        if (Current() is not { } row) return;
        var p = row.Info;
        foreach (var (name, value) in new[] { (Strings.Fact_Name, p.Name), (Strings.PackageView_Id, p.Id), (Strings.Fact_Publisher, p.Publisher), (Strings.Fact_Installed, p.InstalledVersion), (Strings.Fact_Available, p.AvailableVersion), (Strings.Fact_Source, row.Source), (Strings.PackageView_Status, row.Status) })
            if (value.Length > 0) facts.Rows.Add(name, value);
        foreach (var (name, value) in InstalledFactsPresentation.Facts(p)) facts.Rows.Add(name, value);
        if (p.Source.Length == 0 || !usePackageServices) { description.Text = Strings.Details_NoSource; return; }
        using var cts = details = new CancellationTokenSource();
        try
        {
            var info = await PackageAgent.GetDetailsAsync(p, cts.Token);
            if (IsDisposed || cts.IsCancellationRequested || Current() != row) return;
            if (p.AvailableVersion.Length == 0 && info.AvailableVersion.Length > 0)
            {
                row.Info = row.Info with { AvailableVersion = info.AvailableVersion };
                facts.Rows.Add(Strings.Fact_Available, info.AvailableVersion);
            }
            if (info.Publisher.Length > 0 && p.Publisher.Length == 0)
            {
                row.Info = row.Info with { Publisher = info.Publisher };
                facts.Rows.Add(Strings.Fact_Publisher, info.Publisher);
            }
            foreach (var (name, value) in new[] { (Strings.Fact_License, info.License), (Strings.Fact_Website, info.Homepage), (Strings.Fact_ReleaseNotes, info.ReleaseNotesUrl), (Strings.Fact_MoreVersions, string.Join(", ", info.Versions.Skip(1).Take(8))) })
                if (value.Length > 0) facts.Rows.Add(name, value);
            // Normalising "\n" to "\r\n" turns existing "\r\n" into "\r\r\n", which the second
            // Replace collapses; "a\r\nb" ends as "a\r\nb" again.
            description.Text = info.Name + "\r\n\r\n" + info.Description.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
            description.Select(0, 0);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!IsDisposed && Current() == row) description.Text = Strings.Details_Failed + " " + FirstLine(exception.Message); }
        finally { if (details == cts) details = null; }
    }

    /// <summary>
    /// The update checkboxes become read-only while busy so the selection cannot change under a
    /// running operation.
    /// </summary>
    void SetBusy(bool busy)
    {
        reload.Enabled = search.Enabled = query.Enabled = shelves.Enabled = !busy;
        cancel.Enabled = busy;
        updates.Columns["updatesSelectedColumn"]!.ReadOnly = busy;
        UpdateButtons();
    }

    /// <summary>
    /// Visibility depends on the selected tab and on whether an operation is running. Enabled
    /// states also need winget available and a suitable current row. Review is enabled when
    /// PackageFolderReview finds a root for the local location or the install location.
    /// </summary>
    void UpdateButtons()
    {
        bool updatesTab = lists.SelectedTab == updatesPage;
        bool installedTab = lists.SelectedTab == installedPage;
        bool browseTab = lists.SelectedTab == searchPage || lists.SelectedTab == catalogPage;
        upgradeAll.Visible = updatesTab && running == null;
        reload.Visible = running == null;
        cancel.Visible = running != null;
        upgradeSelected.Visible = updatesTab;
        install.Visible = browseTab;
        uninstall.Visible = installedTab;
        propertiesButton.Visible = lists.SelectedTab != queuePage;
        reviewFilesButton.Visible = installedTab;
        addToQueue.Visible = lists.SelectedTab != queuePage;
        bool available = running == null && winget?.Available == true;
        upgradeSelected.Enabled = available && (lists.SelectedTab == updatesPage
            ? UpdateRows().Any(r => r.Selected) : Current()?.Info.UpdateAvailable == true);
        upgradeAll.Enabled = available && UpdateRows().Any();
        install.Enabled = available && Current() is { Info.Installed: false };
        uninstall.Enabled = available && Current() is { Info.Installed: true };
        addToQueue.Enabled = available && lists.SelectedTab != queuePage
            && Current()?.Info.Source.Length > 0;
        propertiesButton.Enabled = Current() is not null;
        var review = FolderReviewPackage();
        reviewFilesButton.Enabled = running is null &&
            PackageFolderReview.Root(review?.LocalFacts?.Location ?? review?.InstallLocation) is not null;
        queueStart.Enabled = available && queueRows.Any(r => r.Pending);
        queueRemove.Enabled = running == null && queueRows.Count > 0;
        bundleLoad.Enabled = running == null; bundleSave.Enabled = running == null;
    }

    /// <summary>Applies the host's current light or dark palette.</summary>
    public void ApplyPalette(ThemePalette value)
    {
        palette = value;
        surface = value.Surface; text = value.Text; selection = value.Selection; border = value.Border; header = value.Header; accent = value.Accent;
        ColourControl(this);
        foreach (var grid in new[] { updates, installed, results, catalog, facts, queue })
        {
            grid.BackgroundColor = surface; grid.EnableHeadersVisualStyles = false;
            grid.GridColor = border;
            grid.DefaultCellStyle.BackColor = surface; grid.DefaultCellStyle.ForeColor = text;
            grid.DefaultCellStyle.SelectionBackColor = selection; grid.DefaultCellStyle.SelectionForeColor = text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = header; grid.ColumnHeadersDefaultCellStyle.ForeColor = text;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = header; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = text;
        }
        foreach (var button in new RendarenButton[] { reload, search, upgradeSelected, upgradeAll, install, uninstall, cancel, addToQueue, propertiesButton, reviewFilesButton, bundleSave, bundleLoad, queueStart, queueRemove })
        { PaletteControls.Apply(button, value); button.FlatAppearance.BorderColor = updates.GridColor; }
        // Re-applied so the notice colours follow the new palette.
        ShowElevationNotice(elevationNotice);
        lists.Invalidate();
    }

    void ColourControl(Control control)
    {
        control.BackColor = surface; control.ForeColor = text;
        foreach (Control child in control.Controls) ColourControl(child);
    }

    /// <summary>
    /// Keeps the text before the first newline; Trim removes a trailing "\r" from Windows line
    /// endings.
    /// </summary>
    static string FirstLine(string message) => message.Split('\n', 2)[0].Trim();

    /// <summary>
    /// The original hint is captured once, before the first change. While visible, the notice uses
    /// the selection colour and the alert accessible role.
    /// </summary>
    internal void ShowElevationNotice(bool visible)
    {
        normalQueueHint ??= queueHint.Text;
        elevationNotice = visible;
        queueHint.Text = visible ? Strings.Queue_ElevationNotice : normalQueueHint;
        queueHint.BackColor = visible ? selection : surface;
        queueHint.ForeColor = text;
        queueHint.AccessibleRole = visible ? AccessibleRole.Alert : AccessibleRole.StaticText;
    }
}
