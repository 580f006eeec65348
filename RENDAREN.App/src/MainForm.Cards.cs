/*
 * Drives the tool catalog and tool lifecycle of the main form: theming and sizing of the card
 * grid, lock state, opening and navigating tools, and installing missing RSAT components. It also
 * covers elevated restart with state restore, module and theme loading, favorites, custom tool
 * removal and tab closing. The shared maps tie these together: providers maps tool ids to their
 * module, openTools and views map tab pages to tools and views, availability caches install
 * checks, and lastNavigation keeps the last successful request per tool. Registration and removal
 * rebuild the catalog UI after changing these maps.
 */
using RENDAREN.Core;
using RENDAREN.Contracts;
using RENDAREN.Management;
using RENDAREN.UI.WinForms;
using RENDAREN.Theming;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENDAREN.Licensing;

namespace RENDAREN.App;

public partial class MainForm
{
    /// <summary>
    /// Applies the palette to every grid control, then gives each tool card its theme backdrop and
    /// overlay opacity.
    /// </summary>
    private void ApplyCatalogTheme()
    {
        var palette = SuitePalette.For(dark);
        foreach (Control gridControl in cards.Controls) ApplyColors(gridControl);
        var customTheme = SelectedCustomTheme();
        foreach (var card in cards.Controls.OfType<ToolCard>())
        {
            byte[]? image = null;
            // A per-tile image from the custom theme wins, and cards without a tile or a matching
            // entry fall back to the theme default. With no custom theme the backdrop is null.
            if (card.ThemeTileId is { } tileId) customTheme?.TileBackgrounds?.TryGetValue(tileId, out image);
            card.SetBackdrop(image ?? customTheme?.DefaultTileBackground);
            // Opacity is 0.75 unless the theme sets an overall value, which a per-tile entry then
            // overrides.
            var opacity = customTheme?.TileOverlayOpacity ?? 0.75f;
            if (card.ThemeTileId is { } opacityTileId && customTheme?.TileOverlayOpacities?.TryGetValue(opacityTileId, out var toolOpacity) == true) opacity = toolOpacity;
            card.OverlayOpacity = opacity;
        }
        cards.BackColor = HasBrandBackground ? Color.Transparent : palette.Surface;
        foreach (var header in cards.Controls.OfType<Label>()) header.BackColor = cards.BackColor;
        ApplyGridPalette(cards, palette);
        PaletteControls.Apply(cards, palette);
        foreach (var button in navigation.Controls.OfType<NavigationButton>())
        {
            var selected = button.Tag as string == section;
            // A button is only repainted when its selected state actually changes against the
            // current section.
            if (button.Selected != selected)
            {
                button.Selected = selected;
                button.Invalidate();
            }
        }
    }

    /// <summary>
    /// Every module-backed kind shares one label, and any kind not listed falls through to the
    /// external label.
    /// </summary>
    private static string ProviderLabel(ToolEntry t) => t.Kind switch
    { ToolKind.Mmc => Strings.Provider_Mmc, ToolKind.Shell => Strings.Provider_Shell, ToolKind.Applet => Strings.Provider_Applet, ToolKind.Settings => Strings.Provider_Settings, ToolKind.Module or ToolKind.RendarenControl or ToolKind.Wizard or ToolKind.InterfaceDialect or ToolKind.DeviceWorkspace or ToolKind.ModuleSnapIn or ToolKind.Diagnostic or ToolKind.Admin or ToolKind.Network or ToolKind.SystemInformation or ToolKind.Crash or ToolKind.WindowsUpdate or ToolKind.WinGet => Strings.Provider_Module, ToolKind.Application => Strings.Provider_ManagedApplication, _ => Strings.Provider_External };

    /// <summary>
    /// Each card gets its own font, which is disposed with the card so it lives exactly as long as
    /// its owner.
    /// </summary>
    private static ToolCard MakeCard(string title, string description, string symbol, Action action)
    {
        var font = new Font("Segoe UI", 10f);
        var card = new ToolCard { Title = title, Description = description, Symbol = symbol, Font = font };
        card.Disposed += (_, _) => font.Dispose();
        card.Click += (_, _) => action();
        return card;
    }

    private void ResizeCards()
    {
        // The grid width is the client width less padding and a fixed allowance, but never below
        // P(100).
        var gridWidth = Math.Max(P(100), cards.ClientSize.Width - cards.Padding.Horizontal - P(18));
        // Quick cards take from one to five columns. For example, a grid 4.5 times P(268) wide
        // gets four columns by integer division.
        var columns = Math.Clamp(gridWidth / P(268), 1, 5);
        // View mode index 1 forces one wide column. Otherwise a grid at least twice P(262) wide
        // gets two.
        var wideTextColumns = viewMode.SelectedIndex is 1 ? 1 : Math.Clamp(gridWidth / P(262), 1, 2);
        cards.SuspendLayout();
        try
        {
            // Headings span the full width minus their margin, and quick cards share the width
            // across columns less P(8) gaps each. All other cards share it across the wide columns
            // less P(12) gaps each.
            foreach (Control card in cards.Controls)
                card.Width = card.Tag as string == "heading" ? gridWidth - card.Margin.Horizontal
                    : card.Tag as string == "quick" ? (gridWidth - columns * P(8)) / columns
                    : (gridWidth - wideTextColumns * P(12)) / wideTextColumns;
        }
        finally { cards.ResumeLayout(true); }
    }
    public void OpenTool(ToolEntry tool) => OpenTool(tool, null, null);

    /// <summary>
    /// Returns null for tools no module provides, so catalog-only tools skip the module permission
    /// check.
    /// </summary>
    private string? ModuleOf(ToolEntry tool)
    {
        if (!providers.TryGetValue(tool.Id, out var route)) return null;
        return route.Item1.Descriptor.Id;
    }

    /// <summary>
    /// A tool is locked when the tool permission is denied, when its providing module is denied, or
    /// when it requires a non-empty license capability that is not held.
    /// </summary>
    private bool IsLocked(ToolEntry tool)
        => !RendarenPermissions.IsAllowed(RendarenPermission.Tool(tool.Id))
        || (ModuleOf(tool) is { } module && !RendarenPermissions.IsAllowed(RendarenPermission.Module(module)))
        || (LicenseRuntime.RequiredCapabilityForTool(tool.Id) is { Length: > 0 } required && !LicenseRuntime.HasCapability(required));

    private void UpdateCardLocks()
    {
        // Cards whose ThemeTileId matches no entry in Tools keep their current lock state.
        foreach (var card in cards.Controls.OfType<ToolCard>())
        {
            if (Tools.FirstOrDefault(tool => tool.Id == card.ThemeTileId) is { } tool)
                card.Locked = IsLocked(tool);
        }
    }

    internal Action<string, string, double>? ModuleOpenMeasured { get; set; }

    private bool OpenToolById(string id)
    {
        // Returns false when no tool has the id, which lets callers such as module contexts detect
        // unknown ids.
        if (AllTools.FirstOrDefault(t => t.Id == id) is not { } tool) return false;
        OpenTool(tool);
        return true;
    }

    private async void InstallMissingRsat(ToolEntry tool)
    {
        // The rsatInstalling flag stops a second install from starting while one is awaited, and
        // the shell.write permission must be granted first.
        if (rsatInstalling || !RendarenPermissions.Demand(this, "shell.write", tool.Name)) return;
        using var offer = new RsatInstallationDialog(tool.Id, true, SuitePalette.For(dark));
        if (offer.ShowDialog(this) != DialogResult.OK) return;
        rsatInstalling = true;
        try
        {
            var startInfo = RsatInstaller.StartInfo(tool.Id);
            startInfo.ErrorDialog = true;
            startInfo.ErrorDialogParentHandle = Handle;
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException(Strings.Rsat_Failed);
            status.Text = Strings.Rsat_Installing;
            // The form can be closed during the wait, so nothing touches it afterwards if it was
            // disposed. The finally block still clears the flag.
            await process.WaitForExitAsync();
            if (IsDisposed) return;
            // Clearing the availability cache forces fresh install checks, so the refreshed
            // catalog reflects the new components.
            availability.Clear();
            RefreshCatalog();
            // Exit code 0 opens the tool only if it now inspects as installed. Code 3010 shows the
            // restart message, 50 the unsupported-component message, and any other code the
            // failure message.
            if (process.ExitCode == 0)
            {
                if (ToolAvailability.Inspect(tool).Installed) OpenTool(tool);
                else RendarenErrorDialog.Show(this, tool.Name, Strings.Rsat_ToolMissing, "");
            }
            else if (process.ExitCode == 3010) status.Text = Strings.Rsat_Restart;
            else status.Text = process.ExitCode == 50 ? Strings.Component_Unsupported : Strings.Rsat_Failed;
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            // Native error 1223 from starting the process is reported as a cancellation rather
            // than an error dialog.
            if (!IsDisposed) status.Text = Strings.Rsat_Cancelled;
        }
        catch (Exception error)
        {
            if (!IsDisposed) RendarenErrorDialog.Show(this, Strings.Rsat_Title, Strings.Rsat_Failed, error);
        }
        finally { rsatInstalling = false; }
    }

    private string? ToolNameById(string id)
    {
        if (AllTools.FirstOrDefault(t => t.Id == id) is not { } tool) return null;
        // Install inspection results are cached per tool id until the cache is cleared, so
        // repeated lookups do not inspect again.
        if (!availability.TryGetValue(tool.Id, out var result)) availability[tool.Id] = result = ToolAvailability.Inspect(tool);
        return result.Installed ? tool.Name : null;
    }

    internal RendarenNavigationResult Navigate(RendarenNavigationRequest request)
    {
        // Tools that are unknown or not installed both report ToolNotFound, since ToolNameById
        // returns null for either.
        if (ToolNameById(request.ToolId) is null) return new(RendarenNavigationStatus.ToolNotFound);
        if (AllTools.FirstOrDefault(t => t.Id == request.ToolId) is not { } tool) return new(RendarenNavigationStatus.ToolNotFound);
        OpenTool(tool);
        var hasLocation = request.Route != null || request.Target != null;
        // Settings and external tools cannot take a route or target, so a request with one is
        // UnsupportedLocation. Other tools must have an open tab, and a location is only honored
        // when that tab's view is navigable.
        var result = tool.Kind is ToolKind.Settings or ToolKind.External
            ? (hasLocation ? new RendarenNavigationResult(RendarenNavigationStatus.UnsupportedLocation) : RendarenNavigationResult.Opened)
            : openTools.FirstOrDefault(x => x.Value.Id == tool.Id).Key is not { } page ? new RendarenNavigationResult(RendarenNavigationStatus.ToolNotFound)
            : !hasLocation ? RendarenNavigationResult.Opened
            : views.TryGetValue(page, out var view) && view is IRendarenNavigableView navigable ? navigable.Navigate(request) : new(RendarenNavigationStatus.UnsupportedLocation);
        // Only successful requests are remembered, so restart state always replays a navigation
        // that worked.
        if (result.Succeeded) lastNavigation[tool.Id] = request;
        return result;
    }

    private RestartState? CaptureRestartState()
    {
        // The home tab and pages without a tool produce no restart state.
        if (tabs.SelectedTab == null || tabs.SelectedTab == home || !openTools.TryGetValue(tabs.SelectedTab, out var tool)) return null;
        lastNavigation.TryGetValue(tool.Id, out var navigation);
        return new RestartState(tool.Id, navigation);
    }

    internal void RestoreRestartState(RestartState state)
    {
        if (string.IsNullOrWhiteSpace(state.ToolId)) return;
        // The saved navigation is replayed only when it targets the same tool, compared
        // case-insensitively. If it does not match or does not succeed, the tool is just opened.
        if (state.Navigation is { } navigation && string.Equals(navigation.ToolId, state.ToolId, StringComparison.OrdinalIgnoreCase) && Navigate(navigation).Succeeded) return;
        OpenToolById(state.ToolId);
    }

    private bool HasModule(string id) => modules.Any(module => string.Equals(module.Descriptor.Id, id, StringComparison.OrdinalIgnoreCase));

    private bool RestartElevated()
    {
        // Elevation is abandoned if any open view refuses to close, because this instance closes
        // once the new one starts.
        if (views.Values.ToArray().Any(view => !view.CanClose())) return false;
        var restore = CaptureRestartState();
        // The new process gets this process id after --wait-for-process, plus the serialized
        // restart state when a tool tab is selected.
        var restoreArgument = restore == null ? "" : " --restore-state " + restore.ToArgument();
        var startInfo = new ProcessStartInfo(Program.ExecutablePath)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = "--wait-for-process " + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) + restoreArgument
        };
        try
        {
            using var _ = Process.Start(startInfo);
            if (_ == null) return false;
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223) { return false; }
        catch (Win32Exception) { return false; }
        elevationCloseApproved = true;
        Close();
        return true;
    }

    public void RegisterModule(IRendarenModule module)
    {
        // Module ids must be unique ignoring case, and a duplicate throws before any state
        // changes.
        if (modules.Any(m => string.Equals(m.Descriptor.Id, module.Descriptor.Id, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(Strings.Error_ModuleRegistered);
        modules.Add(module);
        // Each module gets its own data folder under LocalApplicationData, in
        // RENDAREN\Modules\<module id>.
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Modules", module.Descriptor.Id);
        try
        {
            module.Initialize(new ModuleContext(Handle, dataFolder, message =>
            {
                // Status messages may arrive from other threads, so they are marshalled with
                // BeginInvoke and dropped once the form cannot dispatch or is disposed.
                if (RendarenApplication.CanDispatch(this) && !IsDisposed)
                    BeginInvoke(new Action(() => status.Text = message));
            }, OpenToolById, ToolNameById, HasModule, LicenseRuntime.HasCapability)
            {
                Navigate = Navigate,
                OpenDiagnostic = OpenDiagnostic,
                ExportDiagnostic = ExportDiagnostic,
                DomainExecutablePath = Program.ExecutablePath,
                RestartElevated = RestartElevated
            });
        }
        catch
        { modules.Remove(module); throw; }
        foreach (var moduleTool in module.Tools)
        {
            providers.Add(moduleTool.Id, (module, moduleTool.Id));
            if (moduleTool.IconPng is { } pngIcon) ToolIcons.Register(moduleTool.Id, pngIcon);

        }
        foreach (var moduleCategory in module.Categories)
        {
            // Built-in category ids and ids already added by an earlier module are skipped. A
            // newly registered icon replaces any image already stored under that key in the tab
            // image list.
            if (ToolCategories.IsBuiltIn(moduleCategory.Id) || !moduleCategories.TryAdd(moduleCategory.Id, moduleCategory)) continue;
            if (SuiteIcons.Register(moduleCategory.Id, moduleCategory.IconPng)
                && tabs.ImageList is { } images)
            {
                images.Images.RemoveByKey(moduleCategory.Id);
                images.Images.Add(moduleCategory.Id, SuiteIcons.Get(moduleCategory.Id, TabIconSize));
            }
        }
        if (module is AdminModule admin) moduleTools.AddRange(admin.DiscoveredTools);
        // Saved custom MMC tools are attached to the console module, and the indexer remaps any
        // existing provider entry for their ids.
        if (module is MmcModule console)
            foreach (var saved in settings.CustomTools.Where(t => t.Kind == ToolKind.Mmc))
            {
                console.AddConsole(saved);
                providers[saved.Id] = (module, saved.Id);
            }
        // Module tools missing from the static catalog and not yet listed become Diagnostic
        // entries, which avoids duplicate cards.
        moduleTools.AddRange(module.Tools.Where(tool => !ToolCatalog.All.Any(catalogTool => catalogTool.Id == tool.Id) && !moduleTools.Any(existing => existing.Id == tool.Id)).Select(tool => new ToolEntry(tool.Id, tool.Name, ToolCategories.Key(tool.Category), tool.Description, tool.Glyph, ToolKind.Diagnostic, tool.Id, "", "", "", "")));
        // The theme options, topic filter, navigation and catalog are rebuilt so the UI shows the
        // new module.
        RefreshThemeOptions();
        RefreshTopicFilter();
        BuildNavigation();
        RefreshCatalog();
    }

    internal void LoadExtensionModules(string? directory = null)
    {
        extensionErrors.Clear();
        directory ??= Path.Combine(AppContext.BaseDirectory, "Modules");
        // When the trust check fails for the folder, nothing in it is loaded and the failure
        // becomes the only recorded error.
        if (!ExtensionModuleTrust.CanLoad(directory, out var failure))
        {
            extensionErrors.Add(failure);
            status.Text = failure;
            return;
        }
        foreach (var load in ModulePluginLoader.Load(directory))
        {
            if (load.Module == null || load.LoadContext == null)
            {
                if (load.Error != null) extensionErrors.Add(load.Error);
                continue;
            }
            var id = load.Module.Descriptor.Id;
            try
            {
                var toolIds = load.Module.Tools.Select(tool => tool.Id).ToArray();
                // Tool ids must be non-blank, unique ignoring case, and not already provided or
                // present in the static catalog. Otherwise the module is rejected before
                // registration.
                if (toolIds.Any(string.IsNullOrWhiteSpace) || toolIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != toolIds.Length ||
                    toolIds.Any(id => providers.ContainsKey(id) || ToolCatalog.All.Any(tool => string.Equals(tool.Id, id, StringComparison.OrdinalIgnoreCase))))
                    throw new InvalidOperationException(Strings.Error_ToolIds);
                RegisterModule(load.Module);
                // The load context is kept only after registration succeeds.
                extensionLoadContexts.Add(load.LoadContext);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A rejected module is disposed with errors ignored and its load context unloaded,
                // then recorded as "id: message". OutOfMemoryException is not caught here.
                try { load.Module.Dispose(); }
                catch { }
                load.LoadContext.Unload();
                extensionErrors.Add(id + ": " + ex.Message);
            }
        }
        if (extensionErrors.Count > 0) status.Text = string.Format(Strings.Status_ModulesNotLoadedCount, extensionErrors.Count);
    }

    internal void LoadJsonThemes(string? directory = null)
    {
        jsonThemes.Clear();
        jsonThemeErrors.Clear();
        // Theme ids supplied by modules are passed to the loader together with the themes folder.
        var moduleThemeIds = modules.OfType<IRendarenThemeProvider>().SelectMany(provider => provider.Themes).Select(theme => theme.Id);
        foreach (var load in JsonThemeLoader.Load(directory ?? Path.Combine(AppContext.BaseDirectory, "Themes"), moduleThemeIds))
        {
            if (load.Theme != null) jsonThemes.Add(load.Theme);
            else if (load.Error != null) jsonThemeErrors.Add(load.File + ": " + load.Error);
        }
        RefreshThemeOptions();
        if (jsonThemeErrors.Count > 0) status.Text = string.Format(Strings.Status_ThemesNotLoadedCount, jsonThemeErrors.Count);
    }

    private void SetFavorite(ToolEntry tool)
    {
        // An Add that returns false means the tool was already a favorite, so it is removed
        // instead, which makes this a toggle.
        if (!settings.Favorites.Add(tool.Id)) settings.Favorites.Remove(tool.Id);
        SaveSettings(); RefreshCatalog();
    }

    private bool IsCustomTool(ToolEntry tool) => settings.CustomTools.Any(custom => custom.Id == tool.Id);

    private static bool IsConsoleFile(string path)
    {
        var extension = Path.GetExtension(path);
        // Only .msc and .mmcx extensions count, compared case-insensitively.
        return extension != null && (extension.Equals(".msc", StringComparison.OrdinalIgnoreCase) || extension.Equals(".mmcx", StringComparison.OrdinalIgnoreCase));
    }

    internal void RemoveCustomTool(ToolEntry tool, bool confirm = true)
    {
        if (!IsCustomTool(tool)) return;
        // The prompt defaults to the second button, and any answer other than Yes keeps the tool.
        if (confirm && RendarenMessageBox.Show(this, string.Format(Strings.CustomTool_RemovePrompt, tool.Name, tool.Target), Strings.CustomTool_RemoveTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The tool id is purged from custom tools, favorites, pinned and plain recents, the MMC
        // console and providers before settings are saved.
        settings.CustomTools.RemoveAll(custom => custom.Id == tool.Id);
        settings.Favorites.Remove(tool.Id);
        settings.PinnedRecent.Remove(tool.Id);
        settings.Recent.Remove(tool.Id);
        modules.OfType<MmcModule>().FirstOrDefault()?.RemoveConsole(tool.Id);
        providers.Remove(tool.Id);
        SaveSettings();
        RefreshCatalog();
        BuildActions();
        ApplyActionTheme();
    }
    private void ToggleFavorite()
    {
        // The home tab has no entry in openTools, so with it selected only the hint is shown.
        if (tabs.SelectedTab != null && openTools.TryGetValue(tabs.SelectedTab, out var selectedTool)) SetFavorite(selectedTool);
        else status.Text = Strings.Status_FavoriteHint;
        BuildActions();
    }

    internal void CloseTab()
    {
        var page = tabs.SelectedTab;
        if (page == null || page == home) return;
        if (views.TryGetValue(page, out var view))
        {
            // A view can veto closing. Otherwise its content is detached and unhooked from the
            // grid palette before the view is disposed.
            if (!view.CanClose()) return;
            RemoveGridPalette(view.Content);
            view.Content.Parent = null;
            view.Dispose();
            views.Remove(page);
        }
        // Pages without a view are still removed from openTools and the tab control before the
        // page itself is disposed.
        openTools.Remove(page);
        tabs.TabPages.Remove(page);
        page.Dispose();
    }

}
