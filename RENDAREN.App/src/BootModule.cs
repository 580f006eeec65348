/*
 * Registers one boot-editor tool under the module id "rendaren.boot". Its icon is drawn by
 * BootView.CreateIcon at 128 pixels and encoded to PNG bytes once, in the constructor. Initialize
 * stores the host context. CreateView ignores the tool id and builds a View around a new BootView.
 * If Initialize has not run, the context is still null and the view simply gets no elevation hook.
 * The nested View can also load a captured BCD snapshot file for diagnostic display.
 */
using RENDAREN.Boot;
using RENDAREN.Contracts;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace RENDAREN.App;

/// <summary>
/// Boot configuration (BCD) editor. The view can offer a relaunch as administrator.
/// </summary>
internal sealed partial class BootModule : IRendarenModule
{
    private ModuleContext? context;

    public ModuleDescriptor Descriptor { get; }

    public IReadOnlyList<ModuleTool> Tools { get; }

    public BootModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.boot", BootTexts.ToolName, new Version(0, 1));
        Tools =
        [
            new ModuleTool("boot-editor", BootTexts.ToolName, "system", BootTexts.ToolDescription, "⏻", IconPng())
        ];
    }

    // The boot editor's icon, rendered as PNG.
    private static byte[] IconPng()
    {
        // Both the bitmap and the stream are disposed on leaving the block, but ToArray has
        // already copied the PNG bytes out.
        using (var bitmap = BootView.CreateIcon(128))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }

    public void Initialize(ModuleContext context)
    {
        this.context = context;
    }

    public IRendarenView CreateView(string toolId)
    {
        return new View(context);
    }

    public void Dispose()
    {
    }

    private sealed partial class View : IRendarenView, IRendarenDiagnosticView
    {
        private readonly BootView view;

        public View(ModuleContext? context)
        {
            view = new BootView();
            // The delegate is read into a local, so the lambda calls the value seen at
            // construction. A null context or a null RestartElevated leaves OpenElevated unset.
            var restart = context?.RestartElevated;
            if (restart != null)
                view.OpenElevated = () => restart();
        }

        /// <summary>Loads a captured BCD snapshot.</summary>
        public void LoadDiagnostic(string path, string source)
        {
            // BcdSnapshot.Load reads the file at path, and source is handed to the view unchanged
            // as a label.
            view.ShowDiagnostics(BcdSnapshot.Load(path), source);
        }

        public Control Content => view;

        public bool CanClose()
        {
            return view.CanClose();
        }

        public void Dispose()
        {
            // Only the wrapped BootView is released; the module's Dispose does nothing.
            view.Dispose();
        }
    }
}
