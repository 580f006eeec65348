/*
 * Tears down a hosted control tree depth-first, removing and disposing every descendant before the
 * panel itself, and traces failures instead of letting them stop the walk.
 */
using System.Windows.Forms;
using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Releases plug-in UI before the synchronization context that owns those controls exits.
/// </summary>
internal static class FxHostedControls
{
    internal static void Dispose(Panel panel)
    {
        DisposeChildren(panel);
        try
        {
            panel.Dispose();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace($"FX host panel cleanup failed: {ex}");
        }
    }

    internal static void DisposeChildren(Control parent)
    {
        // Iterates a snapshot because Remove changes the Controls collection, and clears each
        // child's subtree first. Removal and disposal sit in separate try blocks, so one failure
        // still lets the other step and the remaining siblings run, while OutOfMemoryException
        // propagates.
        foreach (Control child in parent.Controls.Cast<Control>().ToArray())
        {
            DisposeChildren(child);
            try
            {
                parent.Controls.Remove(child);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                SnapInDiagnostics.Trace($"FX hosted control cleanup failed: {ex}");
            }
            try
            {
                child.Dispose();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                SnapInDiagnostics.Trace($"FX hosted control disposal failed: {ex}");
            }
        }
    }
}
