/*
 * Turns catalog tools of kind Builtin or External, plus an added startup-manager tool, into views.
 * The startup tool gets its own view that can navigate to a startup entry. Every other tool gets a
 * form from one shared EmbeddedControlPanel, created on first use and kept until the module is
 * disposed.
 */
using System.Linq;
using RENDAREN.Contracts;
using RENDAREN.Core;

namespace RENDAREN.App;

internal sealed partial class WindowsModule : IRendarenModule
{
    private const string StartupToolId = "startup-manager";
    private RENDAREN.Windows.EmbeddedControlPanel? host;
    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }
    public WindowsModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.windows", Strings.Module_Windows, new Version(0, 1));
        var tools = ToolCatalog.All.Where(t => t.Kind is ToolKind.Builtin or ToolKind.External)
            .Select(t => new ModuleTool(t.Id, t.Name, t.Category, t.Description, t.Glyph)).ToList();
        tools.Add(new(StartupToolId, RENDAREN.Windows.Startup.StartupTexts.ToolName, "apps", RENDAREN.Windows.Startup.StartupTexts.ToolDescription, "⏵"));
        Tools = [.. tools];
    }
    public void Initialize(ModuleContext context) { }
    public IRendarenView CreateView(string toolId)
    {
        if (toolId == StartupToolId) return new StartupHostView(new RENDAREN.Windows.Startup.StartupView());
        // The panel host is created lazily and reused by every later control-panel view.
        host ??= new RENDAREN.Windows.EmbeddedControlPanel();
        // Single throws when the id is unknown or appears more than once in the catalog.
        var entry = ToolCatalog.All.Single(t => t.Id == toolId);
        // Builtin targets resolve under the system directory, while other kinds become shell:
        // paths. For example, Target "a.exe" of a Builtin entry becomes SystemDirectory\a.exe.
        var target = entry.Kind == ToolKind.Builtin
            ? Path.Combine(Environment.SystemDirectory, entry.Target)
            : "shell:" + entry.Target;
        // The "control" tool passes a null target to the host.
        return new WindowsView(host.CreateView(entry.Id == "control" ? null : target));
    }
    public void Dispose()
    {
        host?.Dispose();
        host = null;
    }

    private sealed class WindowsView(RENDAREN.Windows.MainForm form) : IRendarenView
    {
        public Control Content => form;
        public bool CanClose() => form.CanCloseEmbeddedView;
        public void Dispose()
        {
            // The form is closed before it is disposed.
            form.Close();
            form.Dispose();
        }
    }

    private sealed class StartupHostView(RENDAREN.Windows.Startup.StartupView view) : IRendarenView, IRendarenNavigableView
    {
        public Control Content => view;
        public bool CanClose() => true;
        public RendarenNavigationResult Navigate(RendarenNavigationRequest request)
        {
            // The target must be of type "startup.entry", its id must parse as a startup key, and
            // the request must carry no route.
            if (request.Route is not null || request.Target is not { Type: "startup.entry" } reference ||
                !RENDAREN.Windows.Startup.StartupEntry.TryParseKey(reference.Id, out _, out _))
                return new(RendarenNavigationStatus.InvalidTarget);
            // If the view cannot select the entry, the result is Unavailable instead of Opened.
            return view.Select(reference.Id) == false ? new(RendarenNavigationStatus.Unavailable) : RendarenNavigationResult.Opened;
        }
        public void Dispose() => view.Dispose();
    }
}
