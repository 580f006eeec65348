/*
 * Paints a framed group box with its caption set into the top border and then paints its children
 * inside. The caption sits at column 3 with a blank cell on each side.
 */
using System.Drawing;
using TextForms.Terminal;

namespace TextForms.Presenters;

internal sealed class GroupBoxPresenter : ControlPresenter
{
    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        CellStyle style = context.StyleOf(control);
        canvas.Fill(' ', style);
        canvas.DrawBox(canvas.Bounds, context.Glyphs.GroupBorder, style);

        MnemonicText header = MnemonicText.Parse(control.Text, true);
        // Six columns are held back for the corners, the two pad cells and the border before the
        // caption. For example, width 20 allows up to 14 caption characters.
        int width = canvas.Size.Width - 6;
        if (header.Text.Length > 0 && width > 0)
        {
            int headerWidth = Math.Min(header.Text.Length, width);
            canvas.Set(2, 0, ' ', style);
            header.Draw(canvas, 3, 0, headerWidth, style, context.MnemonicColor(control, style));
            canvas.Set(3 + headerWidth, 0, ' ', style);
        }

        context.PaintChildren(control, canvas);
    }
}
