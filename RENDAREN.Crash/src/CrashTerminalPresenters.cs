/*
 * Registers a presenter that paints the blue-screen preview with the base paint, then writes a
 * label on the canvas's bottom row.
 */
using System.Windows.Forms;
using RENDAREN.UI.WinForms;
using TextForms.Presenters;
using TextForms.Terminal;

namespace RENDAREN.Crash;

/// <summary>Terminal painting for the blue-screen preview: the base paint, then the stop-code
/// label on the bottom row.</summary>
public static class CrashTerminalPresenters
{
    private sealed class PreviewPresenter : RendarenPaintPresenter<BlueScreenPreview>
    {
        public override void Paint(Control control, Canvas canvas, PaintContext context)
        {
            base.Paint(control, canvas, context);
            var preview = (BlueScreenPreview)control;
            // A null stop code falls back to the control's own text.
            var label = preview.StopCode ?? preview.Text;
            // A zero-height canvas has no bottom row, and Height - 1 would be -1.
            if (canvas.Size.Height > 0)
                canvas.DrawText(0, canvas.Size.Height - 1, label, context.StyleOf(control));
        }
    }

    public static void Register(PresenterCollection presenters) =>
        presenters.Register<BlueScreenPreview>(() => new PreviewPresenter());
}
