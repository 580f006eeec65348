/*
 * Handles the grid's context menu, copying, owner drawing of the category tree, sorting of the
 * information grid, and setup of the display-connections view. The menu and the copy helpers read
 * cells through RowValue and RowText, which understand two layouts: flat tables, and two-column
 * grids split into sections by the header rows listed in sectionRows. ApplyInformationSort
 * rebuilds the bound table in sorted order, keeping each section header in place and restoring
 * selection and scroll. The display part builds a frame like the back panel's, runs a 2-second
 * live timer, and marks the topology dirty when Windows reports display changes.
 */
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using RENDAREN.UI.WinForms;
using RENDAREN.Theming;
using Microsoft.Win32;
using Drawing2D = System.Drawing.Drawing2D;

namespace RENDAREN.MSInfo;

public partial class SystemInfoView : UserControl, IPaletteAware
{
    #region Context menu

    /// <summary>
    /// Rebuilds the menu each time it opens, and an empty grid cancels the opening. The copy items
    /// always appear. Device, service and file actions, plus related topics, appear only for live
    /// data, never for an opened report.
    /// </summary>
    void BuildValueMenu(ContextMenuStrip menu, System.ComponentModel.CancelEventArgs e)
    {
        menu.Items.Clear();
        if (values.Rows.Count == 0) { e.Cancel = true; return; }
        var row = values.CurrentCell?.RowIndex ?? -1;
        menu.Items.Add(new ToolStripMenuItem(Strings.Copy, null, (_, _) => CopySelection()) { ShortcutKeyDisplayString = Strings.CtrlC });
        if (values.CurrentCell is { } cell && Clean(cell.Value) is { } value)
            menu.Items.Add(Strings.CopyValue, null, (_, _) => CopyText(value));
        if (row >= 0)
        {
            // In the section layout, "copy row" copies the whole section that contains the current
            // row.
            var section = sectionRows.Count > 0 && values.Columns.Count == 2;
            menu.Items.Add(section ? Strings.CopySection : Strings.CopyRow, null,
                (_, _) => CopyText(RowText(row)));
        }
        menu.Items.Add(Strings.CopyAll, null, (_, _) => CopyText(VisibleText("\t")));

        var actions = new List<ToolStripItem>();
        if (row >= 0 && openedReport is null)
        {
            // Device properties are offered only when DeviceId accepts the row's id.
            if (DeviceId(row) is { } device)
                actions.Add(new ToolStripMenuItem(Strings.DeviceProperties, null, (_, _) =>
                    Run("rundll32.exe", @"devmgr.dll,DeviceProperties_RunDLL /DeviceID """ + device + @"""")));
            // The service name is copied to the clipboard before Services opens, and the status
            // tells the user it was copied.
            if (selectedId == "services" && RowValue(row, Strings.ServiceName) is { } service && CanOpen(Services))
                actions.Add(new ToolStripMenuItem(string.Format(Strings.OpenInServices, service), null,
                    (_, _) => { CopyText(service); OpenTopic(Services); status.Text = string.Format(Strings.ServiceNameCopied, service); }));
            if (FilePath(row) is { } file)
                actions.Add(new ToolStripMenuItem(Strings.OpenFileLocation, null, (_, _) => Run("explorer.exe", "/select,\"" + file + "\"")));
        }
        if (actions.Count > 0) { menu.Items.Add(new ToolStripSeparator()); menu.Items.AddRange(actions.ToArray()); }
        if (openedReport is null) AddTopics(menu, TopicsFor(selectedId));
        ApplyMenuTheme(menu);
    }

    void AddTopics(ContextMenuStrip menu, IEnumerable<RelatedTopic> topics)
    {
        // Lists only topics that CanOpen accepts, and adds a separator only when at least one
        // remains.
        var items = topics.Where(CanOpen).ToArray();
        if (items.Length == 0) return;
        menu.Items.Add(new ToolStripSeparator());
        foreach (var topic in items)
            menu.Items.Add(string.Format(Strings.OpenTopic, topic.Label), null, (_, _) => OpenTopic(topic));
    }

    void ApplyMenuTheme(ContextMenuStrip menu)
    {
        menu.BackColor = surface;
        menu.ForeColor = foreground;
        menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors(surface, selection, border)) { RoundedEdges = false };
    }

    /// <summary>
    /// Returns null for null, empty or NotAvailable text, and trimmed text otherwise. The
    /// NotAvailable check runs before trimming.
    /// </summary>
    static string? Clean(object? value) => Convert.ToString(value) is { Length: > 0 } text && text != Strings.NotAvailable ? text.Trim() : null;
    /// <summary>
    /// Returns null for rows out of range. In the section layout, it walks up to the section
    /// header, or to row 0 if none is found, then scans that section for a first-column name in
    /// names and returns the first non-empty value. In a flat table, names are tried in the given
    /// order against the column headers.
    /// </summary>
    string? RowValue(int row, params string[] names)
    {
        if (row < 0 || row >= values.Rows.Count) return null;
        if (sectionRows.Count > 0 && values.Columns.Count == 2)
        {
            var section = row;
            while (section > 0 && !sectionRows.Contains(section)) section--;
            for (var candidate = section; candidate < values.Rows.Count && (candidate == section || !sectionRows.Contains(candidate)); candidate++)
                if (names.Contains(Convert.ToString(values.Rows[candidate].Cells[0].Value)) && Clean(values.Rows[candidate].Cells[1].Value) is { } sectionValue) return sectionValue;
            return null;
        }
        foreach (var name in names)
            foreach (DataGridViewColumn column in values.Columns)
                if (column.HeaderText == name && Clean(values.Rows[row].Cells[column.Index].Value) is { } value) return value;
        return null;
    }
    string? DeviceId(int row)
    {
        var id = RowValue(row, Strings.PNPDeviceID, Strings.PnPID, Strings.DeviceID);
        // Accepts an id only if it contains a backslash and no quote, because the id is put inside
        // a quoted rundll32 argument.
        return id is not null && id.Contains('\\') && !id.Contains('"') ? id : null;
    }
    /// <summary>
    /// Turns a command line into an existing file path. `"C:\App\a.exe" /x` yields the text between
    /// the quotes, and `svchost.exe -k x` is cut after ".exe". `\SystemRoot\` (12 characters) is
    /// replaced by the Windows folder, `\??\` is stripped, and a bare `System32\` is put under
    /// Windows. The result is returned only if it is fully qualified and exists; an
    /// ArgumentException gives null.
    /// </summary>
    string? FilePath(int row)
    {
        var raw = RowValue(row, Strings.ProgramPath, Strings.Path, Strings.Command, Strings.FileName, Strings.File);
        if (raw is null) return null;
        var candidate = raw.StartsWith('"') ? raw[1..].Split('"')[0] : raw;
        var executable = candidate.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (!raw.StartsWith('"') && executable > 0) candidate = candidate[..(executable + 4)];
        candidate = Environment.ExpandEnvironmentVariables(candidate);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (candidate.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) candidate = Path.Combine(windows, candidate[12..]);
        else if (candidate.StartsWith(@"\??\", StringComparison.Ordinal)) candidate = candidate[4..];
        else if (candidate.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase)) candidate = Path.Combine(windows, candidate);
        try { return Path.IsPathFullyQualified(candidate) && File.Exists(candidate) ? candidate : null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// In the section layout, writes every "name: value" line of the row's section. In a flat
    /// table, writes one "Header: value" line per column, in the order the columns are displayed.
    /// </summary>
    string RowText(int row)
    {
        var builder = new System.Text.StringBuilder();
        if (sectionRows.Count > 0 && values.Columns.Count == 2)
        {
            var section = row;
            while (section > 0 && !sectionRows.Contains(section)) section--;
            for (var candidate = section; candidate < values.Rows.Count && (candidate == section || !sectionRows.Contains(candidate)); candidate++)
                builder.AppendLine($"{values.Rows[candidate].Cells[0].Value}: {values.Rows[candidate].Cells[1].Value}");
            return builder.ToString();
        }
        foreach (DataGridViewColumn column in values.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
            builder.AppendLine($"{column.HeaderText}: {values.Rows[row].Cells[column.Index].Value}");
        return builder.ToString();
    }

    #endregion

    #region Category tree

    /// <summary>
    /// Copies the selected category from the cache; an uncached or group node copies only the node
    /// text. A native table is copied as tab-separated lines. Other rows are grouped by object,
    /// with a "[object]" header that is skipped for empty names and a blank line after each group.
    /// </summary>
    void CopyCategory()
    {
        var node = categories.SelectedNode;
        if (node is null) return;
        if (node.Tag is not string categoryId || !cache.TryGetValue(categoryId, out var result)) { CopyText(node.Text); return; }
        // The path uses " › " in place of the tree's separator.
        var builder = new System.Text.StringBuilder().AppendLine(node.FullPath.Replace(categories.PathSeparator, " › ")).AppendLine();
        if (result.NativeTable is { } table)
        {
            builder.AppendLine(string.Join("\t", table.Columns));
            foreach (var row in table.Rows) builder.AppendLine(string.Join("\t", row));
        }
        else foreach (var group in result.Rows.GroupBy(r => r.Object))
        {
            if (group.Key.Length > 0) builder.AppendLine("[" + group.Key + "]");
            foreach (var row in group) builder.AppendLine($"{row.Property}: {row.Value}");
            builder.AppendLine();
        }
        CopyText(builder.ToString());
    }

    /// <summary>
    /// Null or empty text is ignored. A clipboard ExternalException is both added to the error list
    /// and shown in a dialog.
    /// </summary>
    void CopyText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); status.Text = Strings.CopiedToTheClipboard; }
        catch (ExternalException exception) { ShowErrors([Strings.ClipboardFailed]); RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.MSInfo", Strings.ClipboardFailed, exception); }
    }

    /// <summary>
    /// Paints the full row width, not just the node bounds. A focused selection gets an accent
    /// capsule at x=1, made of two 3-pixel half-circle arcs running from top+6 to bottom-9. Parent
    /// nodes get a chevron 11 pixels left of the text, pointing down when expanded and right when
    /// collapsed.
    /// </summary>
    void DrawCategory(DrawTreeNodeEventArgs e)
    {
        if (e.Node is null || e.Bounds.IsEmpty) return;
        var node = e.Node; var rowBounds = new Rectangle(0, e.Bounds.Top, categories.ClientSize.Width, e.Bounds.Height);
        var selected = node.IsSelected;
        if (selected) ThemePainter.Selection(e.Graphics, rowBounds, palette, surface, categories.Focused, this.DeviceDpi / 96f);
        else using (var brush = new SolidBrush(surface)) e.Graphics.FillRectangle(brush, rowBounds);
        if (selected && categories.Focused)
        {
            var state = e.Graphics.Save(); e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            using var marker = new Drawing2D.GraphicsPath();
            marker.AddArc(1, rowBounds.Top + 6, 3, 3, 180, 180); marker.AddArc(1, rowBounds.Bottom - 9, 3, 3, 0, 180); marker.CloseFigure();
            using (var markerBrush = new SolidBrush(accent)) e.Graphics.FillPath(markerBrush, marker);
            e.Graphics.Restore(state);
        }
        var textLeft = node.Bounds.Left;
        if (node.Nodes.Count > 0)
        {
            var state = e.Graphics.Save(); e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            var center = new PointF(textLeft - 11, rowBounds.Top + rowBounds.Height / 2f);
            using var pen = new Pen(muted, 1.5f) { StartCap = Drawing2D.LineCap.Round, EndCap = Drawing2D.LineCap.Round, LineJoin = Drawing2D.LineJoin.Round };
            if (node.IsExpanded) e.Graphics.DrawLines(pen, [new PointF(center.X - 4, center.Y - 2), new PointF(center.X, center.Y + 2), new PointF(center.X + 4, center.Y - 2)]);
            else e.Graphics.DrawLines(pen, [new PointF(center.X - 2, center.Y - 4), new PointF(center.X + 2, center.Y), new PointF(center.X - 2, center.Y + 4)]);
            e.Graphics.Restore(state);
        }
        // Nodes without a Tag are drawn in bold. The bold font is created once and kept in
        // groupFont.
        var font = node.Tag is null ? groupFont ??= new Font(categories.Font, FontStyle.Bold) : categories.Font;
        // The text width is kept at 0 or more with 4 pixels of right padding. NoPrefix keeps "&"
        // literal, and EndEllipsis trims long names.
        TextRenderer.DrawText(e.Graphics, node.Text, font, new Rectangle(textLeft, rowBounds.Top, Math.Max(0, rowBounds.Right - textLeft - 4), rowBounds.Height), foreground, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    #endregion

    #region Information value sorting

    /// <summary>
    /// Columns sort only through code, so the grid never reorders itself. Clicking the same header
    /// flips the direction, and clicking a new column starts ascending.
    /// </summary>
    void InitializeSorting()
    {
        values.CellPainting += GridSortHeader.Paint;
        values.ColumnAdded += (_, e) => e.Column.SortMode = DataGridViewColumnSortMode.Programmatic;
        values.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || e.ColumnIndex < 0) return;
            var id = values.Columns[e.ColumnIndex].DataPropertyName;
            informationSortDescending = informationSortColumn == id && !informationSortDescending;
            informationSortColumn = id;
            ApplyInformationSort();
        };
    }

    /// <summary>
    /// Requires a sort column that exists in the bound DataTable. It records the selected rows, the
    /// current row, the column and the scroll, builds a reordered row list, binds a copied table,
    /// and restores that state by row identity.
    /// </summary>
    void ApplyInformationSort()
    {
        if (informationSortColumn is null || values.DataSource is not DataTable source || !source.Columns.Contains(informationSortColumn)) return;
        var selectedRows = values.SelectedRows.Cast<DataGridViewRow>().Select(r => (r.DataBoundItem as DataRowView)?.Row).ToHashSet();
        var current = (values.CurrentRow?.DataBoundItem as DataRowView)?.Row;
        var currentColumn = values.CurrentCell?.ColumnIndex ?? 0;
        var firstRow = values.FirstDisplayedScrollingRowIndex;
        var scrollX = values.HorizontalScrollingOffset;
        var input = source.Rows.Cast<DataRow>().ToArray();
        var ordered = new List<DataRow>();
        var orderedSectionRows = new HashSet<int>();
        // Descending order swaps the arguments to GridValues.Compare and does not invert its
        // result.
        var comparer = Comparer<object?>.Create((a, b) => informationSortDescending ? GridValues.Compare(b, a) : GridValues.Compare(a, b));
        if (sectionRows.Count > 0)
        {
            // Section headers keep their positions, and only the rows between them are sorted.
            // Example: with headers at 0 and 4 in 7 rows, rows 1 to 3 and rows 5 to 6 are sorted
            // separately.
            var headers = sectionRows.Order().ToArray();
            for (var section = 0; section < headers.Length; section++)
            {
                var start = headers[section]; var end = section + 1 < headers.Length ? headers[section + 1] : input.Length;
                orderedSectionRows.Add(ordered.Count); ordered.Add(input[start]);
                ordered.AddRange(input.Skip(start + 1).Take(end - start - 1).OrderBy(r => r[informationSortColumn], comparer));
            }
        }
        else ordered.AddRange(input.OrderBy(r => r[informationSortColumn], comparer));
        // Clone copies only the schema, and ImportRow copies each row in the new order.
        var sorted = source.Clone();
        foreach (var row in ordered) sorted.ImportRow(row);
        // The header positions must be updated before StyleSections runs, because it styles by
        // index.
        sectionRows = orderedSectionRows;
        values.DataSource = sorted;
        StyleSections();
        foreach (DataGridViewColumn column in values.Columns)
        {
            column.SortMode = DataGridViewColumnSortMode.Programmatic;
            column.HeaderCell.SortGlyphDirection = column.DataPropertyName == informationSortColumn ? informationSortDescending ? SortOrder.Descending : SortOrder.Ascending : SortOrder.None;
        }
        // ordered holds the old rows in the new order, so an old row's index is its grid index
        // after rebinding.
        var currentIndex = current is null ? -1 : ordered.IndexOf(current);
        if (currentIndex >= 0 && currentColumn < values.ColumnCount) values.CurrentCell = values.Rows[currentIndex].Cells[currentColumn];
        values.ClearSelection();
        for (var i = 0; i < ordered.Count; i++) values.Rows[i].Selected = selectedRows.Contains(ordered[i]);
        if (firstRow >= 0 && firstRow < values.RowCount) values.FirstDisplayedScrollingRowIndex = firstRow;
        values.HorizontalScrollingOffset = scrollX;
        // Repaints only the header strip so that GridSortHeader draws the new glyphs.
        values.Invalidate(new Rectangle(0, 0, values.ClientSize.Width, values.ColumnHeadersHeight));
    }

    #endregion

    /// <summary>
    /// Builds the rows on the thread pool and checks the token before each row. The category id
    /// "snapshot:" + Id matches the key that LoadSelectedAsync uses, and a snapshot error becomes
    /// the warning.
    /// </summary>
    static Task<InformationResult> SnapshotResultAsync(ReportSnapshot snapshot, CancellationToken token) => Task.Run(() =>
    {
        var category = "snapshot:" + snapshot.Id;
        var completed = snapshot.CompletedAt;
        var rows = SnapshotRows(snapshot).Select(row =>
        {
            token.ThrowIfCancellationRequested();
            return row;
        }).ToArray();
        IReadOnlyList<string> warnings = snapshot.Error is { } error ? [error] : [];
        return new InformationResult(category, completed, rows, warnings);
    }, token);

    /// <summary>
    /// The constructor sets defaults for these delegates, and code in the same assembly can replace
    /// them.
    /// </summary>
    internal Func<CancellationToken, Task<DisplaySnapshot>>? DisplayCaptureAsync { get; set; }
    internal Func<CancellationToken, Task<DisplaySnapshot>>? DisplayTopologyCaptureAsync { get; set; }
    internal Func<DisplaySnapshot, CancellationToken, Task<DisplaySnapshot>>? DisplayLinkRefreshAsync { get; set; }
    internal Func<DisplaySnapshot, CancellationToken, Task<DisplaySnapshot>>? DisplayLiveTelemetryAsync { get; set; }
    internal Func<CancellationToken, Task<InformationResult>>? DisplayGpuInventoryCaptureAsync { get; set; }

    /// <summary>
    /// Builds the display-connections frame in the same layout as the back panel and maps each text
    /// formatter to a helper. It also creates the live timer and subscribes to system display
    /// changes.
    /// </summary>
    void InitializeDisplayConnections()
    {
        displayConnections = new DisplayConnectionsControl
        {
            Name = "displayConnections",
            Dock = DockStyle.Fill,
            TitleText = Strings.DisplayConnections_Title,
            EmptyText = Strings.DisplayConnections_Empty,
            AdapterText = adapter => string.IsNullOrWhiteSpace(adapter.Name) ? Strings.DisplayConnections_Adapter + " · " + adapter.Id : adapter.Name,
            ConnectorText = target => target.IsRdpDisplay
                ? Strings.DisplayConnections_RdpConnection
                : ConnectionDescription(target) + " · " + Strings.DisplayConnections_Target + " " + target.TargetId.ToString(),
            MonitorText = target => string.IsNullOrWhiteSpace(target.MonitorName)
                ? target.IsRdpDisplay ? Strings.DisplayConnections_RdpDisplay : Strings.DisplayConnections_UnnamedMonitor
                : target.MonitorName,
            SignalText = SignalDescription,
            DetailText = MonitorDetails,
            PrimaryText = Strings.DisplayConnections_PrimaryShort,
            TargetBadgeText = target => target.IsRdpDisplay ? "RDP" : target.WindowsDisplayId ?? "",
            TargetStatusText = target => SignalStateDescription(target.SignalState),
            LinkText = LinkDescription,
            TemperatureText = TemperatureDescription,
            TelemetryText = TelemetryDescription,
            PcieText = adapter => adapter.Pcie is null ? "" : PcieDescription(adapter.Pcie),
            VideoMemoryText = VideoMemoryDescription,
            ToolTipText = target => (target.MonitorName.Length == 0 ? Strings.DisplayConnections_UnnamedMonitor : target.MonitorName)
                + "\n" + ConnectionDescription(target) + " · " + Strings.DisplayConnections_Target + " " + target.TargetId.ToString()
                + "\n" + SignalDescription(target)
                + "\n" + Strings.DisplayConnections_LinkBandwidth + ": " + BitRate(target.LinkBandwidthBitsPerSecond)
        };
        // A target clicked in the view selects it through SelectDisplayTarget.
        displayConnections.TargetSelected += (_, e) => SelectDisplayTarget(e.Target);
        displayConnectionsNote = new Label
        {
            Name = "displayConnectionsNote",
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(8, 6, 8, 8),
            Text = Strings.DisplayConnections_Schematic
        };
        displayConnectionsFrame = new TableLayoutPanel
        {
            Name = "displayConnectionsFrame",
            Dock = DockStyle.Top,
            Visible = false,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        displayConnectionsFrame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        displayConnectionsFrame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        displayConnectionsFrame.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        displayConnectionsFrame.Controls.Add(displayConnectionsNote, 0, 0);
        displayConnectionsFrame.Controls.Add(displayConnections, 0, 1);
        split.Panel2.Controls.Add(displayConnectionsFrame);
        split.Panel2.Controls.SetChildIndex(displayConnectionsFrame, 1);
        split.Panel2.Resize += (_, _) => ResizeDisplayConnections();
        // Ticks every 2000 ms to refresh live data. UpdateDisplayLiveTimer decides whether the
        // timer runs.
        displayLiveTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        displayLiveTimer.Tick += async (_, _) => await UpdateLiveDisplayAsync();
        // Turns the timer on or off again whenever the control's visibility changes.
        VisibleChanged += (_, _) => UpdateDisplayLiveTimer();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
    }

    void DisplaySettingsChanged(object? sender, EventArgs e) => NotifyDisplayTopologyChanged();

    /// <summary>
    /// Does nothing when the control is disposed or disposing, or when a report is open. Calls from
    /// another thread are re-posted with BeginInvoke, and an InvalidOperationException from that is
    /// ignored. On the UI thread it flags the topology as dirty, so the next display load
    /// recaptures, increments displayGeneration, and re-evaluates the timer.
    /// </summary>
    internal void NotifyDisplayTopologyChanged()
    {
        if (IsDisposed || Disposing || openedReport is not null) return;
        if (RendarenApplication.CanDispatch(this) && InvokeRequired)
        {
            try { BeginInvoke(new Action(NotifyDisplayTopologyChanged)); }
            catch (InvalidOperationException) { }
            return;
        }
        displayTopologyDirty = true;
        displayGeneration++;
        UpdateDisplayLiveTimer();
    }

    /// <summary>
    /// The timer runs only while the control is visible, the display category is selected, live
    /// data is shown and the frame is visible. With a report open, the telemetry session is
    /// disposed, and the next live capture creates a new one.
    /// </summary>
    void UpdateDisplayLiveTimer()
    {
        if (displayLiveTimer is null || IsDisposed || Disposing) return;
        var enabled = Visible && selectedId == "display" && openedReport is null && displayConnectionsFrame.Visible;
        displayLiveTimer.Enabled = enabled;
        if (openedReport is not null && displayTelemetrySession is not null) { displayTelemetrySession.Dispose(); displayTelemetrySession = null; }
    }
}
