/*
 * Paints a push button and works out its cell rectangle in two modes. The first is a block-font
 * mode for large fonts, where the text is drawn by BlockFont inside a frame or between end caps.
 * The second is a plain mode with one line of centred text. Both modes use the same layout rules:
 * a full frame when there is room, or caps on the middle row when there is not. A default button
 * that is enabled gets the default border, or lighter caps. Focus is shown by reversing the text
 * colours, and the mnemonic colour is used only while the button is enabled.
 */
using System.Drawing;
using TextForms.Interop;
using TextForms.Terminal;

namespace TextForms.Presenters;

internal sealed class ButtonPresenter : ControlPresenter
{
    public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
    {
        int rows = BlockFont.RowsFor(control);
        if (rows > 1)
        {
            // In block mode the control's pixel bounds are converted to cells whole, not collapsed
            // to one line.
            Rectangle glyphs = metrics.ToCells(control.Bounds);
            if (control.AutoSize)
            {
                Button button = (Button)control;
                Size measured = BlockFont.Measure(MnemonicText.Parse(button.Text, button.UseMnemonic).Text, rows);
                // Auto-size only grows the rectangle, adding one cell on every side for the frame.
                // For example, 7x2 measured text needs at least 9x4.
                glyphs.Size = new(Math.Max(glyphs.Width, measured.Width + 2), Math.Max(glyphs.Height, measured.Height + 2));
            }

            return glyphs;
        }

        // Controls only one text line tall are mapped to a strip ControlRows high. Taller ones
        // keep their converted bounds.
        return metrics.IsSingleLine(control.Height) ? metrics.ToLine(control.Bounds, metrics.ControlRows) : metrics.ToCells(control.Bounds);
    }

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        Button button = (Button)control;
        CellStyle style = context.StyleOf(button);
        canvas.Fill(' ', style);

        if (BlockFont.RowsFor(button) > 1)
        {
            int blockRows = BlockFont.RowsFor(button);
            bool blockedBorder = button.Enabled && ControlAccess.IsDefault(button);
            BoxStyle blockedFrame = blockedBorder ? context.Glyphs.DefaultButtonBorder : context.Glyphs.ButtonBorder;
            // A frame needs room for the glyph rows plus a top and bottom border, and at least
            // four columns.
            bool boxed = canvas.Size.Height >= (blockRows > 1 ? blockRows + 2 : 3) && canvas.Size.Width >= 4;
            if (boxed)
            {
                context.DrawFrame(canvas, canvas.Bounds, blockedFrame, style, true);
            }
            else
            {
                CellStyle blockedCap = !blockedBorder ? style : style with { Foreground = context.Theme.BorderLight };
                canvas.Set(0, (canvas.Size.Height - 1) / 2, context.Glyphs.ButtonLeft, blockedCap);
                canvas.Set(canvas.Size.Width - 1, (canvas.Size.Height - 1) / 2, context.Glyphs.ButtonRight, blockedCap);
            }

            MnemonicText blockedText = MnemonicText.Parse(button.Text, button.UseMnemonic);
            CellStyle blockedTextStyle = context.IsFocused(button) ? style with { Attributes = style.Attributes | TextAttributes.Inverse } : style;
            // Text goes one column inside on each side, and one row inside top and bottom only
            // when framed. A disabled button passes its own foreground as the mnemonic colour, so
            // the highlight disappears.
            BlockFont.Draw(canvas.Slice(new(1, boxed ? 1 : 0, Math.Max(0, canvas.Size.Width - 2), Math.Max(0, canvas.Size.Height - (boxed ? 2 : 0)))), blockedText, blockRows, button.TextAlign, blockedTextStyle, button.Enabled ? context.Theme.MnemonicText : blockedTextStyle.Foreground);
            return;
        }

        // Plain mode frames the button when it is at least 4 columns by 3 rows.
        bool single = canvas.Size.Width >= 4 && canvas.Size.Height >= 3;
        BoxStyle frame = context.Glyphs.ButtonBorder;
        if (single)
        {
            bool defaultBorder = button.Enabled && ControlAccess.IsDefault(button);
            context.DrawFrame(canvas, canvas.Bounds, defaultBorder ? context.Glyphs.DefaultButtonBorder : frame, style, true);
        }
        else
        {
            // One-row fallback: the default state still cannot be invisible.
            CellStyle cap = !(button.Enabled && ControlAccess.IsDefault(button)) ? style : style with { Foreground = context.Theme.BorderLight };
            // Caps sit on the middle row; (Height-1)/2 picks the upper middle row when the height
            // is even.
            canvas.Set(0, (canvas.Size.Height - 1) / 2, context.Glyphs.ButtonLeft, cap);
            canvas.Set(canvas.Size.Width - 1, (canvas.Size.Height - 1) / 2, context.Glyphs.ButtonRight, cap);
        }

        MnemonicText text = MnemonicText.Parse(button.Text, button.UseMnemonic);
        CellStyle textStyle = !context.IsFocused(button) ? style : style with { Attributes = style.Attributes | TextAttributes.Inverse };
        int contentWidth = Math.Max(0, canvas.Size.Width - 2);
        // Centres the text between the side borders. For example, width 12 with "OK" gives
        // contentWidth 10 and left 1+4 = 5. Text longer than the space starts at column 1.
        int left = 1 + Math.Max(0, (contentWidth - text.Text.Length) / 2);
        text.Draw(canvas, left, (canvas.Size.Height - 1) / 2, contentWidth, textStyle, button.Enabled ? context.Theme.MnemonicText : textStyle.Foreground);
    }
}
