/*
 * Hosts a Windows Forms panel that measures reclaimable disk space on a set of volumes, lists the
 * results and offers a cleanup action for the selected row. ShowVolumes sets the volumes and
 * whether they can be measured. MeasureAsync runs one measurement at a time and hands the results
 * to ShowItems and Fill, which rebuild the list. ShowSelection then creates the action buttons for
 * the chosen row. Actions that change disk contents run through replaceable elevation delegates
 * and usually trigger a fresh measurement. The fields measuring and busy together decide which
 * buttons are enabled.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RENDAREN.Management;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Storage;

public sealed class StorageReclaimView : UserControl, IPaletteAware
{
    /// <summary>
    /// Cancelled only in Dispose; every measurement and elevated run is linked to it, so closing
    /// the view stops any work still in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null exactly while a measurement runs; it serves as the "in flight" flag and as the
    /// cancel handle for the Cancel button.
    /// </summary>
    private CancellationTokenSource measuring;
    private IReadOnlyList<ReclaimItem> items = Array.Empty<ReclaimItem>();
    private string[] volumes = Array.Empty<string>();
    private bool live = true;
    /// <summary>
    /// Set while an action button's task runs, so a second click is ignored and the other buttons
    /// stay disabled until it ends.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Volume key ("C:|D:") of the last measurement that finished; null forces the next
    /// EnsureMeasuredAsync call to measure again.
    /// </summary>
    private string measuredFor;
    private ComponentStoreAnalysis store;
    private ThemeContext theme;
    private IContainer components;
    private FlowLayoutPanel toolbar;
    private FlowLayoutPanel actions;
    private RendarenButton measure;
    private RendarenButton cancel;
    private RendarenButton sense;
    private Label status;
    private Label meaning;
    private RendarenListView list;

    [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBinW", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint owner, string root, uint flags);

    internal event EventHandler<string> ShowFilesRequested;
    /// <summary>
    /// These delegates are settable inside the assembly, so the defaults assigned in the
    /// constructor can be replaced.
    /// </summary>
    internal Func<string, IReadOnlyList<string>, bool, Task<int?>> RunElevated { get; set; }
    internal Func<string, Task<int?>> RunElevatedScript { get; set; }
    internal Func<string, int> EmptyRecycleBin { get; set; }
    internal Action<string> Open { get; set; } = target =>
    {
        var info = new ProcessStartInfo(target) { UseShellExecute = true };
        Process.Start(info)?.Dispose();
    };

    public StorageReclaimView()
    {
        InitializeComponent();
        RunElevated = (program, arguments, hidden) =>
            Elevated.RunAsync(program, arguments, hidden, lifetime.Token);
        RunElevatedScript = script => Elevated.ScriptAsync(script, lifetime.Token);
        EmptyRecycleBin = root => SHEmptyRecycleBin(Handle, root, 0);
        measure.Text = StorageTexts.ReclaimMeasure;
        cancel.Text = SpaceTexts.Cancel;
        sense.Text = StorageTexts.ActionStorageSense;
        status.Text = StorageTexts.ReclaimIntro;
        list.Columns.Add(StorageTexts.ReclaimArea, 280);
        list.Columns.Add(StorageTexts.Volumes, 70);
        list.Columns.Add(StorageTexts.ReclaimSize, 140, HorizontalAlignment.Right);
        list.Columns.Add(StorageTexts.ReclaimFiles, 100, HorizontalAlignment.Right);
        list.SelectedIndexChanged += (_, _) => ShowSelection();
        list.SizeChanged += (_, _) => FitColumns();
        status.TextChanged += (_, _) => FitText();
        meaning.TextChanged += (_, _) => FitText();
        measure.Click += async (_, _) => { measuredFor = null; await MeasureAsync(); };
        cancel.Click += (_, _) => measuring?.Cancel();
        sense.Click += (_, _) => Try(() => Open("ms-settings:storagesense"));
        ApplyPalette(ThemeResolver.LoadActive());
        FitText();
        UpdateButtons();
    }

    /// <summary>
    /// Yields a row only when exactly one row is selected, so a cleared selection yields null.
    /// </summary>
    private ReclaimItem Selected =>
        list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as ReclaimItem : null;

    /// <summary>
    /// Volume names are reduced to two-character drive forms, so "C:\" becomes "C:" and longer
    /// names are dropped. Repeating the same set and availability is a no-op that keeps the current
    /// results.
    /// </summary>
    internal void ShowVolumes(IEnumerable<string> values, bool available)
    {
        var next = values
            .Select(v => v.TrimEnd('\\'))
            .Where(v => v.Length == 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (live == available && volumes.SequenceEqual(next, StringComparer.OrdinalIgnoreCase)) return;
        // A change of volumes makes the old results meaningless, so any running measurement is
        // cancelled and the list and saved analysis are cleared.
        measuring?.Cancel();
        (live, volumes, items, measuredFor, store) = (available, next, [], null, null);
        Fill();
        status.Text = available ? StorageTexts.ReclaimIntro : StorageTexts.ReclaimOffline;
        UpdateButtons();
    }

    /// <summary>
    /// Measures only when live, idle, and the volume set differs from the last finished
    /// measurement, so repeated calls for the same volumes cost nothing.
    /// </summary>
    internal Task EnsureMeasuredAsync() =>
        live && measuredFor != string.Join("|", volumes) && measuring is null ? MeasureAsync() : Task.CompletedTask;

    internal async Task MeasureAsync()
    {
        if (!live || volumes.Length == 0 || measuring is not null) return;
        // Linking to lifetime lets both the Cancel button and disposal stop this run.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        measuring = run;
        var key = string.Join("|", volumes);
        UpdateButtons();
        var watch = Stopwatch.StartNew();
        var progress = new Progress<ReclaimKind>(kind =>
        {
            // Progress callbacks can arrive after this run was replaced or the control was closed,
            // so only the current run updates the text.
            if (ReferenceEquals(measuring, run) && !IsDisposed) status.Text = StorageTexts.ReclaimMeasuring(kind);
        });
        try
        {
            var result = await ReclaimableSpace.MeasureAsync(volumes, progress, run.Token);
            // A cancellation that lands after the work completed still discards the result instead
            // of showing it.
            if (IsDisposed || run.IsCancellationRequested) return;
            ShowItems(result, watch.Elapsed);
            // The key is recorded only after success, so a failed or cancelled run leaves the
            // volumes eligible for remeasuring.
            measuredFor = key;
        }
        catch (OperationCanceledException)
        {
            // No "cancelled" text when the view is closing or the volumes went offline, because
            // ShowVolumes has already set the status in that case.
            if (!IsDisposed && live && !lifetime.IsCancellationRequested) status.Text = SpaceTexts.Cancelled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception
            or System.Management.ManagementException)
        {
            if (!IsDisposed) status.Text = StorageTexts.ReclaimFailed(ex.Message);
        }
        finally
        {
            // Cleared in every path so UpdateButtons re-enables Measure and a later MeasureAsync
            // is not refused.
            measuring = null;
            if (!IsDisposed) UpdateButtons();
        }
    }

    internal void ShowItems(IReadOnlyList<ReclaimItem> value, TimeSpan elapsed)
    {
        items = value;
        Fill();
        // Page file and Downloads are shown but left out of the freeable total, and unknown sizes
        // count as zero. For example, a 2 GB recycle bin, an 8 GB page file and an unmeasured
        // component store total 2 GB.
        var freeable = items
            .Where(i => i.Kind is not (ReclaimKind.PageFile or ReclaimKind.Downloads))
            .Sum(i => i.Bytes ?? 0);
        status.Text = StorageTexts.ReclaimMeasured(freeable, elapsed.TotalSeconds,
            items.Any(i => i.Partial), items.Any(i => i.Unavailable is not null));
    }

    private void Fill()
    {
        // The selection is captured before clearing so the same kind and volume can be reselected
        // in the rebuilt list.
        var selected = Selected;
        list.BeginUpdate();
        list.Items.Clear();
        // Unknown sizes sort below every measured row. Among them the component store (-1) ranks
        // above other unmeasured rows (-2), so 500, 0, null store, null other keep that order.
        foreach (var item in items.OrderByDescending(i => i.Bytes ?? (i.Kind == ReclaimKind.ComponentStore ? -1 : -2)))
        {
            var row = new ListViewItem([
                StorageTexts.ReclaimName(item.Kind),
                item.Volume,
                StorageTexts.ReclaimSizeText(item, store),
                item.Count > 0 ? item.Count.ToString("N0") : ""]) { Tag = item };
            list.Items.Add(row);
            if (selected is not null && selected.Kind == item.Kind && selected.Volume == item.Volume) row.Selected = true;
        }
        // Falls back to the first row so the meaning text and actions always describe something
        // when rows exist.
        if (list.SelectedItems.Count == 0 && list.Items.Count > 0) list.Items[0].Selected = true;
        list.EndUpdate();
        FitColumns();
        ShowSelection();
    }

    private void ShowSelection()
    {
        var item = Selected;
        meaning.Text = item is null ? "" : StorageTexts.ReclaimMeaning(item, store);
        actions.SuspendLayout();
        while (actions.Controls.Count > 0) actions.Controls[0].Dispose();
        // Offline volumes get the explanation text but no action buttons.
        if (item is not null && live)
        {
            foreach (var (text, action) in ActionsFor(item))
            {
                var button = new RendarenButton { Text = text, AutoSize = true, ThemeContext = theme, Permission = "storage.write" };
                button.Click += async (_, _) =>
                {
                    // All action buttons share this flag, so a click while another action runs
                    // does nothing.
                    if (busy) return;
                    busy = true;
                    UpdateButtons();
                    try { await action(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or Win32Exception or InvalidOperationException)
                    {
                        RendarenMessageBox.Show(this, ex.Message, StorageTexts.ActionFailed,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally { busy = false; if (!IsDisposed) UpdateButtons(); }
                };
                actions.Controls.Add(button);
            }
        }
        actions.ResumeLayout();
        UpdateButtons();
    }

    internal IEnumerable<(string text, Func<Task> action)> ActionsFor(ReclaimItem item)
    {
        switch (item.Kind)
        {
            case ReclaimKind.RecycleBin when item.Count > 0 || item.Bytes > 0:
                // SHEmptyRecycleBin shows the Windows confirmation; permanence must not be
                // adorned with an extra RENDAREN dialog over Windows' own answer.
                yield return (StorageTexts.ActionEmptyRecycleBin, async () =>
                {
                    // The return value is not checked; the bin is remeasured whatever the user
                    // chose in the Windows dialog.
                    EmptyRecycleBin(item.Volume + "\\");
                    await RemeasureAsync();
                });
                break;
            case ReclaimKind.DeliveryOptimization:
            case ReclaimKind.ThumbnailCache:
            case ReclaimKind.DirectXShaders:
            case ReclaimKind.WindowsUpdate:
            case ReclaimKind.PreviousWindows:
                yield return (StorageTexts.ActionDiskCleanup, async () =>
                {
                    var code = await RunElevated(
                        Elevated.System32("cleanmgr.exe"), ["/d", item.Volume[..1]], false);
                    if (code is not null) await RemeasureAsync();
                });
                break;
            case ReclaimKind.Hibernation when item.Bytes > 0:
                yield return (StorageTexts.ActionHibernateOff, async () =>
                {
                    // Button2 makes No the default, so pressing Enter does not turn hibernation
                    // off.
                    if (RendarenMessageBox.Show(this, StorageTexts.HibernateConfirm,
                        StorageTexts.ActionHibernateOff.TrimEnd('…'), MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    var code = await RunElevated(
                        Elevated.System32("powercfg.exe"), ["/hibernate", "off"], true);
                    if (code is not null) await RemeasureAsync();
                });
                break;
            case ReclaimKind.PageFile:
                yield return (StorageTexts.ActionPageFile, () =>
                {
                    Open(Elevated.System32("SystemPropertiesPerformance.exe"));
                    return Task.CompletedTask;
                });
                break;
            case ReclaimKind.ShadowCopies:
                yield return (StorageTexts.ActionSystemProtection, () =>
                {
                    Open(Elevated.System32("SystemPropertiesProtection.exe"));
                    return Task.CompletedTask;
                });
                break;
            case ReclaimKind.ComponentStore:
                yield return (StorageTexts.ActionAnalyzeStore, AnalyzeStoreAsync);
                yield return (StorageTexts.ActionCleanupStore, async () =>
                {
                    if (RendarenMessageBox.Show(this, StorageTexts.CleanupStoreConfirm,
                        StorageTexts.ActionCleanupStore.TrimEnd('…'), MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    var code = await RunElevatedScript(ReclaimableSpace.CleanupComponentStoreScript);
                    if (code is null) return;
                    store = null;   // the saved analysis is stale now
                    await RemeasureAsync();
                });
                break;
            case ReclaimKind.Downloads when item.Path is not null:
                yield return (StorageTexts.ActionShowLargest, () =>
                {
                    ShowFilesRequested?.Invoke(this, item.Path);
                    return Task.CompletedTask;
                });
                break;
        }
    }

    // DISM's own words, read elevated into a UTF-8 text file: the console code page is whatever
    // the tool picked at startup, so output can not be trusted to arrive decoded — a file can.
    private async Task AnalyzeStoreAsync()
    {
        // A new GUID per run keeps concurrent or leftover reports from colliding; the file is
        // deleted in finally whether or not the script ran.
        var report = Path.Combine(Path.GetTempPath(), $"rendaren-dism-{Guid.NewGuid():N}.txt");
        try
        {
            if (await RunElevatedScript(ReclaimableSpace.AnalyzeComponentStoreScript(report)) is null
                || !File.Exists(report)) return;
            // A report that does not parse keeps any earlier analysis instead of erasing it. Fill
            // then redraws size and meaning texts that depend on store.
            store = ReclaimableSpace.ParseComponentStore(File.ReadAllText(report)) ?? store;
            Fill();
        }
        finally { try { File.Delete(report); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    private async Task RemeasureAsync()
    {
        // Clearing the key first makes the measurement start even when the volumes have not
        // changed.
        measuredFor = null;
        if (!IsDisposed) await MeasureAsync();
    }

    private void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            RendarenMessageBox.Show(this, ex.Message, StorageTexts.ActionFailed,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void UpdateButtons()
    {
        // Measuring and running an action both count as not idle. Action buttons are disabled in
        // either case, while Cancel follows measuring only.
        var idle = measuring is null && !busy;
        measure.Enabled = live && idle && volumes.Length > 0;
        cancel.Enabled = measuring is not null;
        sense.Enabled = live;
        foreach (Control button in actions.Controls) button.Enabled = idle;
    }

    public void ApplyPalette(ThemePalette palette)
    {
        // After the first call the same ThemeContext instance is updated in place, so buttons
        // already holding it pick up the new palette.
        if (theme is null) theme = new ThemeContext(palette);
        else theme.Apply(palette);
        foreach (var b in new RendarenButton[] { measure, cancel, sense }) b.ThemeContext = theme;
        // Actions are created per selected result and can exist before a theme is supplied.
        foreach (RendarenButton button in actions.Controls) button.ThemeContext = theme;
        BackColor = list.BackColor = palette.Surface;
        ForeColor = list.ForeColor = palette.Text;
        meaning.ForeColor = palette.Text;
        PaletteControls.Apply(list, palette);
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); FitText(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitText(); }
    // Mono's Control has no DPI change after the parent to override.
    protected void OnDpiChangedAfterParent(EventArgs e) => FitText();

    private void FitText()
    {
        if (status is null || meaning is null) return;
        // Status grows to at most 3 lines and meaning to at most 5. An empty label collapses to
        // its padding plus 4 pixels. With a 15-pixel font and 12 pixels of vertical padding, a
        // long meaning text is 75 + 12 + 4 = 91 pixels high.
        foreach (var (label, lines) in new[] { (status, 3), (meaning, 5) })
        {
            var measured = TextRenderer.MeasureText(label.Text, label.Font,
                new Size(Math.Max(100, ClientSize.Width - label.Padding.Horizontal), 10000), TextFormatFlags.WordBreak);
            label.Height = (label.Text.Length == 0 ? 0 : Math.Min(measured.Height, Font.Height * lines))
                + label.Padding.Vertical + 4;
        }
    }

    private void FitColumns()
    {
        if (list.Columns.Count < 4) return;
        // The size column is at least as wide as the sample "≥ 999,9 GB", plus 24 pixels of
        // margin, whatever the rows hold.
        var sizeWidth = TextRenderer.MeasureText(StorageTexts.Volumes, list.Font).Width + 24;
        var widest = list.Items.Cast<ListViewItem>()
            .Select(i => TextRenderer.MeasureText(i.SubItems[2].Text, list.Font).Width)
            .Append(TextRenderer.MeasureText("≥ 999,9 GB", list.Font).Width).Max() + 24;
        var countWidth = TextRenderer.MeasureText(StorageTexts.ReclaimFiles, list.Font).Width + 24;
        list.Columns[1].Width = sizeWidth;
        list.Columns[2].Width = widest;
        list.Columns[3].Width = countWidth;
        // The name column takes what remains after the other three columns and a scroll bar, but
        // never less than 160 pixels.
        list.Columns[0].Width = Math.Max(160, list.ClientSize.Width - sizeWidth - widest - countWidth
            - SystemInformation.VerticalScrollBarWidth - 4);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling here ends any linked measurement, so its continuation sees cancellation
            // and does not write to the closed controls.
            lifetime.Cancel();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        toolbar = new FlowLayoutPanel();
        actions = new FlowLayoutPanel();
        measure = new RendarenButton();
        cancel = new RendarenButton();
        sense = new RendarenButton();
        status = new Label();
        meaning = new Label();
        list = new RendarenListView();
        toolbar.SuspendLayout();
        SuspendLayout();
        toolbar.AutoSize = measure.AutoSize = cancel.AutoSize = sense.AutoSize = true;
        toolbar.Dock = DockStyle.Top;
        toolbar.Padding = new Padding(6);
        toolbar.Controls.AddRange([measure, cancel, sense]);
        status.Dock = DockStyle.Top;
        status.Height = 52;
        status.Padding = new Padding(8, 4, 8, 4);
        status.AutoEllipsis = true;
        status.UseMnemonic = false;
        list.Dock = DockStyle.Fill;
        list.View = View.Details;
        list.FullRowSelect = true;
        list.MultiSelect = false;
        list.HideSelection = false;
        list.BorderStyle = BorderStyle.None;
        list.AccessibleName = "Reclaimable space";
        meaning.Dock = DockStyle.Bottom;
        meaning.Height = 60;
        meaning.Padding = new Padding(8, 8, 8, 4);
        meaning.UseMnemonic = false;
        actions.AutoSize = true;
        actions.Dock = DockStyle.Bottom;
        actions.Padding = new Padding(6, 0, 6, 8);
        actions.AccessibleName = "Actions";
        Controls.Add(list);
        Controls.Add(status);
        Controls.Add(toolbar);
        Controls.Add(meaning);
        Controls.Add(actions);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(800, 480);
        Name = nameof(StorageReclaimView);
        toolbar.ResumeLayout(false);
        toolbar.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
