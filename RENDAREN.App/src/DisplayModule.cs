/*
 * Offers a single tool, "display", under module "rendaren.display" version 1.0, and wraps a new
 * DisplayView for each CreateView call. The context passed to Initialize is not kept.
 */
using RENDAREN.Contracts;
using RENDAREN.Display;
using System.Windows.Forms;

namespace RENDAREN.App;

/// <summary>The display tool, as an embedded module.</summary>
internal sealed partial class DisplayModule : IRendarenModule
{
    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }

    public DisplayModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.display", DisplayTexts.ToolName, new Version(1, 0));
        Tools =
        [
            new ModuleTool("display", DisplayTexts.ToolName, "devices", DisplayTexts.ToolDescription, "▣", null)
        ];
    }

    public void Initialize(ModuleContext context)
    {
    }

    public IRendarenView CreateView(string toolId)
    {
        // Any other id, including null, throws instead of returning a view.
        if (toolId != "display") throw new ArgumentException("Unknown display tool.", nameof(toolId));
        return new View();
    }

    public void Dispose()
    {
    }

    private sealed partial class View : IRendarenView
    {
        private readonly DisplayView view;

        public View()
        {
            view = new DisplayView();
        }

        public Control Content => view;

        public bool CanClose()
        {
            // Closing is decided entirely by DisplayView; the wrapper adds no checks of its own.
            return view.CanClose();
        }

        public void Dispose()
        {
            view.Dispose();
        }
    }
}
