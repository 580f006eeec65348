/*
 * Paints a control's terminal text wrapped at word boundaries and then paints its children.
 * Buttons with room for it get a frame and a one-cell inset. Focus reverses the text colours. Each
 * source line starts a new row, and rows beyond the bottom inset are dropped.
 */
using System.Drawing;
using TextForms.Terminal;

namespace TextForms.Presenters;

internal sealed class ContentPresenter : ControlPresenter
{
    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        CellStyle style = context.StyleOf(control);
        canvas.Fill(' ', style);
        bool cardButton = control is Button && canvas.Size.Height >= 3 && canvas.Size.Width >= 4;
        int inset = cardButton ? 1 : 0;
        if (cardButton)
        {
            context.DrawFrame(canvas, canvas.Bounds, context.Glyphs.ButtonBorder, style, true);
        }

        if (context.IsFocused(control))
        {
            style = style with { Attributes = style.Attributes | TextAttributes.Inverse };
        }

        // At least 1 so that every pass through the loop uses up some text.
        int maxWidth = Math.Max(1, canvas.Size.Width - 2 * inset);
        int row = inset;
        foreach (string line in ((ITextFormsContent)control).TerminalText.ReplaceLineEndings("\n").Split('\n'))
        {
            string remaining = line;
            // The do-while draws an empty span for an empty line, so blank lines still take a row.
            do
            {
                if (row >= canvas.Size.Height - inset)
                {
                    // Only leaves the inner loop. Every later line also stops here at once,
                    // because row no longer changes.
                    break;
                }

                int length = Math.Min(maxWidth, remaining.Length);
                if (length < remaining.Length)
                {
                    // Looks for the last space in indices 0..length-1 and breaks there if it is
                    // past the start, otherwise cuts hard at maxWidth. For example, width 10 with
                    // "hello world again" draws "hello", "world" and "again".
                    int split = remaining.LastIndexOf(' ', length - 1, length);
                    if (split > 0)
                    {
                        length = split;
                    }
                }

                canvas.DrawText(inset, row++, remaining.AsSpan(0, length), style);
                // Leading spaces are trimmed so a wrapped row does not start with the break space.
                remaining = remaining[length..].TrimStart();
            } while (remaining.Length > 0);
        }

        context.PaintChildren(control, canvas);
    }
}
