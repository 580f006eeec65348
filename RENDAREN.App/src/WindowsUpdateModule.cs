/*
 * Publishes the catalog tools of kind WindowsUpdate and gives each CreateView a new embedded
 * update view, whatever the tool id. Closing is refused with an informational message while an
 * installation is running.
 */
using System.Linq;
using RENDAREN.Contracts;
using RENDAREN.Core;

namespace RENDAREN.App;

internal sealed partial class WindowsUpdateModule : IRendarenModule
{
    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }
    public WindowsUpdateModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.windowsupdate", "Windows Update", new Version(0, 1));
        Tools = [.. ToolCatalog.All.Where(t => t.Kind == ToolKind.WindowsUpdate)
            .Select(t => new ModuleTool(t.Id, t.Name, t.Category, t.Description, t.Glyph))];
    }
    public void Initialize(ModuleContext context) { }
    public IRendarenView CreateView(string toolId) => new View();
    /// <summary>
    /// The module holds no state of its own, so there is nothing to release.
    /// </summary>
    public void Dispose() { }

    private sealed class View : IRendarenView
    {
        private readonly RENDAREN.WindowsUpdate.UpdateView content = new();
        public View() => content.UseEmbeddedLayout();
        public Control Content => content;
        public bool CanClose()
        {
            // Returning false keeps the view open until the installation ends.
            if (!content.IsInstalling) return true;
            RENDAREN.UI.WinForms.RendarenMessageBox.Show(content.FindForm(), Strings.WindowsUpdate_Busy, "Windows Update",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        public void Dispose() => content.Dispose();
    }
}
