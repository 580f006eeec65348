/*
 * Keeps the package queue, opens bundle and property dialogs, and lazily loads icons and
 * publisher/version metadata for the grid rows on screen. Grid events such as formatting,
 * scrolling, resizing, binding and tab changes all call ScheduleIconPrefetch. It collapses a burst
 * of them into one posted callback, which passes the visible rows to two IconPrefetcher instances.
 * Those call LoadIconAsync and LoadMetadataAsync, which share per-key task dictionaries so
 * repeated requests for one package reuse a single task. Every load observes iconLifetime, and
 * DisposeExtensions cancels it before releasing images.
 */
using System.ComponentModel;
using RENDAREN.UI.WinForms;

namespace RENDAREN.WinGet;

public partial class PackageView
{
    /// <summary>
    /// Images fetched by RemotePackageIcons are kept here so DisposeExtensions can dispose them;
    /// local icons belong to `icons` and are released with it.
    /// </summary>
    readonly List<Image> remoteImages = [];
    /// <summary>
    /// Bound to the queue grid; its ListChanged handler keeps the queue tab caption count and the
    /// button states current.
    /// </summary>
    readonly BindingList<PackageRow> queueRows = new();
    readonly PackageIcons icons = new();
    readonly CancellationTokenSource iconLifetime = new();
    /// <summary>
    /// Icon tasks keyed by source, id and installed version, ignoring case, so concurrent callers
    /// for the same package await one load.
    /// </summary>
    readonly Dictionary<string, Task<Image?>> iconLoads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rows whose metadata fetch has ended, successfully or not; ScheduleIconPrefetch skips them so
    /// scrolling does not request them again.
    /// </summary>
    readonly HashSet<PackageRow> metadataLoaded = [];
    /// <summary>
    /// Metadata tasks keyed by source and id; a failed entry is removed so a different row object
    /// for the same package can fetch again.
    /// </summary>
    readonly Dictionary<string, Task<PackageInfo>> metadataLoads = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Called from the constructor after the session is acquired; wires the queue, the bundle
    /// buttons and the shared grid handlers.
    /// </summary>
    void InitializeExtensions()
    {
        // Both prefetchers are the same type and differ only in the loader delegate they call for
        // each requested row.
        iconPrefetcher = new IconPrefetcher(LoadIconAsync);
        metadataPrefetcher = new IconPrefetcher(LoadMetadataAsync);
        lists.SelectedIndexChanged += (_, _) => ScheduleIconPrefetch();
        HandleCreated += (_, _) => ScheduleIconPrefetch();
        queue.DataSource = queueRows;
        queueRows.ListChanged += (_, _) => { queuePage.Text = $"{Strings.Page_Queue} ({queueRows.Count})"; UpdateButtons(); };
        addToQueue.Click += (_, _) =>
        {
            // Sorting by grid index queues packages in display order rather than in the order they
            // were selected.
            var rows = CurrentGrid.SelectedRows.Cast<DataGridViewRow>()
                .OrderBy(r => r.Index).Select(r => r.DataBoundItem).OfType<PackageRow>().ToArray();
            Enqueue(rows.Select(r => r.Info));
            // The count covers every pending row in the queue, including rows that were already
            // pending before this click.
            summary.Text = string.Format(Strings.Queue_Added, queueRows.Count(r => r.Pending), Strings.Page_Queue);
        };
        propertiesButton.Click += (_, _) => OpenProperties();
        // Only rows still marked pending are sent; Deploy mode runs these queue rows directly
        // without staging copies.
        queueStart.Click += async (_, _) => await RunAsync(Operation.Deploy, queueRows.Where(r => r.Pending).ToList());
        queueRemove.Click += (_, _) =>
        {
            // Removal is blocked during an operation because RunAsync is still iterating the
            // staged queue rows.
            if (running != null) return;
            foreach (var row in queue.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<PackageRow>().ToArray())
                queueRows.Remove(row);
        };
        bundleSave.Click += (_, _) => EditBundle();
        bundleLoad.Click += (_, _) => LoadBundleDialog();
        foreach (var grid in new[] { updates, installed, results, catalog, queue })
        {
            // Checkbox cells are excluded so ticking a row in the updates grid does not also open
            // the properties dialog.
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex] is not DataGridViewCheckBoxColumn) OpenProperties(); };
            grid.CellFormatting += (_, e) =>
            {
                if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex] is DataGridViewImageColumn &&
                    grid.Rows[e.RowIndex].DataBoundItem is PackageRow row)
                {
                    // Rows without a loaded icon show the shared fallback image instead of an
                    // empty cell.
                    e.Value = row.Icon ?? icons.Fallback;
                    e.FormattingApplied = true;
                    // Only displayed rows trigger a prefetch; repeated calls during one paint
                    // collapse into a single scheduled pass.
                    if (row.Icon is null && grid.Rows[e.RowIndex].Displayed) ScheduleIconPrefetch();
                }
            };
            grid.DataBindingComplete += (_, _) => ScheduleIconPrefetch();
            grid.Scroll += (_, _) => ScheduleIconPrefetch();
            grid.SizeChanged += (_, _) => ScheduleIconPrefetch();
        }
        GridCopy.Attach(queue);
    }

    /// <summary>
    /// Ignored during an operation, and packages without a source are skipped. A matching row that
    /// is still pending is left as it is. A matching row that has already run (Pending false) is
    /// removed and re-added as a fresh ready row at the end of the list.
    /// </summary>
    internal void Enqueue(IEnumerable<PackageInfo> packages)
    {
        if (running != null) return;
        foreach (var package in packages.Where(p => !string.IsNullOrWhiteSpace(p.Source)))
        {
            var existing = queueRows.FirstOrDefault(r => SamePackage(r.Info, package));
            if (existing is null || !existing.Pending)
            {
                if (existing is not null) queueRows.Remove(existing);
                queueRows.Add(new PackageRow(package, Strings.Row_Ready) { Pending = true, Action = Strings.Action_InstallOrUpgrade });
            }
        }
    }

    /// <summary>
    /// Identity is Id plus Source, both compared ignoring case, so the same Id from two sources
    /// counts as two packages.
    /// </summary>
    static bool SamePackage(PackageInfo a, PackageInfo b)
        => string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.Source, b.Source, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For Deploy the rows are already queue rows. For the other kinds each row is copied into the
    /// queue with an action label and an empty status, replacing any matching entry. The copies are
    /// returned so that progress and outcomes are written to queue rows, not to rows in the source
    /// lists.
    /// </summary>
    IReadOnlyList<PackageRow> StageOperation(Operation kind, IReadOnlyList<PackageRow> rows)
    {
        if (kind == Operation.Deploy) return rows;
        var staged = new List<PackageRow>();
        foreach (var row in rows)
        {
            var existing = queueRows.FirstOrDefault(r => SamePackage(r.Info, row.Info));
            if (existing is not null) queueRows.Remove(existing);
            var clone = new PackageRow(row.Info, "") { Icon = row.Icon,
                Action = kind switch { Operation.Upgrade => Strings.Action_Upgrade,
                    Operation.Uninstall => Strings.Action_Uninstall, _ => Strings.Action_Install } };
            queueRows.Add(clone); staged.Add(clone);
        }
        return staged;
    }

    /// <summary>
    /// Refused only while a write operation is in progress. Without a bundle, the initial contents
    /// come from the queue rows that have a source. On OK, the edited packages are queued with
    /// empty version fields and keep their InstallerOverride.
    /// </summary>
    void EditBundle(PackageBundle? bundle = null)
    {
        if (IsOperating) return;
        using var editor = new BundleEditorForm();
        // Passed as a lazy sequence over the catalog, search and installed lists, so the editor
        // sees their contents at the time it enumerates them.
        var catalog = catalogRows.Concat(searchRows).Concat(installedRows).Select(r => r.Info);
        var initial = bundle ?? new PackageBundle(1, Strings.Bundle_DefaultName, queueRows
            .Where(r => r.Info.Source.Length > 0)
            .Select(r => new BundlePackage(r.Id, r.Name, r.Info.Source)).ToList());
        editor.UseTheme(palette);
        editor.Present(initial, catalog, CachedPackageIconAsync);
        if (editor.ShowDialog(FindForm()) != DialogResult.OK) return;
        Enqueue(editor.Bundle.Packages.Select(p =>
            new PackageInfo(p.Id, p.Name, "", "", "", p.Source, false, false)
            { InstallerOverride = p.InstallerOverride }));
        lists.SelectedTab = queuePage;
        summary.Text = string.Format(Strings.Bundle_Queued, editor.Bundle.Name, editor.Bundle.Packages.Count);
    }

    void LoadBundleDialog()
    {
        using var open = new OpenFileDialog { Filter = Strings.Bundle_Filter + " (*.cpsbundle.json)|*.cpsbundle.json|" +
            Strings.Bundle_JsonFilter + " (*.json)|*.json", Multiselect = false };
        if (open.ShowDialog(FindForm()) == DialogResult.OK) OpenBundle(open.FileName);
    }

    /// <summary>
    /// Any exception from reading the file or from the editor is shown as an error message box
    /// instead of propagating to the caller.
    /// </summary>
    public void OpenBundle(string path)
    {
        try { EditBundle(PackageBundle.Read(Path.GetFullPath(path))); }
        catch (Exception exception) { RendarenMessageBox.Show(FindForm(), exception.Message, Strings.Bundle_LoadTitle, MessageBoxButtons.OK,
            MessageBoxIcon.Error); }
    }

    void OpenProperties()
    {
        if (Current() is not { } row) return;
        using var form = new PackagePropertiesForm();
        form.UseTheme(palette);
        form.Present(row.Info, row.Icon ?? icons.Fallback, CachedPackageIconAsync);
        form.ShowDialog(FindForm());
    }

    /// <summary>
    /// The prefetchScheduled flag lets only one callback be posted at a time, and the callback
    /// clears it before doing any work so later events can schedule again. Nothing is scheduled
    /// when package services are off, the control is disposed or cannot dispatch, or loading has
    /// been cancelled.
    /// </summary>
    void ScheduleIconPrefetch()
    {
        if (!usePackageServices || prefetchScheduled || IsDisposed ||
            !RendarenApplication.CanDispatch(this) ||
            iconLifetime.IsCancellationRequested) return;
        prefetchScheduled = true;
        BeginInvoke(() =>
        {
            prefetchScheduled = false;
            if (IsDisposed || iconLifetime.IsCancellationRequested) return;
            var grid = CurrentGrid;
            // FirstDisplayedScrollingRowIndex is -1 when there are no rows, so it is raised to 0,
            // and the visible count is raised to at least 1.
            int first = Math.Max(0, grid.FirstDisplayedScrollingRowIndex);
            int visible = Math.Max(1, grid.DisplayedRowCount(false));
            var rows = IconPrefetcher.Window(first, visible, grid.RowCount)
                .Select(i => grid.Rows[i].DataBoundItem).OfType<PackageRow>().ToArray();
            iconPrefetcher?.Request(rows.Where(r => r.Icon is null));
            // Metadata is requested only for rows with a source that have not been handled yet and
            // still lack a publisher or an available version.
            metadataPrefetcher?.Request(rows.Where(r => r.Info.Source.Length > 0 &&
                !metadataLoaded.Contains(r) && (r.Publisher.Length == 0 || r.AvailableVersion.Length == 0)));
        });
    }

    /// <summary>
    /// Awaits the shared task for the key and copies publisher and available version into a new
    /// Info record. Cancellation leaves the row unmarked; any other failure marks it as handled.
    /// </summary>
    async Task LoadMetadataAsync(PackageRow row)
    {
        var key = row.Info.Source + "\n" + row.Id;
        try
        {
            if (!metadataLoads.TryGetValue(key, out var load))
                metadataLoads[key] = load = PackageAgent.GetSummaryAsync(row.Info, iconLifetime.Token);
            var fetched = await load;
            if (IsDisposed || iconLifetime.IsCancellationRequested) return;
            row.Info = row.Info with { Publisher = fetched.Publisher, AvailableVersion = fetched.AvailableVersion };
            metadataLoaded.Add(row); // Completed; never fetched again.
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            metadataLoads.Remove(key);
            metadataLoaded.Add(row); // Avoid repeated failing metadata requests while scrolling.
        }
    }

    async Task LoadIconAsync(PackageRow row)
    {
        if (row.Icon is not null) return;
        // Setting the fallback first gives the row a non-null icon, so the prefetch filter and
        // CellFormatting stop requesting it while the load runs; after a failure the row keeps the
        // fallback.
        row.Icon = icons.Fallback;
        try
        {
            var image = await CachedPackageIconAsync(row.Info);
            if (!IsDisposed && !iconLifetime.IsCancellationRequested && image is not null) row.Icon = image;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Including the installed version in the key makes a package look up its icon again after an
    /// upgrade. The editor and properties dialogs use the same cache.
    /// </summary>
    Task<Image?> CachedPackageIconAsync(PackageInfo package)
    {
        var key = package.Source + "\n" + package.Id + "\n" + package.InstalledVersion;
        if (!iconLoads.TryGetValue(key, out var load))
            iconLoads[key] = load = LoadPackageIconAsync(package);
        return load;
    }

    /// <summary>
    /// Cancels any earlier warm-up and links a new source to the control lifetime. The installed
    /// rows are snapshotted, and the local icon index is read on a worker thread. The Progress
    /// instance is created on the UI thread, so icon assignments are posted back to it. Icons equal
    /// to the fallback are not reported. The field is cleared only if no newer warm-up has replaced
    /// it.
    /// </summary>
    async void WarmInstalledIcons()
    {
        localIconWarmup?.Cancel();
        using var cts = localIconWarmup = CancellationTokenSource.CreateLinkedTokenSource(iconLifetime.Token);
        try
        {
            var rows = installedRows.ToArray();
            IProgress<(PackageRow Row, Image? Image)> report = new Progress<(PackageRow Row, Image? Image)>(item =>
            {
                if (!IsDisposed && !cts.IsCancellationRequested) item.Row.Icon = item.Image;
            });
            await Task.Run(() =>
            {
                icons.RefreshIndex();
                foreach (var row in rows)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    var image = icons.Get(row.Info);
                    if (image != icons.Fallback) report.Report((row, image));
                }
            }, cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
        finally { if (localIconWarmup == cts) localIconWarmup = null; }
    }

    /// <summary>
    /// Installed packages try the local icon first, on the thread pool. Otherwise the remote icon
    /// is fetched. It is disposed if the control has gone in the meantime, and is otherwise
    /// recorded for disposal.
    /// </summary>
    async Task<Image?> LoadPackageIconAsync(PackageInfo package)
    {
        var local = package.Installed ? await Task.Run(() => icons.Get(package), iconLifetime.Token) : icons.Fallback;
        if (!ReferenceEquals(local, icons.Fallback)) return local;
        var remote = await RemotePackageIcons.LoadAsync(package, iconLifetime.Token);
        if (IsDisposed || iconLifetime.IsCancellationRequested) { remote?.Dispose(); return null; }
        if (remote is not null) remoteImages.Add(remote);
        return remote;
    }

    void DisposeExtensions()
    {
        // Cancelling first means in-flight loads see the cancellation and dispose their remote
        // image rather than adding it to a list that has already been cleared.
        iconLifetime.Cancel();
        iconPrefetcher?.Dispose(); metadataPrefetcher?.Dispose();
        icons.Dispose();
        foreach (var image in remoteImages) image.Dispose();
        remoteImages.Clear();
        winGetSession?.Dispose();
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Also cancels any running operation and any pending detail fetch before the designer
        // components are disposed.
        if (disposing) { DisposeExtensions(); running?.Cancel(); details?.Cancel(); components?.Dispose(); }
        base.Dispose(disposing);
    }
}
