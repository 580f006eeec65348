/*
 * Shows one module on its own in a window. Host must be called first: it maps each tool id to the
 * control that will hold that tool's view, initializes the module, and opens the first tool. A
 * module with one tool puts its view straight into the content panel; a module with several tools
 * gets one tab page per tool. Each view is created only the first time its tool is shown, then
 * kept in views until the window is disposed. Status reports, navigation and elevated restart
 * reach the window through callbacks in the context given to the module.
 */
using RENDAREN.Contracts;
using RENDAREN.UI.WinForms;
using System.Diagnostics;

namespace RENDAREN.SDK;

#pragma warning disable CS0618
internal sealed class ModuleWindow : RendarenChromeForm
{
    readonly Panel content;
    readonly Label status;
    /// <summary>
    /// Maps a tool id to its container: the content panel when there is one tool, otherwise its tab
    /// page. Lookups ignore case.
    /// </summary>
    readonly Dictionary<string, Control> places = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Views created so far, keyed by tool id; a key here means the view is already in its
    /// container.
    /// </summary>
    readonly Dictionary<string, IRendarenView> views = new(StringComparer.OrdinalIgnoreCase);
    readonly RendarenTabControl tabs;
    IRendarenModule? module;

    // The program itself; under Mono the process is mono, and the program is the entry assembly.
    static string? ProgramPath => System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Environment.ProcessPath;

    public ModuleWindow()
    {
        content = new Panel { Dock = DockStyle.Fill };
        status = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(10, 0, 10, 0), TextAlign = ContentAlignment.MiddleLeft, Visible = false };
        tabs = new RendarenTabControl { Dock = DockStyle.Fill };
        ClientSize = new Size(1180, 760);
        StartPosition = FormStartPosition.CenterScreen;
        if (ProgramPath is { } path)
            Icon = Icon.ExtractAssociatedIcon(path);
        Controls.Add(content);
        Controls.Add(status);
        ThemeChanged += (_, _) => ApplyTheme();
        tabs.SelectedIndexChanged += (_, _) =>
        {
            // The tab's Tag holds the tool id, so picking a tab builds that tool's view the first
            // time it is chosen.
            if (tabs.SelectedTab?.Tag is string toolId)
                ShowTool(toolId);
        };
    }

    internal void Host(IRendarenModule hosted)
    {
        if (hosted.Tools.Count == 0)
            throw new ArgumentException("A module without tools has nothing to show on its own.", nameof(hosted));
        module = hosted;
        // A single tool gives the window its own name; several tools use the module's name.
        Text = hosted.Tools.Count == 1 ? hosted.Tools[0].Name : hosted.Descriptor.Name;
        UseStandaloneChrome();
        foreach (var tool in hosted.Tools)
        {
            // One tool goes straight into the content panel with no tab strip, so the loop stops
            // after the first tool.
            if (hosted.Tools.Count == 1)
            {
                places[tool.Id] = content;
                break;
            }
            var page = new TabPage(tool.Name) { Tag = tool.Id };
            tabs.TabPages.Add(page);
            places[tool.Id] = page;
        }
        if (hosted.Tools.Count > 1)
            content.Controls.Add(tabs);
        string moduleId = hosted.Descriptor.Id;
        // Reading Handle creates the window handle at this point, so status reports from the
        // module are not dropped as coming before the handle exists. Each module gets its own data
        // folder under LocalApplicationData, named by its descriptor id.
        hosted.Initialize(new ModuleContext(Handle,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Modules", moduleId),
            ReportStatus, OpenTool,
            toolId => hosted.Tools.FirstOrDefault(tool => string.Equals(tool.Id, toolId, StringComparison.OrdinalIgnoreCase))?.Name,
            value => string.Equals(value, moduleId, StringComparison.OrdinalIgnoreCase),
            null)
        {
            Navigate = Navigate,
            DomainExecutablePath = ProgramPath,
            RestartElevated = RestartElevated
        });
        hosted.ApplyTheme(ThemeContext.Current);
        ShowTool(hosted.Tools[0].Id);
    }

    void ShowTool(string toolId)
    {
        // Calling this again for the same tool does nothing, so the tab handler and OpenTool can
        // both call it.
        if (views.ContainsKey(toolId) || module is null)
            return;
        var view = module.CreateView(toolId);
        views.Add(toolId, view);
        view.ApplyTheme(ThemeContext.Current);
        view.Content.Dock = DockStyle.Fill;
        DpiLayout.Fit(view.Content, this.DeviceDpi);
        // The close is queued with BeginInvoke so it runs after the view's event handler has
        // returned.
        if (view is IRendarenCloseRequestedView closeAware)
            closeAware.CloseRequested += (_, _) => BeginInvoke(Close);
        places[toolId].Controls.Add(view.Content);
    }

    bool OpenTool(string toolId)
    {
        // Unknown tool ids return false and create nothing.
        if (!places.TryGetValue(toolId, out var place))
            return false;
        if (place is TabPage page)
            tabs.SelectedTab = page;
        // Covers the single-tool case and a tab that is already selected. If selecting the tab
        // already built the view, this call returns at once.
        ShowTool(toolId);
        return true;
    }

    RendarenNavigationResult Navigate(RendarenNavigationRequest request)
    {
        if (!OpenTool(request.ToolId))
            return new RendarenNavigationResult(RendarenNavigationStatus.Unavailable);
        // With no route and no target there is nothing to pass on, so opening the tool is the
        // whole result.
        if (request.Route is null && request.Target is null)
            return RendarenNavigationResult.Opened;
        // OpenTool has just called ShowTool, so the view for this id is in views.
        if (views[request.ToolId] is not IRendarenNavigableView view)
            return new RendarenNavigationResult(RendarenNavigationStatus.Unsupported);
        return view.Navigate(request);
    }

    void ReportStatus(string message)
    {
        // Messages sent before the handle exists or after disposal are dropped.
        if (!IsHandleCreated || IsDisposed)
            return;
        // BeginInvoke runs the update on the UI thread, so modules can report from any thread. An
        // empty message hides the status bar.
        BeginInvoke(() =>
        {
            status.Text = message;
            status.Visible = message.Length > 0;
        });
    }

    bool RestartElevated()
    {
        try
        {
            // The "runas" verb asks Windows to start the program again with elevation.
            using var process = Process.Start(new ProcessStartInfo(ProgramPath!) { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32Exception, for example a declined elevation prompt, leaves this window open
            // and returns false.
            return false;
        }
        Close();
        return true;
    }

    void ApplyTheme()
    {
        module?.ApplyTheme(ThemeContext.Current);
        foreach (var view in views.Values)
            view.ApplyTheme(ThemeContext.Current);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Any view whose CanClose returns false keeps the window open.
        if (views.Values.Any(view => !view.CanClose()))
            e.Cancel = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var view in views.Values)
                view.Dispose();
            views.Clear();
        }
        base.Dispose(disposing);
    }
}
#pragma warning restore CS0618
