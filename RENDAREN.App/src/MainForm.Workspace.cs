/*
 * Manages the MMC console workspace: it registers console files as catalog tools, opens consoles
 * ad hoc or for a server, and keeps pins on the recent list. It also handles branded chrome
 * colors, window sizing and the optional actions column. It routes diagnostic export and open
 * requests to the matching tool views. Consoles depend on the MmcModule among the loaded modules,
 * and each console entry is added to both that module and the providers map so OpenTool can
 * resolve it.
 */
using RENDAREN.Bluetooth;
using RENDAREN.Boot;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.ExternalTools;
using RENDAREN.Licensing;
using RENDAREN.Management;
using RENDAREN.Network;
using RENDAREN.Theming;
using RENDAREN.Usb;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

public partial class MainForm : RendarenChromeForm
{
    /// <summary>
    /// Browses from the system directory for .msc or .mmcx files. A cancelled dialog or a rejected
    /// file opens nothing.
    /// </summary>
    void OpenConsoleFile()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = $"{Strings.Console_Filter} (*.msc;*.mmcx)|*.msc;*.mmcx",
            InitialDirectory = Environment.SystemDirectory,
            Title = Strings.Console_OpenTitle
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var entry = RegisterConsoleFile(dialog.FileName);
        if (entry is not null) OpenTool(entry);
    }

    /// <summary>
    /// Without the MMC module, the module list is shown and null is returned. The id lowercases the
    /// path, so the same file in another letter case maps to one id, and any saved custom tool with
    /// that id is replaced, keeping one saved entry per file.
    /// </summary>
    ToolEntry? RegisterConsoleFile(string path)
    {
        var module = modules.OfType<MmcModule>().FirstOrDefault();
        if (module is null) { ShowModules(); return null; }
        if (!IsConsoleFile(path))
        {
            RendarenMessageBox.Show(this, string.Format(Strings.Console_NotAConsole, path), Strings.Console_OpenTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        // The name falls back to the file name without extension when ConsoleFiles.Title yields
        // null.
        var entry = new ToolEntry($"mmc:{path.ToLowerInvariant()}", ConsoleFiles.Title(path) ?? Path.GetFileNameWithoutExtension(path), "administration", ConsoleFiles.Description(path), "⚙", ToolKind.ManagementConsole, path, "", "", "", "");
        module.AddConsole(entry);
        providers[entry.Id] = (module, entry.Id);
        settings.CustomTools.RemoveAll(t => t.Id == entry.Id);
        settings.CustomTools.Add(entry);
        SaveSettings();
        return entry;
    }

    /// <summary>
    /// Saves a console to the catalog without opening it, then rebuilds the catalog and reports the
    /// save in the status bar.
    /// </summary>
    internal void AddSavedConsole(string path)
    {
        var entry = RegisterConsoleFile(path);
        if (entry is null) return;
        RefreshCatalog();
        status.Text = string.Format(Strings.Status_ConsoleSaved, entry.Name, DisplayName("administration"));
    }

    public void OpenConsole(string path, string arguments) => OpenConsole(path, arguments, null);

    /// <summary>
    /// Opens a console without saving it to settings. The id appends the arguments after "|", so
    /// one console run with different arguments gets separate entries.
    /// </summary>
    private void OpenConsole(string path, string arguments, string? targetServer)
    {
        var module = modules.OfType<MmcModule>().FirstOrDefault();
        if (module is null) { ShowModules(); return; }
        var file = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        // A few known consoles get fixed names. Any other console takes its file's title, and a
        // relative path such as "compmgmt.msc" is read from the system directory.
        var name = file switch
        {
            "gpme" => Strings.Console_GroupPolicyEditor,
            "gpedit" => Strings.Console_LocalGroupPolicy,
            "dsa" => ToolCatalog.All.Single(t => t.Id == "ad").Name,
            _ => ConsoleFiles.Title(Path.IsPathRooted(path) ? path : Path.Combine(Environment.SystemDirectory, path)) ?? Path.GetFileNameWithoutExtension(path)
        };
        // A target server is appended to the title, for example "Name · SRV".
        if (!string.IsNullOrEmpty(targetServer)) name += " · " + targetServer;
        var entry = new ToolEntry($"mmc:{path.ToLowerInvariant()}|{arguments}", name, "administration", arguments.Length > 0 ? arguments : Strings.Console_Description, "⚙", ToolKind.ManagementConsole, path, "", "", "", arguments);
        module.AddConsole(entry);
        providers[entry.Id] = (module, entry.Id);
        // A minimized window is restored and activated so the console tab opens in view, since the
        // public overload can be called from outside the form.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        OpenTool(entry);
    }

    /// <summary>
    /// Finds a console or command tool whose target, after expansion and resolving against the
    /// system directory, names the same file (case-insensitive) with identical arguments. A match
    /// is reused only when no server is given. Otherwise an .msc path opens as a new console with
    /// the server in its title, and any other file does nothing.
    /// </summary>
    void OpenServerManagerTool(string path, string arguments, string server)
    {
        var canonical = Path.GetFullPath(path);
        var existing = Tools.FirstOrDefault(tool => tool.Kind is ToolKind.ManagementConsole or ToolKind.Command
            && string.Equals(Path.GetFullPath(Path.Combine(Environment.SystemDirectory, Environment.ExpandEnvironmentVariables(tool.Target))), canonical, StringComparison.OrdinalIgnoreCase)
            && tool.Arguments == arguments);
        if (existing is not null && server is null) OpenTool(existing);
        else if (Path.GetExtension(canonical).Equals(".msc", StringComparison.OrdinalIgnoreCase)) OpenConsole(canonical, arguments, server);
    }

    void ConfigureRecentPins()
    {
        recent.AccessibleName = Strings.Recent_AccessibleName;
        recent.MouseClick += (_, e) =>
        {
            var hit = recent.HitTest(e.Location);
            // Only a left click on the first column toggles the pin. Clicks elsewhere in the row
            // just select it.
            if (e.Button == MouseButtons.Left && hit.Item?.Tag is ToolEntry { } clickedTool
                && ReferenceEquals(hit.SubItem, hit.Item!.SubItems[0]))
                ToggleRecentPin(clickedTool);
        };
        recent.KeyDown += (_, e) =>
        {
            if (recent.SelectedItems.Count == 0 || recent.SelectedItems[0].Tag is not ToolEntry tool) return;
            // Ctrl+P toggles the pin and Enter opens the tool. SuppressKeyPress keeps the list
            // from also handling the key.
            if (e.Control && e.KeyCode == Keys.P) { e.SuppressKeyPress = true; ToggleRecentPin(tool); }
            else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OpenTool(tool); }
        };
        var menu = new ContextMenuStrip();
        var pin = menu.Items.Add(Strings.Recent_Pin, null, (_, _) => { if (recent.SelectedItems.Count > 0 && recent.SelectedItems[0].Tag is ToolEntry { } tool) ToggleRecentPin(tool); });
        menu.Opening += (_, e) =>
        {
            // The menu does not open without a selection, and its item text shows pin or unpin to
            // match the tool's current state.
            e.Cancel = recent.SelectedItems.Count == 0;
            if (!e.Cancel && recent.SelectedItems[0].Tag is ToolEntry tool)
                pin.Text = settings.PinnedRecent.Contains(tool.Id) ? Strings.Recent_Unpin : Strings.Recent_Pin;
        };
        recent.ContextMenuStrip = menu;
    }

    internal void ToggleRecentPin(ToolEntry tool)
    {
        // Add returns false when the id is already pinned, and the id is then removed, so a single
        // call toggles the pin.
        if (!settings.PinnedRecent.Add(tool.Id)) settings.PinnedRecent.Remove(tool.Id);
        SaveSettings();
        RefreshCatalog();
        // RefreshCatalog rebuilds the recent rows, so the toggled tool is found again by id and
        // reselected, keeping selection and keyboard focus on it.
        var restored = recent.Items.Cast<ListViewItem>().FirstOrDefault(item => item.Tag is ToolEntry found && found.Id == tool.Id);
        if (restored is not null) { restored.Selected = true; restored.Focused = true; restored.EnsureVisible(); }
    }
    internal bool HasBrandBackground => HasRendarenBrandBackground;
    bool ShowBackgroundInHeaders => HasBrandBackground && backgroundInHeaders;

    /// <summary>
    /// With a brand background, the chrome controls become transparent so the painted background
    /// shows through. The banner and the tool headings tagged "toolheading" keep the opaque header
    /// color unless the palette allows the background in headers.
    /// </summary>
    void ApplyBrandBackground()
    {
        var palette = SuitePalette.For(dark);
        backgroundInHeaders = palette.BackgroundInHeaders;
        SetRendarenChromeTheme(palette);

        if (HasBrandBackground)
        {
            foreach (var control in new Control[] { titleBar, appTitle, layout, toolbar, sidebar, navigation, settingsButton, viewButtons, gridButton, listButton, minimizeButton, maximizeButton, closeButton, tabs, home, dashboard, cards, catalogFilters, catalogCount, status })
                control.BackColor = Color.Transparent;
            banner.BackColor = ShowBackgroundInHeaders ? Color.Transparent : palette.Header;
            foreach (Control control in navigation.Controls) control.BackColor = Color.Transparent;
            foreach (Control control in titleBar.Controls) control.BackColor = Color.Transparent;
            foreach (var label in cards.Controls.OfType<Label>()) label.BackColor = Color.Transparent;
            foreach (var page in openTools.Keys)
                foreach (Control control in page.Controls)
                    if (control.Tag as string == "toolheading")
                        control.BackColor = ShowBackgroundInHeaders ? Color.Transparent : palette.Header;
        }
        // Children are repainted too, because their transparent backgrounds depend on the parent's
        // painting.
        Invalidate(true);
    }

    internal bool PaintBrandBackground(Control target, Graphics graphics)
    {
        return PaintRendarenChromeBackground(target, graphics);
    }

    void FitNavigationWidth()
    {
        if (navigation is null) return;
        // Each child fills the content width minus its own margins. The width never drops below 1,
        // even when padding exceeds the client width.
        var contentWidth = Math.Max(1, navigation.ClientSize.Width - navigation.Padding.Horizontal);
        foreach (Control control in navigation.Controls) control.Width = Math.Max(1, contentWidth - control.Margin.Horizontal);
    }

    /// <summary>
    /// In terminal mode the minimum size is cleared and the window is not moved. Otherwise the
    /// minimum is 900×540 scaled, capped to the working area, and a normal window is shrunk to fit
    /// and clamped inside it. For example, a 1000-wide window at Left 1500 on a 0–1920 area moves
    /// to Left 920.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        if (RendarenApplication.IsTerminal)
        {
            MinimumSize = Size.Empty;
            UpdateWorkspaceLayout();
            base.OnShown(e);
            return;
        }
        var workingArea = Screen.FromControl(this).WorkingArea;
        MinimumSize = new Size(Math.Min(P(900), workingArea.Width), Math.Min(P(540), workingArea.Height));
        if (WindowState == FormWindowState.Normal)
        {
            Size = new Size(Math.Min(Width, workingArea.Width), Math.Min(Height, workingArea.Height));
            Location = new Point(Math.Clamp(Left, workingArea.Left, Math.Max(workingArea.Left, workingArea.Right - Width)),
                                 Math.Clamp(Top, workingArea.Top, Math.Max(workingArea.Top, workingArea.Bottom - Height)));
        }
        UpdateWorkspaceLayout();
        base.OnShown(e);
    }

    void UpdateWorkspaceLayout()
    {
        // This does nothing until the layout, the actions surface and the tabs exist and the
        // layout has at least three columns.
        if (layout is null || actionsSurface is null || tabs is null || layout.ColumnStyles.Count < 3) return;
        bool wideTool = tabs.SelectedTab is not null && openTools.TryGetValue(tabs.SelectedTab, out var activeTool)
            && activeTool.Kind is ToolKind.ManagementConsole or ToolKind.Command;
        // The actions column appears only outside terminal mode, when the selected tab is not a
        // console or command tool, and when the client is at least 1320 scaled pixels wide. It is
        // then 282 scaled pixels wide.
        var showActions = !RendarenApplication.IsTerminal && !wideTool && ClientSize.Width >= P(1320);
        var rightColumnWidth = showActions ? P(282) : 0;
        // Layout is skipped when visibility and width are already as wanted.
        if (actionsSurface.Visible == showActions && layout.ColumnStyles[2].Width == rightColumnWidth) return;
        layout.SuspendLayout();
        try
        {
            actionsSurface.Visible = showActions;
            layout.ColumnStyles[2].Width = rightColumnWidth;
        }
        finally { layout.ResumeLayout(true); }
    }

    internal bool ExportDiagnostic(string toolId, string path)
    {
        // A call from another thread is re-run on the UI thread and its result returned.
        if (InvokeRequired) return (bool)Invoke(() => ExportDiagnostic(toolId, path));
        // Open tabs match by tool id, with "bluetooth-devices" also matching "ble-monitor" and
        // "network" also matching "diagnostics". ble-monitor tabs are tried first, and the first
        // view that exports successfully returns true.
        foreach (var page in openTools.Where(t => t.Value.Id == toolId || (toolId == "bluetooth-devices" && t.Value.Id == "ble-monitor") || (toolId == "network" && t.Value.Id == "diagnostics")).OrderByDescending(t => t.Value.Id == "ble-monitor").Select(t => t.Key))
            if (views.TryGetValue(page, out var view) && view is IRendarenDiagnosticExporter exporter && exporter.ExportDiagnostic(path))
                return true;
        return false;
    }

    internal bool OpenDiagnostic(string toolId, string path, string source)
    {
        // For each supported id, its loader reads the file before any tab opens. Unknown ids
        // return false.
        switch (toolId)
        {
            case "support-package": SupportPackage.Load(path); break;
            case "diagnostics": NetworkDiagnostics.Load(path); break;
            case "usb": UsbDiagnostics.Load(path); break;
            case "bluetooth-devices": BluetoothDiagnostics.Load(path); break;
            case "storage": RENDAREN.Storage.StorageDiagnostics.Load(path); break;
            case "boot-editor": BcdSnapshot.Load(path); break;
            default: return false;
        }
        var entry = AllTools.FirstOrDefault(t => t.Id == toolId);
        if (entry is null || !providers.ContainsKey(toolId)) return false;
        var before = tabs.SelectedTab;
        OpenTool(entry, path, source);
        // Success means a different tab became selected and its view is a diagnostic view. Landing
        // on the tab that was already selected returns false.
        return tabs.SelectedTab != before && tabs.SelectedTab is not null
            && views.TryGetValue(tabs.SelectedTab, out var view) && view is IRendarenDiagnosticView;
    }

    protected override void Dispose(bool disposing)
    {
        // Modules are disposed only on the managed-dispose path, and before the base form.
        if (disposing) DisposeModules();
        base.Dispose(disposing);
    }
}
