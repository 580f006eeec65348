/*
 * Exposes the Management Console surface as a single suite tool. Each view wraps a freshly
 * constructed ManagementConsoleView. CreateView ignores the requested id, so every call returns a
 * new wrapper around a new console. Closing is never refused, and disposing the wrapper disposes
 * the control it created.
 */
using RENDAREN.Contracts;

namespace RENDAREN.App;

/// <summary>
/// Owns a wrapper around the existing Management Console surface.
/// </summary>
internal sealed partial class ManagementConsoleModule : IRendarenModule
{
    internal const string ToolId = "management-console";
    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }

    public ManagementConsoleModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.management", Strings.ManagementConsole_Name, new Version(0, 1));
        Tools = [new ModuleTool(
            ToolId,
            Strings.ManagementConsole_Name,
            "security",
            Strings.ManagementConsole_Description,
            "▣")];
    }

    public void Initialize(ModuleContext context)
    {
    }

    public IRendarenView CreateView(string toolId)
    {
        // There is no id check, so any id, even one absent from Tools, yields a console view.
        return new View();
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Adapts the existing Management Console view to a suite view.
    /// </summary>
    private sealed partial class View : IRendarenView
    {
        readonly ManagementConsoleView content;

        public Control Content
        {
            get
            {
                return content;
            }
        }

        public bool CanClose()
        {
            // Closing is always permitted; no pending state is consulted.
            return true;
        }

        public void Dispose()
        {
            // The wrapper created this control in its constructor, so it disposes it here.
            content.Dispose();
        }

        public View()
        {
            content = new ManagementConsoleView();
        }
    }
}
