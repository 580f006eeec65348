/*
 * Stands in for controls that have no presenter of their own. It shades the whole area with '░' in
 * the disabled-text colour and centres the control's type name on the middle row.
 */
using System.Drawing;
using TextForms.Terminal;

namespace TextForms.Presenters;

internal sealed class PlaceholderPresenter : ControlPresenter
{
    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        CellStyle style = context.StyleOf(control);
        style.Foreground = context.Theme.DisabledText;
        canvas.Fill('░', style);
        string label = $" {control.GetType().Name} ";
        // The label is left out entirely when it is wider than the canvas, rather than being cut
        // short.
        if (label.Length <= canvas.Size.Width)
        {
            CellStyle labelStyle = context.IsFocused(control) ? context.FocusStyleOf(control) : style;
            canvas.DrawText((canvas.Size.Width - label.Length) / 2, (canvas.Size.Height - 1) / 2, label.AsSpan(), labelStyle);
        }
    }
}
