/*
 * Clears the container's area to its style, then paints its children over it.
 */
using TextForms.Terminal;

namespace TextForms.Presenters;

internal sealed class ContainerPresenter : ControlPresenter
{
    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        canvas.Fill(' ', context.StyleOf(control));
        context.PaintChildren(control, canvas);
    }
}
