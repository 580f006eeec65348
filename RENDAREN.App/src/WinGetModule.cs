/*
 * Publishes every catalog tool of kind WinGet, and each CreateView returns a new embedded package
 * view whatever the tool id. A view refuses to close with an informational message while an
 * operation runs. Disposing the module shuts down PackageAgent.
 */
using System.Linq;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.WinGet;

namespace RENDAREN.App;

internal sealed partial class WinGetModule : IRendarenModule
{
    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }

    public WinGetModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.winget", Strings.Module_WinGet, new Version(0, 1));
        Tools = [.. ToolCatalog.All.Where(t => t.Kind == ToolKind.WinGet)
            .Select(t => new ModuleTool(t.Id, t.Name, t.Category, t.Description, t.Glyph))];
    }
    public void Initialize(ModuleContext context) { }
    /// <summary>
    /// The tool id is ignored, since every WinGet tool opens the same view type.
    /// </summary>
    public IRendarenView CreateView(string toolId) => new View();
    public void Dispose() => PackageAgent.Shutdown();

    private sealed class View : IRendarenView
    {
        private readonly PackageView content = new();
        public View() => content.UseEmbeddedLayout();
        public Control Content => content;
        public bool CanClose()
        {
            // Returning false keeps the view open until the running operation ends.
            if (!content.IsOperating) return true;
            RENDAREN.UI.WinForms.RendarenMessageBox.Show(content.FindForm(), Strings.WinGet_Busy, "WinGet",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        public void Dispose() => content.Dispose();
    }
}
