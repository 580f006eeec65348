/*
 * Gives the system information view its colour theme, back and forward history between categories,
 * related-topic links, context menus, and export, copy and print of the visible values. The tree's
 * selected node is the current location. GoBack and GoForward move the current selectedId between
 * the back and forward stacks and select the target through Navigate. While Navigate runs it
 * raises navigatingHistory, so RecordNavigation ignores that change instead of recording it twice.
 * Related links come from TopicsFor(selectedId). A link opens in the host through OpenTool when it
 * can, and otherwise as a shell command.
 */
using RENDAREN.UI.WinForms;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Text;
using System.Text.RegularExpressions;

namespace RENDAREN.MSInfo;

/// <summary>Hostable MSInfo-style system information and export view.</summary>
public partial class SystemInfoView : UserControl, IPaletteAware
{
    /// <summary>
    /// Stores every palette colour in fields first, because Apply, StyleLinks and the other styling
    /// helpers read those fields rather than the palette. It then restyles the whole control tree,
    /// the grid and the side panels.
    /// </summary>
    public void ApplyPalette(Theming.ThemePalette value)
    {
        palette = value;
        surface = value.Surface;
        foreground = value.Text;
        muted = value.Muted;
        selection = value.Selection;
        border = value.Border;
        accent = value.Accent;
        var header = value.Header;
        Apply(this);
        status.ForeColor = muted;
        diagnostics.ForeColor = accent;
        // Header visual styles must be off, or WinForms ignores the header BackColor and ForeColor
        // set below.
        values.EnableHeadersVisualStyles = false;
        values.BackgroundColor = surface;
        values.GridColor = border;
        values.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        values.DefaultCellStyle.BackColor = surface;
        values.DefaultCellStyle.ForeColor = foreground;
        values.DefaultCellStyle.SelectionBackColor = selection;
        values.DefaultCellStyle.SelectionForeColor = foreground;
        values.ColumnHeadersDefaultCellStyle.BackColor = header;
        values.ColumnHeadersDefaultCellStyle.ForeColor = foreground;
        // A selected header keeps the plain header colour instead of showing a highlight.
        values.ColumnHeadersDefaultCellStyle.SelectionBackColor = header;
        categories.LineColor = border;
        StyleLinks();
        ApplyBackPanelPalette();
        ApplyDisplayConnectionsPalette();
        StyleSections();
        // Only a category whose result is already cached is redrawn, so the overview picks up the
        // new colours without a reload.
        if (cache.TryGetValue(selectedId, out var result)) UpdateOverview(result);
        Invalidate(true);

        // Walks the tree depth-first and gives every control the surface and text colours. Cards
        // also receive the full palette, and buttons become flat so the border colour is visible.
        void Apply(Control root)
        {
            root.BackColor = surface;
            root.ForeColor = foreground;
            if (root is SummaryCard card) card.ApplyPalette(value);
            if (root is InfoCard section) section.ApplyPalette(value);
            if (root is Button button) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = border; }
            foreach (Control child in root.Controls) Apply(child);
        }
    }
    /// <summary>
    /// Hidden from the designer so that the host sets these delegates at run time and they are
    /// never serialized.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string, bool>? OpenTool { get; set; }
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<bool>? OpenHistoryTab { get; set; }
    /// <summary>Navigates the system-information or related-device category selected from History.</summary>
    public Func<HistoryNavigation, bool>? NavigateContext { get; set; }
    /// <summary>Loads the current software inventory for the History tab.</summary>
    public Func<CancellationToken, Task<IReadOnlyList<HistoryObject>>>? HistorySoftware { get; set; }

    /// <summary>Switches to an information category or report snapshot by its stable identifier.</summary>
    public bool NavigateCategory(string category)
    {
        // Three kinds of id are accepted: "backpanel", a collector category id, or "snapshot:"
        // plus the id of a snapshot in the opened report. With no report open, the null comparison
        // fails the "!= true" test, so snapshot ids are refused. An unknown id returns false and
        // leaves the selection unchanged.
        if (category != "backpanel" && !SystemInformationCollector.Categories.Any(c => c.Id == category) &&
            openedReport?.Snapshots.Any(s => "snapshot:" + s.Id == category) != true) return false;
        // Navigate holds navigatingHistory while it selects the node, so any RecordNavigation call
        // made during that selection is ignored.
        Navigate(category);
        return true;
    }

    /// <summary>Related management or diagnostic topics for an information category.</summary>
    public static IReadOnlyList<RelatedTopic> TopicsFor(string category) => category switch
    {
        "summary" => new[]
        {
            new RelatedTopic(Strings.FindProblems, "health"),
            new RelatedTopic("Windows Update", "windows-update", "ms-settings:windowsupdate"),
            new RelatedTopic(Strings.ComputerManagement, "computer", "compmgmt.msc")
        },
        "os" => new[]
        {
            new RelatedTopic("Windows Update", "windows-update", "ms-settings:windowsupdate"),
            new RelatedTopic(Strings.SystemProperties, "system-properties", "SystemPropertiesAdvanced.exe")
        },
        "problemdevices" => new[]
        {
            DeviceManager,
            new RelatedTopic(Strings.FindProblems, "health")
        },
        "display" or "devices" or "drivers" or "io" or "audio" or "cdrom" or "modem" or "infrared" or "keyboard"
            or "pointing" or "parallel" or "serial" or "forced" or "scsi" or "ide" or "usb" or "dma" or "irq"
            or "conflicts" or "resourcesmemory" => new[] { DeviceManager },
        "volumes" or "disks" => new[]
        {
            new RelatedTopic(Strings.DiskManagement, "disk", "diskmgmt.msc"),
            new RelatedTopic(Strings.InvestigateStorageProblems, "check-storage")
        },
        "network" or "winsock" or "protocols" or "connections" => new[]
        {
            new RelatedTopic(Strings.NetworkConnections, "network", "ncpa.cpl"),
            new RelatedTopic(Strings.NetworkTools, "diagnostics"),
            new RelatedTopic(Strings.CheckNetworkConfiguration, "check-network")
        },
        "printing" or "jobs" => new[]
        {
            new RelatedTopic(Strings.PrintersScanners, "printers-settings", "ms-settings:printers"),
            new RelatedTopic(Strings.PrintManagement, "print-management", "printmanagement.msc")
        },
        "services" => new[] { Services, new RelatedTopic(Strings.InvestigateServiceProblems, "check-services") },
        "startup" => new[]
        {
            new RelatedTopic(Strings.StartupApps, "startup-apps", "ms-settings:startupapps"),
            new RelatedTopic(Strings.TaskScheduler, "tasks", "taskschd.msc"),
            new RelatedTopic(Strings.InvestigateAutostarts, "check-startup")
        },
        "modules" or "tasks" => new[] { TaskManager },
        "memory" or "cpu" => new[]
        {
            TaskManager,
            new RelatedTopic(Strings.PerformanceMonitor, "performance", "perfmon.msc")
        },
        "wer" => new[]
        {
            new RelatedTopic(Strings.CrashAndDumpAnalysis, "crash", RequiredModuleId: "rendaren.crash"),
            new RelatedTopic(Strings.ReliabilityMonitor, "reliability", "perfmon.exe", "/rel"),
            new RelatedTopic(Strings.EventViewer, "events", "eventvwr.msc")
        },
        "environment" => new[] { new RelatedTopic(Strings.EditEnvironmentVariables, "", "rundll32.exe", "sysdm.cpl,EditEnvironmentVariables") },
        "ole" => new[] { new RelatedTopic(Strings.ComponentServices, "component-services", "comexp.msc") },
        _ => Array.Empty<RelatedTopic>()
    };

    /// <summary>Resolves a tool identifier to its installed name.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string, string?>? ToolName { get; set; }

    /// <summary>Tests whether a named module is installed.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string, bool>? HasModule { get; set; }

    /// <summary>
    /// A topic opens in the host only if it has a tool id, OpenTool is set, and ToolName is absent
    /// or resolves the id. The environment topic has an empty tool id, so it always falls through
    /// to its rundll32 command.
    /// </summary>
    private bool InHost(RelatedTopic topic) => topic.ToolId.Length > 0 && OpenTool is not null && (ToolName is null || ToolName(topic.ToolId) is not null);

    private bool CanOpen(RelatedTopic topic)
    {
        // The required module must be present, and there must be at least one way to open the
        // topic.
        return topic.IsAvailable(HasModule) && (InHost(topic) || topic.Command is not null);
    }

    private void OpenTopic(RelatedTopic topic)
    {
        // If the host is tried but OpenTool returns false, the shell command is used as a
        // fallback.
        if (InHost(topic) && OpenTool!(topic.ToolId)) return;
        if (topic.Command is null)
        { status.Text = string.Format(Strings.TopicUnavailable, topic.Label); return; }
        // Null arguments are passed as an empty string.
        Run(topic.Command, topic.Arguments ?? "");
    }

    private void Run(string command, string arguments)
    {
        // Shell execution lets "ms-settings:" URIs, .msc and .cpl targets open through their
        // registered handlers. A missing or refused target surfaces as Win32Exception and is
        // reported in the error strip and in a dialog.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(command, arguments) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { ShowErrors([Strings.ToolStartFailed]); RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.MSInfo", Strings.ToolStartFailed, ex); }
    }

    private void InitializeNavigation()
    {
        backButton.Click += (_, _) => GoBack();
        forwardButton.Click += (_, _) => GoForward();
        // The mouse side buttons go back and forward over the tree, the grid and the bare control
        // surface.
        foreach (Control control in new Control[] { categories, values, this })
            control.MouseUp += (_, e) =>
            {
                if (e.Button == MouseButtons.XButton1) GoBack();
                else if (e.Button == MouseButtons.XButton2) GoForward();
            };
        // Right-clicking selects the node, so the context menu and Ctrl+C act on the node under
        // the cursor.
        categories.NodeMouseClick += (_, e) => { if (e.Button == MouseButtons.Right) categories.SelectedNode = e.Node; };
        // SuppressKeyPress stops the tree from handling the key itself after the copy.
        categories.KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.C) { e.SuppressKeyPress = true; CopyCategory(); } };
        categories.ContextMenuStrip = new ContextMenuStrip();
        // The menu starts empty and is rebuilt from the current selection each time it opens.
        categories.ContextMenuStrip.Opening += (_, e) => BuildCategoryMenu(categories.ContextMenuStrip, e);
        // A right click must act on the cell it lands on, even when that cell's row isn't selected.
        values.CellMouseDown += (_, e) =>
        {
            // A RowIndex of -1 means the column header row, which has no cell to select.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            if (!values.Rows[e.RowIndex].Selected) { values.ClearSelection(); values.Rows[e.RowIndex].Selected = true; }
            // A ColumnIndex of -1 is the row header, which cannot be the current cell.
            if (e.ColumnIndex >= 0) values.CurrentCell = values.Rows[e.RowIndex].Cells[e.ColumnIndex];
        };
        values.ContextMenuStrip = new ContextMenuStrip();
        values.ContextMenuStrip.Opening += (_, e) => BuildValueMenu(values.ContextMenuStrip, e);
        // The status line and header are plain text; let the user copy them.
        foreach (Control target in new Control[] { status, heading })
        {
            target.ContextMenuStrip = new ContextMenuStrip();
            var source = target;
            target.ContextMenuStrip.Items.Add(Strings.CopyText, null, (_, _) => CopyText(source.Text));
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true consumes the Browser and Alt+arrow keys before a child control, such as
        // the tree, can use Alt+Left or Alt+Right.
        if (keyData == Keys.BrowserBack || keyData == (Keys.Alt | Keys.Left)) { GoBack(); return true; }
        if (keyData == Keys.BrowserForward || keyData == (Keys.Alt | Keys.Right)) { GoForward(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void RecordNavigation(string from, string to)
    {
        // Moves made from history and reselecting the same id add nothing to the back stack.
        if (navigatingHistory || from == to) return;
        back.Push(from);
        // Any new move makes the forward history stale, so it is cleared.
        forward.Clear();
        UpdateNavigation();
    }

    /// <summary>
    /// Example: back holds [os] and the current id is cpu. After GoBack, forward holds [cpu], back
    /// is empty and os is selected.
    /// </summary>
    private void GoBack()
    {
        if (back.Count == 0) return;
        forward.Push(selectedId);
        Navigate(back.Pop());
    }

    private void GoForward()
    {
        if (forward.Count == 0) return;
        back.Push(selectedId);
        Navigate(forward.Pop());
    }

    private void Navigate(string id)
    {
        navigatingHistory = true;
        try
        {
            // An id with no node leaves the selection unchanged. The finally block always lowers
            // the flag and refreshes the buttons, even if a selection handler throws.
            if (FindNode(categories.Nodes, id) is { } node) categories.SelectedNode = node;
        }
        finally { navigatingHistory = false; UpdateNavigation(); }
    }

    public void ShowCategory(string id)
    {
        // Unlike Navigate, this does not raise navigatingHistory, so a RecordNavigation call
        // during this selection is not ignored.
        if (FindNode(categories.Nodes, id) is { } node) categories.SelectedNode = node;
    }

    /// <summary>
    /// Searches depth-first and returns the first node whose Tag equals the id. A non-string Tag
    /// compares as null and never matches.
    /// </summary>
    private static TreeNode? FindNode(TreeNodeCollection nodes, string id)
    {
        foreach (TreeNode node in nodes)
        {
            if (node.Tag as string == id) return node;
            if (FindNode(node.Nodes, id) is { } hit) return hit;
        }
        return null;
    }

    private void UpdateNavigation()
    {
        backButton.Enabled = back.Count > 0;
        forwardButton.Enabled = forward.Count > 0;
        // An id with no collector category, such as "backpanel" or a "snapshot:" id, is shown as
        // the raw id in the descriptions.
        var names = SystemInformationCollector.Categories.ToDictionary(c => c.Id, c => c.Name);
        string Name(string id) => names.TryGetValue(id, out var name) ? name : id;
        backButton.AccessibleDescription = back.Count > 0 ? string.Format(Strings.BackTo, Name(back.Peek())) : null;
        forwardButton.AccessibleDescription = forward.Count > 0 ? string.Format(Strings.ForwardTo, Name(forward.Peek())) : null;
        // The tooltip is created on first use. With an empty stack the plain Back or Forward text
        // is shown.
        tips ??= new ToolTip();
        tips.SetToolTip(backButton, backButton.AccessibleDescription ?? Strings.Back);
        tips.SetToolTip(forwardButton, forwardButton.AccessibleDescription ?? Strings.Forward);
    }

    private void UpdateRelated()
    {
        related.SuspendLayout();
        // The controls are copied to an array first, because disposing a control removes it from
        // the collection being enumerated.
        foreach (var control in related.Controls.Cast<Control>().ToArray()) control.Dispose();
        // While a report is opened, no related topics are shown, only the snapshot links below.
        // Topics that cannot be opened are filtered out.
        var topics = openedReport is null ? TopicsFor(selectedId).Where(CanOpen).ToArray() : Array.Empty<RelatedTopic>();
        if (topics.Length > 0)
        {
            related.Controls.Add(new Label { Text = Strings.Related, AutoSize = true, Margin = new Padding(0, 0, 6, 0), ForeColor = muted });
            foreach (var topic in topics)
            {
                var link = new LinkLabel { Text = topic.Label, AutoSize = true, Margin = new Padding(0, 0, 14, 0), LinkBehavior = LinkBehavior.HoverUnderline, AccessibleName = string.Format(Strings.OpenTopic, topic.Label) };
                link.LinkClicked += (_, _) => OpenTopic(topic);
                related.Controls.Add(link);
            }
            StyleLinks();
        }
        // The snapshot is found by matching "snapshot:" plus its id against selectedId.
        var snapshot = openedReport?.Snapshots.FirstOrDefault(s => "snapshot:" + s.Id == selectedId);
        if (snapshot?.Captured is true)
        {
            // The Open link appears only when the host provides OpenSnapshot and the snapshot
            // names a tool.
            if (OpenSnapshot is not null && snapshot.ToolId is not null)
            {
                var open = new LinkLabel { Text = Strings.Snapshot_Open, AutoSize = true, Margin = new Padding(0, 0, 14, 0) };
                open.LinkClicked += (_, _) =>
                {
                    try
                    {
                        // A false result from OpenSnapshot gives an information box. The listed
                        // read and parse exceptions give a warning that shows their message.
                        if (!OpenSnapshot(snapshot, openedReport!.Computer))
                            RendarenMessageBox.Show(FindForm(), Strings.Snapshot_Unavailable, Strings.Snapshot_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or FormatException)
                    { RendarenMessageBox.Show(FindForm(), ex.Message, Strings.Snapshot_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                related.Controls.Add(open);
            }
            var exportSnapshot = new LinkLabel { Text = Strings.Snapshot_Export, AutoSize = true };
            exportSnapshot.LinkClicked += (_, _) =>
            {
                var extension = snapshot.Extension;
                // A plug-in supplies the extension; keep it to a simple filename suffix.
                if (!Regex.IsMatch(extension, @"^\.[a-zA-Z0-9]+$")) return;
                using var dialog = new SaveFileDialog { Filter = snapshot.Name + "|*" + extension,
                    DefaultExt = extension[1..], AddExtension = true, FileName = "snapshot" + extension };
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                try { snapshot.Export(dialog.FileName); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { RendarenMessageBox.Show(FindForm(), ex.Message, Strings.ExportFailed, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            related.Controls.Add(exportSnapshot);
            StyleLinks();
        }
        // The panel is hidden when it holds neither topics nor snapshot links.
        related.Visible = related.Controls.Count > 0;
        related.ResumeLayout();
    }

    /// <summary>
    /// Links use the accent colour in every state, and any other control, such as the "Related"
    /// label, uses the muted colour.
    /// </summary>
    private void StyleLinks()
    {
        foreach (Control control in related.Controls)
        {
            control.BackColor = surface;
            if (control is LinkLabel link) link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = accent;
            else control.ForeColor = muted;
        }
    }
    /// <summary>Builds the category context menu. Cancels when no category is selected.</summary>
    private void BuildCategoryMenu(ContextMenuStrip menu, CancelEventArgs e)
    {
        menu.Items.Clear();
        // Cancelling stops an empty menu from opening when no node is selected.
        if (categories.SelectedNode is not { } node) { e.Cancel = true; return; }
        var copy = new ToolStripMenuItem(Strings.CopyCategory, null, (_, _) => CopyCategory())
        { ShortcutKeyDisplayString = Strings.CtrlC, Enabled = node.Tag is string id && cache.ContainsKey(id) };
        if (!copy.Enabled) copy.ToolTipText = Strings.TheCategoryIsNotLoadedYet;
        menu.Items.Add(copy);
        // The tree's path separator is replaced with " › ". For example, a root node "A" holding a
        // node "B" gives "A › B".
        menu.Items.Add(Strings.CopyName, null, (_, _) => CopyText(node.FullPath.Replace(categories.PathSeparator, " › ")));
        if (node.Tag is string category) AddTopics(menu, TopicsFor(category));
        ApplyMenuTheme(menu);
    }

    /// <summary>
    /// FilterIndex is 1-based. Index 1 is CSV and gets ";" separators, and the text filter gets
    /// tabs. UTF8Encoding(true) writes a byte-order mark.
    /// </summary>
    private void ExportVisible()
    {
        using var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt", FileName = selectedId + ".csv" };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            File.WriteAllText(dialog.FileName, VisibleText(dialog.FilterIndex == 1 ? ";" : "\t"), new UTF8Encoding(true));
            status.Text = Strings.ViewExported;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ShowErrors([Strings.ExportFailed]); RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.MSInfo", Strings.ExportFailed, ex); }
    }

    private void CopySelection()
    {
        try
        {
            // GetClipboardContent returns null when nothing is selected, and then the clipboard is
            // left untouched.
            if (values.GetClipboardContent() is { } content) Clipboard.SetDataObject(content);
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        { ShowErrors([Strings.ClipboardFailed]); RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.MSInfo", Strings.ClipboardFailed, ex); }
    }

    /// <summary>
    /// The whole text is built once and printed page by page from the remaining tail. The font
    /// stays alive until the synchronous Print call returns, because both sit in method-scoped
    /// using declarations.
    /// </summary>
    private void PrintVisible()
    {
        using var document = new PrintDocument { DocumentName = "RENDAREN.MSInfo — " + heading.Text };
        var remaining = VisibleText("  ");
        using var font = new Font("Segoe UI", 9f);
        document.PrintPage += (_, e) =>
        {
            // MeasureString reports how many characters fit inside the margins. For example, with
            // 5000 characters of which 3000 fit, page one draws 3000 characters and 2000 carry
            // over to a second page.
            e.Graphics!.MeasureString(remaining, font, e.MarginBounds.Size, StringFormat.GenericTypographic, out var fitted, out int _);
            // When nothing fits, printing stops, so the document cannot loop through endless empty
            // pages.
            if (fitted <= 0) { e.HasMorePages = false; return; }
            e.Graphics.DrawString(remaining[..fitted], font, Brushes.Black, e.MarginBounds, StringFormat.GenericTypographic);
            remaining = remaining[fitted..];
            e.HasMorePages = remaining.Length > 0;
        };
        using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Every exception from printing is caught, and it is reported both in the error strip and
        // in a dialog.
        try { document.Print(); }
        catch (Exception ex)
        { ShowErrors([Strings.PrintFailed]); RendarenErrorDialog.Show(this, FindForm()?.Text ?? "RENDAREN.MSInfo", Strings.PrintFailed, ex); }
    }
}
