/*
 * Drives the main window: it builds the tool catalog, opens tools either as tabs hosting module
 * views or as Windows processes, and keeps actions, theme and settings in step. The constructor
 * wires every control event, then builds the topic filter, theme options, navigation, catalog and
 * actions. OpenTool passes a tool through permission and licence checks, reuse of an open tab,
 * availability or RSAT install, and then either LaunchInfo or a module view. Open tabs are tracked
 * in openTools and views, both keyed by the same TabPage. User choices go to settings and are
 * written at once through SaveSettings.
 */
using System.ComponentModel;
using System.Diagnostics;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Licensing;
using RENDAREN.Management;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

public partial class MainForm
{
    private const string StartSection = "start", FavoritesSection = "favorites", RecentSection = "recent";
    private const int TabIconSize = 16;

    private readonly UserSettings settings;
    private bool dark;
    /// <summary>
    /// The section currently shown in navigation, starting on the start page.
    /// </summary>
    private string section = StartSection;
    private readonly List<IRendarenModule> modules = [];
    /// <summary>
    /// Maps a tool id, case-insensitively, to the module that serves it and the key passed to
    /// CreateView; a tool with an entry opens in a tab, others go to LaunchInfo.
    /// </summary>
    private readonly Dictionary<string, (IRendarenModule, string)> providers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled together with views in OpenTool and cleared together in DisposeModules, so both maps
    /// hold the same pages.
    /// </summary>
    private readonly Dictionary<TabPage, ToolEntry> openTools = [];
    private readonly Dictionary<TabPage, IRendarenView> views = [];
    /// <summary>
    /// Caches ToolAvailability.Inspect per tool id for the life of the form; Availability consults
    /// it only when the provider shortcut does not apply.
    /// </summary>
    private readonly Dictionary<string, ToolAvailability> availability = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> extensionErrors = [];
    private readonly List<ModulePluginLoader.PluginLoadContext> extensionLoadContexts = [];
    private readonly List<RendarenThemeDefinition> jsonThemes = [];
    private readonly List<string> jsonThemeErrors = [];
    private readonly Dictionary<string, ModuleCategory> moduleCategories = new(StringComparer.CurrentCultureIgnoreCase);
    private readonly List<ToolEntry> moduleTools = [];
    private readonly Dictionary<string, RendarenNavigationRequest> lastNavigation = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// updatingThemeOptions mutes the theme combo handler while items are filled;
    /// elevationCloseApproved makes FormClosing skip the views' CanClose checks.
    /// </summary>
    private bool rsatInstalling, elevationCloseApproved, backgroundInHeaders, updatingThemeOptions;

    private ShellTableLayoutPanel layout, toolbar, dashboard;
    private ShellPanel sidebar, recentSurface, titleBar;
    private ShellFlowLayoutPanel navigation, viewButtons, catalogFilters, actions;
    private RendarenComboBox themeMode, viewMode, topicFilter, purposeFilter, availabilityFilter;
    private NavigationButton settingsButton;
    private SurfacePanel searchSurface, actionsSurface;
    private TextBox search;
    private IconBox searchIcon;
    private Label searchHint, greeting, subtitle, catalogCount, recentTitle, status, appTitle;
    private IconButton gridButton, listButton, feedbackButton, minimizeButton, maximizeButton, closeButton;
    private WorkspaceTabs tabs;
    private ShellTabPage home;
    private HeroPanel banner;
    private ShellWrapPanel cards;
    private ListView recent;
    private ColumnHeader recentIconColumn, recentNameColumn, recentTypeColumn, recentUsedColumn;

    private sealed record Choice(string Key, string Text) { public override string ToString() => Text; }

    private sealed record ThemeOption(string Id, string Name, RendarenThemeDefinition? Theme) { public override string ToString() => Name; }

    internal MainForm(UserSettings settings)
    {
        this.settings = settings;
        InitializeComponent();
        // Tab icons come from this list at 16 pixels, one image per tool category, added as tools
        // open.
        tabs.ImageList = new ImageList { ImageSize = new Size(TabIconSize, TabIconSize), ColorDepth = ColorDepth.Depth32Bit };
        // The guard keeps the SelectedIndexChanged handler from saving a theme while the items are
        // added.
        updatingThemeOptions = true;
        themeMode.Items.AddRange([new ThemeOption("System", "System", null), new ThemeOption("Light", "Light", null), new ThemeOption("Dark", "Dark", null)]);
        updatingThemeOptions = false;
        purposeFilter.Items.Add(Strings.Filter_AllPurposes);
        foreach (ToolPurpose purpose in Enum.GetValues(typeof(ToolPurpose))) purposeFilter.Items.Add(ToolCatalog.PurposeLabel(purpose));
        // Index 0 selects the first entry of each filter and grid view, which gridButton also
        // selects; listButton picks index 1.
        purposeFilter.SelectedIndex = availabilityFilter.SelectedIndex = viewMode.SelectedIndex = 0;
        greeting.Text = UserNames.Greeting(UserNames.GivenName(), DateTime.Now.Hour);
        // The hint shows only while the search box is empty; topics are refreshed before the
        // catalog so the filters match the new query.
        search.TextChanged += (_, _) => { searchHint.Visible = search.TextLength == 0; RefreshTopicFilter(); RefreshCatalog(); };
        searchHint.BringToFront();
        searchHint.Click += (_, _) => search.Focus();
        foreach (var filter in new ComboBox[] { topicFilter, purposeFilter, availabilityFilter, viewMode })
            filter.SelectedIndexChanged += (_, _) => RefreshCatalog();
        gridButton.Click += (_, _) => viewMode.SelectedIndex = 0;
        listButton.Click += (_, _) => viewMode.SelectedIndex = 1;
        themeMode.SelectedIndexChanged += (_, _) =>
        {
            if (updatingThemeOptions || themeMode.SelectedItem is not ThemeOption option) return;
            settings.Theme = option.Id;
            SaveSettings();
            ApplyTheme();
        };
        settingsButton.Click += (_, _) => ShowSettingsMenu();
        feedbackButton.Click += (_, _) => { using var window = new SiteBrowserWindow($"https://{SiteBrowserWindow.SiteHost}/feedback", dark); window.ShowDialog(this); };
        minimizeButton.Click += (_, _) => WindowState = FormWindowState.Minimized;
        maximizeButton.Click += (_, _) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        closeButton.Click += (_, _) => Close();
        // Dragging the title label moves the form: a left press stores the point and each move
        // shifts the form by the offset, e.g. press at (10,5), move to (30,8) moves it 20 right
        // and 3 down, only when not maximized or minimized.
        Point? dragFrom = null;
        appTitle.MouseDown += (_, e) => dragFrom = e.Button == MouseButtons.Left ? e.Location : null;
        appTitle.MouseUp += (_, _) => dragFrom = null;
        appTitle.MouseMove += (_, e) => { if (dragFrom is { } from && WindowState == FormWindowState.Normal) Location = new Point(Left + e.X - from.X, Top + e.Y - from.Y); };
        tabs.SelectedIndexChanged += (_, _) => { UpdateWorkspaceLayout(); BuildActions(); ApplyActionTheme(); };
        // A middle click selects the tab under the pointer and closes it through CloseTab, which
        // acts on the selected tab.
        tabs.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Middle) return;
            for (var i = 0; i < tabs.TabCount; i++)
                if (tabs.GetTabRect(i).Contains(e.Location)) { tabs.SelectedIndex = i; CloseTab(); return; }
        };
        recent.ItemActivate += (_, _) => { if (recent.SelectedItems.Count > 0 && recent.SelectedItems[0].Tag is ToolEntry tool) OpenTool(tool); };
        ConfigureRecentPins();
        cards.Resize += (_, _) => ResizeCards();
        navigation.Resize += (_, _) => FitNavigationWidth();
        Resize += (_, _) => UpdateWorkspaceLayout();
        FormClosing += (_, e) =>
        {
            // Any view that refuses closing cancels the close, and settings are not saved then.
            if (!elevationCloseApproved && views.Values.ToArray().Any(view => !view.CanClose())) { e.Cancel = true; return; }
            SaveSettings();
        };
        RefreshTopicFilter();
        RefreshThemeOptions();
        BuildNavigation();
        RefreshCatalog();
        BuildActions();
        ApplyActionTheme();
    }

    /// <summary>
    /// Converts logical pixels to device units for the form's DPI; at 144 DPI, P(240) gives 360.
    /// </summary>
    private int P(int value) => this.LogicalToDeviceUnits(value);

    private Padding Pad(int all) => Pad(all, all, all, all);

    private Padding Pad(int left, int top, int right, int bottom) => new(P(left), P(top), P(right), P(bottom));

    /// <summary>The catalog as the current search shows it: the built-in catalog adapted to this
    /// machine, the modules' own tools and the saved consoles. Tools a module serves appear only
    /// while that module is registered.</summary>
    private IEnumerable<ToolEntry> Tools => Catalog(search.Text.Trim());

    /// <summary>The whole catalog, whatever the search shows: what opens or names a tool by its id looks there.</summary>
    private IEnumerable<ToolEntry> AllTools => Catalog("");

    /// <summary>
    /// Built-in entries come first, so when ids repeat, GroupBy followed by First keeps the
    /// built-in tool over a module tool or a custom one with the same id; an empty query keeps all.
    /// </summary>
    private IEnumerable<ToolEntry> Catalog(string query)
    {
        var tools = ToolCatalog.All.Select(SystemAdaptation.Adapt)
            .Select(tool => ToolCatalog.InView(tool, settings.SimpleMode))
            .Concat(moduleTools)
            .Concat(settings.CustomTools)
            .Where(tool => providers.ContainsKey(tool.Id) || !ServedByModule(tool.Kind))
            .Where(tool => query.Length == 0 || ToolCatalog.Matches(tool, query))
            .GroupBy(tool => tool.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.First());
        return ToolCatalog.WithoutNativeDuplicates(tools);
    }

    /// <summary>
    /// These are the kinds LaunchInfo can start without a module; any other kind is listed only
    /// while providers has its id.
    /// </summary>
    private static bool ServedByModule(ToolKind kind) => kind is not (ToolKind.Mmc or ToolKind.Shell or ToolKind.Applet
        or ToolKind.Executable or ToolKind.Settings or ToolKind.ManagedApplication or ToolKind.Folder);

    /// <summary>A module's tools are there, except a catalog console whose file is not: ToolAvailability says what it needs.
    /// A console file the user names goes to the console, which says when it cannot load it.</summary>
    private ToolAvailability Availability(ToolEntry tool)
    {
        // A served tool counts as installed, unless it is an MMC console from the built-in catalog
        // whose resolved file is missing; that case falls through to the cached Inspect result.
        if (providers.ContainsKey(tool.Id) && (tool.Kind != ToolKind.Mmc || !ToolCatalog.All.Any(entry => entry.Id == tool.Id)
            || File.Exists(ToolAvailability.ResolvePath(tool)))) return new(true, "");
        if (!availability.TryGetValue(tool.Id, out var result)) availability[tool.Id] = result = ToolAvailability.Inspect(tool);
        return result;
    }

    private void OpenTool(ToolEntry tool, string? path, string? source)
    {
        // Permission checks run first; a refusal also refreshes the card locks so the catalog
        // shows the denial.
        if (!RendarenPermissions.Demand(this, RendarenPermission.Tool(tool.Id), tool.Name)
            || (ModuleOf(tool) is { } module && !RendarenPermissions.DemandModule(this, module, tool.Name)))
        {
            UpdateCardLocks();
            return;
        }
        // A tool that requires a licence capability the licence lacks is stopped with the blocked
        // message before anything opens.
        if (LicenseRuntime.RequiredCapabilityForTool(tool.Id) is { Length: > 0 } required && !LicenseRuntime.HasCapability(required))
        {
            RendarenMessageBox.Show(this, LicenseRuntime.BlockedMessage(tool.Name), tool.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // With no match, FirstOrDefault returns a default pair whose Key is null, so the pattern
        // fails; a match switches to that tab and hands it any diagnostic path.
        if (openTools.FirstOrDefault(open => open.Value.Id == tool.Id).Key is { } openPage)
        {
            tabs.SelectedTab = openPage;
            if (path is not null && views.TryGetValue(openPage, out var openView) && openView is IRendarenDiagnosticView openDiagnostic)
                openDiagnostic.LoadDiagnostic(path, source ?? "");
            MarkUsed(tool);
            return;
        }
        var state = Availability(tool);
        // A missing tool gets an RSAT install when one is known for its id; otherwise the user
        // sees the availability detail.
        if (!state.Installed)
        {
            if (RsatInstaller.ComponentFor(tool.Id) is not null) InstallMissingRsat(tool);
            else RendarenMessageBox.Show(this, state.Detail, tool.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!providers.TryGetValue(tool.Id, out var route))
        {
            try
            {
                // Disposing the Process object does not end the started program; the tool counts
                // as used only if Start did not throw.
                using var process = Process.Start(LaunchInfo(tool));
                MarkUsed(tool);
            }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException or FileNotFoundException)
            {
                RendarenErrorDialog.Show(this, tool.Name, error.Message);
            }
            return;
        }
        // The time from CreateView until the tab is set up is reported through ModuleOpenMeasured
        // under the module's descriptor id.
        var started = Stopwatch.StartNew();
        IRendarenView view;
        // If the view cannot be created, the error is shown and no tab or map entry is made.
        try { view = route.Item1.CreateView(route.Item2); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            RendarenErrorDialog.Show(this, tool.Name, error.Message);
            return;
        }
        var page = new ShellTabPage { Text = tool.Name, ToolTipText = tool.Description, Padding = Pad(4) };
        if (tabs.ImageList is { } images)
        {
            // Each category's icon is added once to the shared list and reused by later tabs.
            if (!images.Images.ContainsKey(tool.Category)) images.Images.Add(tool.Category, SuiteIcons.Get(tool.Category, TabIconSize));
            page.ImageKey = tool.Category;
        }
        view.Content.Dock = DockStyle.Fill;
        page.Controls.Add(view.Content);
        // The maps are filled before the page is selected, because the SelectedIndexChanged
        // handler reads openTools to build that tab's actions.
        openTools[page] = tool;
        views[page] = view;
        tabs.TabPages.Add(page);
        var palette = SuitePalette.For(dark);
        view.ApplyTheme(palette);
        ApplyGridPalette(view.Content, palette);
        if (view is IRendarenCloseRequestedView closing)
            closing.CloseRequested += (_, _) => { if (!page.IsDisposed) { tabs.SelectedTab = page; CloseTab(); } };
        if (view is Hosting.ServerManagerView serverManager) serverManager.ToolRequested += OpenServerManagerTool;
        tabs.SelectedTab = page;
        if (path is not null && view is IRendarenDiagnosticView diagnostic) diagnostic.LoadDiagnostic(path, source ?? "");
        ModuleOpenMeasured?.Invoke(route.Item1.Descriptor.Id, tool.Id, started.Elapsed.TotalMilliseconds);
        MarkUsed(tool);
    }

    private void MarkUsed(ToolEntry tool)
    {
        // Recent uses the tool id as its key, so reopening a tool updates its time instead of
        // adding a duplicate.
        settings.Recent[tool.Id] = DateTime.UtcNow;
        SaveSettings();
    }

    /// <summary>Windows starts what no module serves: consoles in MMC, shell folders in Explorer,
    /// applets through the control panel, settings pages and programs by the shell.</summary>
    private static ProcessStartInfo LaunchInfo(ToolEntry tool) => tool.Kind switch
    {
        ToolKind.Mmc => new("mmc.exe", "\"" + ToolAvailability.ResolvePath(tool) + "\" " + tool.Arguments),
        ToolKind.Shell => new("explorer.exe", "shell:" + tool.Target),
        ToolKind.Applet => new("control.exe", tool.Target),
        _ => new(Environment.ExpandEnvironmentVariables(tool.Target), tool.Arguments) { UseShellExecute = true }
    };

    private void BuildActions()
    {
        // ToArray is needed because disposing a button removes it from the Controls collection
        // being enumerated.
        foreach (Control control in actions.Controls.Cast<Control>().ToArray()) control.Dispose();
        var entries = new List<(string, LineIcon, Action)>();
        // Tool-specific actions come only when the selected tab holds a tool; the home tab gets
        // only the general entries.
        if (tabs.SelectedTab is { } page && openTools.TryGetValue(page, out var tool))
        {
            entries.Add((Strings.Menu_ToggleFavorite, LineIcon.Star, ToggleFavorite));
            if (IsCustomTool(tool)) entries.Add((Strings.Menu_RemoveCustomTool, LineIcon.Close, () => RemoveCustomTool(tool)));
            entries.Add((Strings.Window_Close, LineIcon.Close, CloseTab));
        }
        entries.Add((Strings.Console_OpenTitle, LineIcon.Overview, OpenConsoleFile));
        entries.Add((Strings.Modules_Title, LineIcon.Grid, ShowModules));
        entries.Add((Strings.About_Title, LineIcon.Settings, ShowAbout));
        foreach (var (text, icon, action) in entries)
        {
            var button = MakeButton(text, action);
            button.Width = P(240);
            button.Height = P(40);
            // MakeButton always returns a NavigationButton, so every entry gets its icon.
            if (button is NavigationButton navigationButton) navigationButton.Icon = icon;
            actions.Controls.Add(button);
        }
    }

    private void ApplyActionTheme()
    {
        var palette = SuitePalette.For(dark);
        actions.BackColor = palette.Surface;
        foreach (Control control in actions.Controls) { control.BackColor = palette.Surface; control.ForeColor = palette.Text; }
        PaletteControls.Apply(actionsSurface, palette);
    }

    private Button MakeButton(string text, Action action)
    {
        var button = new NavigationButton { Text = text, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Margin = Pad(0, 0, 0, 2) };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => action();
        return button;
    }

    private void ShowSettingsMenu()
    {
        var menu = new ContextMenuStrip();
        var language = new ToolStripMenuItem(Strings.Menu_Language);
        foreach (var (value, display) in Localization.Choices())
        {
            // The language matching the saved setting is checked; a choice is saved and takes
            // effect after a restart.
            var item = new ToolStripMenuItem(display) { Checked = string.Equals(value, settings.Language, StringComparison.OrdinalIgnoreCase) };
            item.Click += (_, _) =>
            {
                settings.Language = value;
                SaveSettings();
                RendarenMessageBox.Show(this, Localization.Text(nameof(Strings.Language_Restart), value), display, MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            language.DropDownItems.Add(item);
        }
        menu.Items.Add(language);
        menu.Items.Add(Strings.Server_Title, null, (_, _) => { using var dialog = new ServerConnectionDialog(dark); dialog.ShowDialog(this); });
        menu.Items.Add(Strings.Console_OpenTitle, null, (_, _) => OpenConsoleFile());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Strings.Modules_Title, null, (_, _) => ShowModules());
        menu.Items.Add(Strings.About_Title, null, (_, _) => ShowAbout());
        RendarenMenuLayout.Apply(menu, SuitePalette.For(dark));
        // Disposal is posted instead of done inside Closed, so the menu is not disposed while its
        // own event is still running.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(settingsButton, new Point(0, 0), ToolStripDropDownDirection.AboveRight);
    }

    private RendarenThemeDefinition? SelectedCustomTheme() => (themeMode.SelectedItem as ThemeOption)?.Theme;

    private void ApplyTheme()
    {
        var option = themeMode.SelectedItem as ThemeOption;
        var custom = option?.Theme;
        var id = option?.Id ?? settings.Theme;
        // A custom theme decides dark from its palette; otherwise "Dark" is dark, and "System"
        // follows the OS, e.g. System on a dark OS gives dark = true.
        dark = custom?.Palette.IsDark ?? (id.Equals("Dark", StringComparison.OrdinalIgnoreCase)
            || (id.Equals("System", StringComparison.OrdinalIgnoreCase) && ThemeResolver.SystemPrefersDark()));
        // The custom palette is set before SuitePalette.For, so the palette handed to modules and
        // views already includes it.
        SuitePalette.SetCustom(custom?.Palette);
        var palette = SuitePalette.For(dark);
        ThemeIcons.Set(custom?.Palette);
        ApplyBrandBackground();
        ApplyColors(this);
        foreach (var module in modules) module.ApplyTheme(palette);
        // Open views and their grids are recoloured, then navigation and catalog are rebuilt with
        // the new palette.
        foreach (var view in views.Values) { view.ApplyTheme(palette); ApplyGridPalette(view.Content, palette); }
        BuildNavigation();
        RefreshCatalog();
        ApplyActionTheme();
    }

    private void ApplyColors(Control root)
    {
        var palette = SuitePalette.For(dark);
        // Form-level colours apply only when the whole form is recoloured; for other roots, only
        // PaletteControls runs.
        if (root == this)
        {
            BackColor = palette.Canvas;
            ForeColor = palette.Text;
            titleBar.BackColor = banner.BackColor = palette.Header;
            searchSurface.BackColor = actionsSurface.BackColor = recentSurface.BackColor = recent.BackColor = palette.Surface;
            search.BackColor = palette.InputBackground();
            search.ForeColor = palette.Text;
            searchHint.ForeColor = subtitle.ForeColor = status.ForeColor = palette.Muted;
            searchIcon.ForeColor = palette.Muted;
            recent.ForeColor = palette.Text;
            ApplyBrandBackground();
        }
        PaletteControls.Apply(root, palette);
    }

    /// <summary>
    /// Recurses through the tree, recolouring every DataGridView and hooking ControlAdded on each
    /// control, so grids added later get the palette too.
    /// </summary>
    private void ApplyGridPalette(Control root, ThemePalette palette)
    {
        if (root is DataGridView grid)
        {
            grid.BackgroundColor = palette.Surface;
            grid.GridColor = palette.Border;
            grid.DefaultCellStyle.BackColor = palette.Surface;
            grid.DefaultCellStyle.ForeColor = palette.Text;
            grid.DefaultCellStyle.SelectionBackColor = palette.Selection;
            grid.DefaultCellStyle.SelectionForeColor = palette.Text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = palette.Header;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = palette.Text;
        }
        // Removing before adding leaves one handler per control, even though ApplyTheme calls this
        // again for each open view.
        root.ControlAdded -= GridAdded;
        root.ControlAdded += GridAdded;
        foreach (Control child in root.Controls) ApplyGridPalette(child, palette);
    }

    /// <summary>
    /// A late control takes the palette current at the moment it is added.
    /// </summary>
    private void GridAdded(object? sender, ControlEventArgs e) => ApplyGridPalette(e.Control, SuitePalette.For(dark));

    /// <summary>
    /// Unhooks GridAdded from the whole tree.
    /// </summary>
    private void RemoveGridPalette(Control root)
    {
        root.ControlAdded -= GridAdded;
        foreach (Control child in root.Controls) RemoveGridPalette(child);
    }

    private void SaveSettings()
    {
        // A failed save only shows its message in the status label; other exception types
        // propagate.
        try { settings.Save(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { status.Text = error.Message; }
    }

    /// <summary>
    /// Views go first, then modules, then extension load contexts. Any failure except
    /// OutOfMemoryException is swallowed, so one faulty extension does not stop the rest from being
    /// released.
    /// </summary>
    private void DisposeModules()
    {
        foreach (var view in views.Values.ToArray())
            try { view.Dispose(); } catch (Exception error) when (error is not OutOfMemoryException) { }
        views.Clear();
        openTools.Clear();
        foreach (var module in modules.ToArray())
            try { module.Dispose(); } catch (Exception error) when (error is not OutOfMemoryException) { }
        modules.Clear();
        foreach (var context in extensionLoadContexts) context.Unload();
        extensionLoadContexts.Clear();
    }
}
