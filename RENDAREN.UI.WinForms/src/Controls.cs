/*
 * Two themed WinForms controls. The progress dialog shows itself modally and starts the supplied
 * asynchronous work once it is on screen. It routes string progress reports into a step label and
 * bar, turns the stop button and any close attempt into cancellation, and closes itself when the
 * work ends. The result table binds a DataTable's default view to a read-only grid and filters all
 * columns except a hidden "__context" column by substring; that column's value in the current row
 * is the tag passed to record activation. A new record set that only extends the previous one is
 * appended in place, keeping sort and scroll; any other set replaces the old table, which is then
 * disposed.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Text;
using RENDAREN.Theming;
using WinFormsLabel = System.Windows.Forms.Label;

namespace RENDAREN.UI.WinForms;

public class RendarenProgressDialog : RendarenDialog
{
    readonly WinFormsLabel step;
    readonly RendarenProgressBar bar;
    readonly RendarenButton stop;
    /// <summary>
    /// Set only while Run is inside ShowDialog; Stop and Report read it, so after Run returns a
    /// stop click does nothing.
    /// </summary>
    CancellationTokenSource? cancel;
    /// <summary>
    /// Becomes true only once the work task has ended; until then OnFormClosing refuses to close
    /// the form.
    /// </summary>
    bool finished;
    /// <summary>
    /// Counts progress reports; the bar shows the count of earlier reports, so it trails by one.
    /// </summary>
    int reported;

    /// <summary>
    /// Number of expected reports; zero or less hides the bar and shows only step text.
    /// </summary>
    public int Steps { get; set; }

    public RendarenProgressDialog(string title, string message, string stopText)
    {
        Name = "RendarenProgressDialog";
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(540, 200);
        MinimumSize = new(420, 200);
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        Font = new("Segoe UI", 10F);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 5 };
        // The fourth row is an empty stretch row that pushes the button row to the bottom edge.
        layout.ColumnStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(new WinFormsLabel { Name = "progressMessage", Text = message, AutoSize = true, Dock = DockStyle.Fill, Margin = new(0,0,0,12) }, 0, 0);
        step = new() { Name = "progressStep", AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, Height = 24, Margin = new(0,0,0,8) };
        layout.Controls.Add(step, 0, 1);
        bar = new() { Name = "progressBar", Dock = DockStyle.Fill, Height = 8, Margin = Padding.Empty };
        layout.Controls.Add(bar, 0, 2);
        // Right-to-left flow places the stop button at the right edge.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new(0,12,0,0) };
        stop = new() { Name = "progressStop", Text = stopText, AutoSize = true, MinimumSize = new(120, 34) };
        stop.Click += (_, _) => Stop(); actions.Controls.Add(stop);
        layout.Controls.Add(actions, 0, 4);
        Controls.Add(layout);
        AutoScaleDimensions = new(96F,96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Escape presses the stop button, so it requests cancellation rather than dismissing the
        // dialog.
        CancelButton = stop;
    }

    /// <summary>
    /// Blocks in ShowDialog until the work ends and the dialog closes itself, so the returned task
    /// is normally complete and carries the work's exception or cancellation. If the dialog is
    /// never shown, the work never starts and a completed task is returned.
    /// </summary>
    public Task Run(IWin32Window? owner, Func<IProgress<string>, CancellationToken, Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        using var source = new CancellationTokenSource(); cancel = source;
        var running = Task.CompletedTask;
        // Maximum is at least 1 because a bar with Maximum 0 cannot show progress.
        bar.Visible = Steps > 0; bar.Maximum = Math.Max(1, Steps);
        EventHandler? shown = null;
        shown = async (_, _) => {
            // Unsubscribes first so the work starts only once, even if Shown is raised again.
            Shown -= shown;
            // Progress<T> is created here on the UI thread, so Report runs on that thread and may
            // touch controls.
            running = Begin(() => work(new Progress<string>(Report), source.Token));
            // Failures surface through the returned task.
            try { await running; }
            catch (Exception) { }
            finally { finished = true; if (!IsDisposed) Close(); }
        };
        Shown += shown;
        // The dialog result is ignored; the outcome is reported only through the task.
        _ = ShowDialog(owner);
        cancel = null;
        return running;
    }
    /// <summary>
    /// The async wrapper makes a synchronous throw from the delegate a faulted task rather than an
    /// exception raised inside the Shown handler.
    /// </summary>
    internal static async Task Begin(Func<Task> start) => await start();
    void Report(string name)
    {
        // Reports arriving after a stop request are dropped so the stopping text stays visible.
        if (IsDisposed || cancel?.IsCancellationRequested == true) return;
        // Post-increment: with Steps 3, reports one to four set the bar to 0, 1, 2 and 3, and
        // later ones stay at 3.
        step.Text = name; if (Steps > 0) bar.Value = Math.Min(bar.Maximum, reported++);
    }
    void Stop()
    {
        // Repeat stop requests and requests outside Run are ignored.
        var source = cancel; if (source is null || source.IsCancellationRequested) return;
        source.Cancel(); stop.Enabled = false; step.Text = UiStrings.Progress_Stopping;
    }
    /// <summary>
    /// The bar gets the theme before base.OnLoad raises Load.
    /// </summary>
    protected override void OnLoad(EventArgs e) { bar.ThemeContext = ThemeContext; base.OnLoad(e); }
    /// <summary>
    /// Cancelling the close keeps the dialog up; the finally block in Run closes it after setting
    /// finished.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { if (!finished) { e.Cancel = true; Stop(); } base.OnFormClosing(e); }
}

public sealed class RendarenResultTable : UserControl, IPaletteAware
{
    readonly RendarenDataGridView grid;
    readonly RendarenTextBox filter;
    readonly RendarenTabControl tabs;
    readonly RendarenRichTextBox technical;
    readonly WinFormsLabel count;
    readonly WinFormsLabel notice;
    /// <summary>
    /// The table is owned once passed to SetRecords; it is disposed when replaced, merged or when
    /// the control is disposed.
    /// </summary>
    DataTable? source;
    readonly RendarenButton openObject;
    /// <summary>
    /// An empty or whitespace notice hides the label, which also removes its height from the
    /// measured content height.
    /// </summary>
    public string Notice { get => notice.Text; set { notice.Text = value; notice.Visible = !string.IsNullOrWhiteSpace(value); } }
    event EventHandler? recordActivated;
    /// <summary>
    /// Null when no row is current; DBNull when the row's "__context" cell was never set.
    /// </summary>
    public object? SelectedTag => (grid.CurrentRow?.DataBoundItem as DataRowView)?.Row["__context"];
    /// <summary>
    /// The open button is shown only while at least one handler is attached.
    /// </summary>
    public event EventHandler RecordActivated {
        add { recordActivated += value; openObject.Visible = recordActivated != null; }
        remove { recordActivated -= value; openObject.Visible = recordActivated != null; }
    }
    public int VisibleRecordCount => source?.DefaultView.Count ?? 0;
    public int TotalRecordCount => source?.Rows.Count ?? 0;
    public bool ShowFilter { get => filter.Visible; set => filter.Visible = value; }

    public RendarenResultTable()
    {
        grid = new() {
            Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        filter = new() { Dock = DockStyle.Fill };
        tabs = new() { Dock = DockStyle.Fill };
        technical = new() { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, WordWrap = false };
        count = new() { AutoSize = true, Dock = DockStyle.Fill };
        notice = new() { AutoSize = true, Dock = DockStyle.Fill, Visible = false };
        this.Dock = DockStyle.Fill; Name = "rendarenResultTable";
        var recordsTab = new TabPage(UiStrings.Results_Records) { Padding = new(4) };
        var technicalTab = new TabPage(UiStrings.Results_Technical) { Padding = new(4) };
        recordsTab.Controls.Add(grid); technicalTab.Controls.Add(technical);
        tabs.TabPages.AddRange([recordsTab, technicalTab]);
        filter.PlaceholderText = UiStrings.Results_Filter;
        openObject = new() { Text = UiStrings.Results_OpenObject, AutoSize = true, Visible = false, Enabled = false };
        openObject.Click += (_, _) => recordActivated?.Invoke(this, EventArgs.Empty);
        // Enabled only for a row whose tag is neither null nor DBNull; double-click and Enter
        // apply the same test.
        grid.SelectionChanged += (_, _) => openObject.Enabled = SelectedTag is not null and not DBNull;
        var search = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
        search.ColumnStyles.Add(new(SizeType.Percent, 100)); search.ColumnStyles.Add(new(SizeType.AutoSize));
        search.Controls.Add(filter, 0, 0); search.Controls.Add(openObject, 1, 0);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(notice, 0, 0); layout.Controls.Add(search, 0, 1); layout.Controls.Add(tabs, 0, 2); layout.Controls.Add(count, 0, 3);
        Controls.Add(layout);
        // The callback sums 160 logical pixels for the tab area, scaled to the current DPI, plus
        // paddings and the measured heights of the search row, the count label and the notice when
        // visible.
        DpiLayout.PreserveContentHeight(this, layout, () => this.LogicalToDeviceUnits(160) + layout.Padding.Vertical + tabs.Margin.Vertical
            + MeasuredHeight(search) + (notice.Visible ? MeasuredHeight(notice) : 0) + MeasuredHeight(count));
        // Measures at the layout's usable width (at least 1) with height 0, so wrapping text
        // reports its full height; the control's vertical margin is added.
        int MeasuredHeight(Control control) =>
            control.GetPreferredSize(new Size(Math.Max(1, layout.ClientSize.Width - layout.Padding.Horizontal - control.Margin.Horizontal), 0)).Height
            + control.Margin.Vertical;
        filter.TextChanged += (_, _) => Filter();
        grid.DataBindingComplete += (_, _) => {
            if (grid.Columns.Contains("__context")) grid.Columns["__context"]!.Visible = false;
            // Columns with no match in the source table are left unchanged.
            foreach (DataGridViewColumn column in grid.Columns) if (column.Name != "__context" && source?.Columns[column.Name] is { } sourceColumn) {
                column.HeaderText = sourceColumn.Caption;
                // Text columns fill spare width with a 100 pixel floor; other types size to
                // displayed cells with a 65 pixel floor.
                column.MinimumWidth = sourceColumn.DataType == typeof(string) ? 100 : 65;
                column.AutoSizeMode = sourceColumn.DataType == typeof(string) ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.DisplayedCells;
                // Three-state boxes let a DBNull boolean show as indeterminate instead of
                // unchecked.
                if (column is DataGridViewCheckBoxColumn { } checkBox) { checkBox.ThreeState = true; checkBox.DefaultCellStyle.NullValue = CheckState.Indeterminate; }
                // A string stored in the column's "format" extended property becomes the cell
                // format string.
                if (sourceColumn.ExtendedProperties["format"] is string format) column.DefaultCellStyle.Format = format;
            }
        };
        // RowIndex -1 is the header row, so double-clicking a header does not activate.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && SelectedTag is not null and not DBNull) recordActivated?.Invoke(this, EventArgs.Empty); };
        // Enter is suppressed only when it activates a record; otherwise the grid handles it
        // normally.
        grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && SelectedTag is not null and not DBNull) { e.SuppressKeyPress = e.Handled = true; recordActivated?.Invoke(this, EventArgs.Empty); } };
    }

    public void SetRecords(DataTable table, string technicalDetails = "")
    {
        ArgumentNullException.ThrowIfNull(table);
        // Adds the tag column to the caller's table so every bound table has it.
        if (!table.Columns.Contains("__context")) table.Columns.Add("__context", typeof(object));
        var current = source;
        // Appending is possible only if name, column count and each column's name, type and
        // caption match, and the new table has at least as many rows.
        var same = current is not null && current.TableName == table.TableName && current.Columns.Count == table.Columns.Count
            && current.Columns.Cast<DataColumn>().Zip(table.Columns.Cast<DataColumn>()).All(pair => pair.First.ColumnName == pair.Second.ColumnName
                && pair.First.DataType == pair.Second.DataType && pair.First.Caption == pair.Second.Caption) && table.Rows.Count >= current.Rows.Count;
        if (same)
        {
            // Each existing row must equal the same-index new row value by value (Equals on the
            // boxed items).
            for (var i = 0; same && i < current!.Rows.Count; i++) same = current.Rows[i].ItemArray.SequenceEqual(table.Rows[i].ItemArray);
        }
        // E.g. 3 shown rows and 5 new rows whose first 3 match: rows 3 and 4 are imported and
        // binding, sort and scroll stay.
        if (same)
        {
            current!.BeginLoadData();
            try { for (var i = current.Rows.Count; i < table.Rows.Count; i++) current.ImportRow(table.Rows[i]); }
            finally { current.EndLoadData(); }
            technical.Text = technicalDetails.Length > 120_000 ? technicalDetails[..120_000] : technicalDetails;
            // Its rows were copied into the current table, so the passed table is disposed here.
            table.Dispose();
            Filter();
            return;
        }
        var first = grid.FirstDisplayedScrollingRowIndex;
        // The sort is carried over only between tables with the same name.
        var sort = current?.TableName == table.TableName ? current.DefaultView.Sort : "";
        source = table; source.CaseSensitive = false;
        // The old sort may name a column the new table lacks; such failures fall back to no sort.
        try { source.DefaultView.Sort = sort; }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException) { source.DefaultView.Sort = ""; }
        grid.DataSource = table.DefaultView;
        technical.Text = technicalDetails.Length > 120_000 ? technicalDetails[..120_000] : technicalDetails;
        // The scroll position is restored only if that row still exists after filtering.
        tabs.SelectedIndex = 0; Filter(); if (first >= 0 && first < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = first;
        // The reference check keeps the newly bound table from being disposed when the same object
        // is passed again.
        if (!ReferenceEquals(current, table)) current?.Dispose();
    }

    public void SetFilter(string value) => filter.Text = value;

    public (string filter, string sort, int first) GetViewState() => (filter.Text, source?.DefaultView.Sort ?? "", grid.FirstDisplayedScrollingRowIndex);

    /// <summary>
    /// Setting the filter text refilters through TextChanged before the sort is applied.
    /// </summary>
    public void RestoreViewState((string filter, string sort, int first) state)
    {
        filter.Text = state.filter;
        if (source is not null) source.DefaultView.Sort = state.sort;
        if (state.first >= 0 && state.first < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = state.first;
    }

    /// <summary>
    /// Binds an empty table, so the source stays non-null and the count shows zero of zero.
    /// </summary>
    public void ClearRecords() { Notice = ""; filter.Clear(); SetRecords(new DataTable()); }

    void Filter()
    {
        if (source is null)
        {
            count.Text = UiStrings.Results_Empty;
            return;
        }
        // Quotes are doubled for the string literal, and LIKE wildcards are bracketed. "[" is
        // escaped first, so the brackets added later are not escaped again: "50%" becomes "50[%]".
        var value = filter.Text.Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
        // Any column containing the text keeps the row; CaseSensitive was turned off in
        // SetRecords, so matching ignores case.
        source.DefaultView.RowFilter = value.Length == 0 ? ""
            : string.Join(" OR ", source.Columns.Cast<DataColumn>().Where(column => column.ColumnName != "__context")
                .Select(column => $"CONVERT({ColumnReference(column)}, 'System.String') LIKE '%{value}%'"));
        count.Text = string.Format(UiStrings.Results_Count, VisibleRecordCount, TotalRecordCount);
    }

    public void ApplyPalette(ThemePalette palette)
    {
        BackColor = palette.Surface; ForeColor = palette.Text;
        PaletteControls.Apply(filter, palette); PaletteControls.Apply(openObject, palette); PaletteControls.Apply(technical, palette); PaletteControls.Apply(tabs, palette);
        foreach (TabPage page in tabs.TabPages) page.BackColor = palette.Surface;
        grid.BackgroundColor = palette.Surface; grid.GridColor = palette.Border;
        grid.DefaultCellStyle.BackColor = palette.Surface; grid.DefaultCellStyle.ForeColor = palette.Text;
        grid.DefaultCellStyle.SelectionBackColor = palette.Selection; grid.DefaultCellStyle.SelectionForeColor = palette.Text;
        grid.ColumnHeadersDefaultCellStyle.BackColor = palette.Header; grid.ColumnHeadersDefaultCellStyle.ForeColor = palette.Text;
        // Without this, header cells keep the system style and ignore the header colours.
        grid.EnableHeadersVisualStyles = false;
        count.ForeColor = notice.ForeColor = palette.Muted;
    }
    /// <summary>
    /// The grid is unbound before its table is disposed; the IsDisposed test limits this to the
    /// first call.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && !IsDisposed) { grid.DataSource = null; source?.Dispose(); } base.Dispose(disposing); }

    /// <summary>
    /// Brackets a name for DataColumn expressions, escaping backslash and "]" with a backslash:
    /// "a]b" becomes "[a\]b]".
    /// </summary>
    internal static string ColumnReference(DataColumn column) =>
        "[" + column.ColumnName.Replace("\\", "\\\\").Replace("]", "\\]") + "]";
}
