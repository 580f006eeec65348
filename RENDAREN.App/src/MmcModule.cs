/*
 * Builds a module from the catalog's console and device entries and turns each requested tool id
 * into a view. Initialize should run before CreateView, because it stores the context that decides
 * whether crash routing is wired, and it captures the UI context that crash navigation is posted
 * to. Three ids get dedicated views. Every other entry is resolved to a path and embedded as a
 * console form. ApplyTheme keeps the latest palette so views created afterwards start with it.
 */
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.MMC;
using RENDAREN.MMC.Hosting;
using RENDAREN.Theming;
using RENDAREN.App.Hosting;

namespace RENDAREN.App;

/// <summary>
/// Owns the console and device tools of the tool catalog.
/// </summary>
internal sealed partial class MmcModule : IRendarenModule
{
    /// <summary>
    /// Keyed by adapted tool id. ToDictionary throws if two adapted entries share an id.
    /// </summary>
    private readonly Dictionary<string, ToolEntry> entries;
    /// <summary>
    /// Read only when a view is created, so views that already exist are not re-themed through this
    /// field.
    /// </summary>
    private ThemePalette palette;
    private ModuleContext? context;
    /// <summary>
    /// When the initializing thread has no context, a Windows Forms context is created so that
    /// OpenCrashFile still has somewhere to post work.
    /// </summary>
    private SynchronizationContext? ui;
    /// <summary>
    /// Set after the first subscription so that later CreateView calls do not attach OpenCrashFile
    /// again.
    /// </summary>
    private bool crashRoutingConnected;

    public ModuleDescriptor Descriptor { get; }

    public IReadOnlyList<ModuleTool> Tools { get; }

    public MmcModule()
    {
        palette = ThemePalette.Light;
        // Uses the same filter as Tools below, but each entry here passes through
        // SystemAdaptation.Adapt first. A tool id must therefore survive adaptation, or CreateView
        // will fail to find it.
        entries = ToolCatalog.All
            .Where(t =>
                t.Kind is ToolKind.Console or ToolKind.Device)
            .Select(SystemAdaptation.Adapt)
            .ToDictionary(t => t.Id);
        Descriptor = new ModuleDescriptor("rendaren.mmc", Strings.Module_Mmc, new Version(0, 1));
        // Computed once from the unadapted catalog. Later AddConsole or RemoveConsole calls change
        // which ids can be opened, but not this list.
        Tools = ToolCatalog.All
            .Where(t =>
                t.Kind is ToolKind.Console or ToolKind.Device)
            .Select(t => new ModuleTool(
                t.Id,
                t.Name,
                t.Category,
                t.Description,
                t.Glyph))
            .ToArray();
    }

    public void AddConsole(ToolEntry tool)
    {
        // Indexer assignment replaces an entry with the same id instead of throwing.
        entries[tool.Id] = tool;
    }

    public void RemoveConsole(string id)
    {
        // Removing an unknown id does nothing.
        entries.Remove(id);
    }

    public void Initialize(ModuleContext context)
    {
        DsacCompatibility.Register();
        this.context = context;
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
    }

    public void ApplyTheme(ThemePalette next)
    {
        palette = next;
        EmbeddedConsole.SetSuitePalette(next);
        // The Ad Center theme is applied only when running on Windows.
        if (OperatingSystem.IsWindows()) ThemeAdCenter(next);
    }

    // DsacSession holds WPF types: Mono cannot compile a method that touches it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ThemeAdCenter(ThemePalette next) => DsacSession.Current?.ApplyTheme(next);

    public IRendarenView CreateView(string toolId)
    {
        // Wire event-log crash references exactly once, and only when the crash module
        // is present and navigation is available.
        if (!crashRoutingConnected
            && context?.HasModule?.Invoke("rendaren.crash") == true
            && context.Navigate is not null)
        {
            EventCrashRouting.FileRequested += OpenCrashFile;
            crashRoutingConnected = true;
        }

        // Throws KeyNotFoundException for an id missing from entries, such as one dropped through
        // RemoveConsole.
        ToolEntry tool = entries[toolId];
        if (tool.Id == "ad-center")
        {
            return new AdCenterView(new DsacView(palette));
        }
        if (tool.Id == "server-manager")
        {
            return new ServerManagerView(palette, "server-manager");
        }
        if (tool.Id == "iis")
        {
            return new IisManagerView(palette);
        }
        // The path is resolved from the entry and combined with the entry's arguments to create
        // the embedded form.
        string path = ToolAvailability.ResolvePath(tool);
        return new MmcView(
            EmbeddedConsole.Create(path, null, tool.Arguments));
    }

    /// <summary>
    /// Routes an event-log crash file reference to the crash module on the UI thread.
    /// When navigation does not succeed, the result is reported through the status path.
    /// </summary>
    private void OpenCrashFile(string path)
    {
        // Runs the navigation on the context captured in Initialize, not on the thread that raised
        // the event.
        ui?.Post(_ =>
        {
            RendarenNavigationResult? result = context?.Navigate?.Invoke(
                new RendarenNavigationRequest(
                    "crash",
                    Target: new RendarenObjectReference(
                        "crash-file",
                        path,
                        Path.GetFileName(path),
                        "rendaren.mmc")));
            // A null result also counts as failure. The message falls back to a generic string
            // when the result carries none.
            if (result?.Succeeded != true)
            {
                context?.ReportStatus(result?.Message ?? Strings.Crash_ReferenceUnavailable);
            }
        },
        null);
    }

    public void Dispose()
    {
        // The event is static and would otherwise keep this module reachable. Unsubscribing is
        // harmless even when CreateView never subscribed.
        EventCrashRouting.FileRequested -= OpenCrashFile;
        context = null;
    }

    /// <summary>
    /// Adapts the Ad Center view to its suite tool.
    /// </summary>
    private sealed partial class AdCenterView : IRendarenView, IRendarenCloseRequestedView
    {
        private readonly DsacView view;

        public AdCenterView(DsacView view)
        {
            this.view = view;
        }

        public Control Content
        {
            get
            {
                return view;
            }
        }

        /// <summary>
        /// Subscriptions are forwarded directly to the wrapped view, so handlers receive whatever
        /// sender that view supplies.
        /// </summary>
        public event EventHandler? CloseRequested
        {
            add
            {
                view.CloseRequested += value;
            }
            remove
            {
                view.CloseRequested -= value;
            }
        }

        public bool CanClose()
        {
            return view.CanClose();
        }

        public void ApplyTheme(ThemePalette palette)
        {
            view.ApplyTheme(palette);
        }

        public void Dispose()
        {
            view.Dispose();
        }
    }

    /// <summary>
    /// Hosts an embedded console form in the hub.
    /// </summary>
    private sealed partial class MmcView : IRendarenView
    {
        private readonly Form form;

        public MmcView(Form form)
        {
            this.form = form;
        }

        public Control Content
        {
            get
            {
                return form;
            }
        }

        public bool CanClose()
        {
            return EmbeddedConsole.CanClose(form);
        }

        public void ApplyTheme(ThemePalette palette)
        {
            // Calls the static suite-wide palette setter, not a setter scoped to this form.
            EmbeddedConsole.SetSuitePalette(palette);
        }

        public void Dispose()
        {
            // The form is closed before it is disposed, so it goes through its closing sequence
            // first.
            form.Close();
            form.Dispose();
        }
    }
}
