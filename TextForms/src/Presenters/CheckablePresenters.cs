/*
 * Paints check boxes and radio buttons as a three-character mark, such as "[x]" or "(o)". The
 * caption starts at column 4, on the middle row. The shared base class handles layout, focus
 * style, mnemonic colour and cursor placement. Each subclass supplies only the mark for its
 * checked state.
 */
using System.Drawing;
using TextForms.Terminal;

namespace TextForms.Presenters;

internal abstract class CheckablePresenter : ControlPresenter
{
    public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
    {
        // One-line-high controls become a strip one row high. Auto-size width is the three-cell
        // mark, a space and the caption length.
        Rectangle cells = metrics.IsSingleLine(control.Height) ? metrics.ToLine(control.Bounds, 1) : metrics.ToCells(control.Bounds);
        if (control.AutoSize)
        {
            // The caption is parsed with mnemonics on here, whatever UseMnemonic is set to.
            cells.Width = 4 + MnemonicText.Parse(control.Text, true).Text.Length;
        }

        return cells;
    }

    /// <summary>
    /// The returned mark is expected to be three cells wide, since the caption is drawn at column
    /// 4.
    /// </summary>
    protected abstract string GetGlyph(ButtonBase button, GlyphSet glyphs);

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        ButtonBase button = (ButtonBase)control;
        bool focused = context.IsFocused(button);
        CellStyle style = context.StyleOf(button);
        canvas.Fill(' ', style);

        int row = (canvas.Size.Height - 1) / 2;
        canvas.DrawText(0, row, GetGlyph(button, context.Glyphs).AsSpan(), style);
        MnemonicText text = MnemonicText.Parse(control.Text, button.UseMnemonic);
        CellStyle textStyle = focused ? context.FocusStyleOf(button) : style;
        text.Draw(canvas, 4, row, canvas.Size.Width - 4, textStyle, context.MnemonicColor(button, textStyle));

        if (focused)
        {
            // Places the terminal cursor inside the brackets, on the mark, while the control has
            // focus.
            context.SetCursor(canvas, new(1, row));
        }
    }
}

internal sealed class CheckBoxPresenter : CheckablePresenter
{
    /// <summary>
    /// An indeterminate state is drawn as "[-]"; anything not checked or indeterminate is drawn
    /// empty.
    /// </summary>
    protected override string GetGlyph(ButtonBase button, GlyphSet glyphs) => ((CheckBox)button).CheckState switch
    {
        CheckState.Checked => $"[{glyphs.CheckMark}]",
        CheckState.Indeterminate => "[-]",
        _ => "[ ]"
    };
}

internal sealed class RadioButtonPresenter : CheckablePresenter
{
    protected override string GetGlyph(ButtonBase button, GlyphSet glyphs) => ((RadioButton)button).Checked ? $"({glyphs.RadioMark})" : "( )";
}
