/*
 * Lays out and paints a message box as terminal cells instead of native controls. Prepare hides
 * the native children once and re-adds the choice buttons, then on every call sizes the form to at
 * most 72×18 cells, packs the buttons into right-aligned rows at the bottom, and rewraps the
 * message when the wrap width changes. Scroll state is kept per control in a weak table, so it is
 * dropped together with the control. Paint draws the icon glyph, the visible lines and a
 * scrollbar, then the children. The key, wheel and scrollbar handlers only move Top, clamped to
 * the range that Prepare's Lines and Height allow.
 */
using System.Runtime.CompilerServices;
using TextForms;
using TextForms.Presenters;
using TextForms.Terminal;

namespace RENDAREN.UI.WinForms;

internal sealed class MessageBoxPresenter : ControlPresenter
{
    /// <summary>
    /// One State per control; the weak table lets a State be collected along with its control.
    /// </summary>
    private readonly ConditionalWeakTable<Control, State> states = new();

    /// <summary>
    /// The first lookup for a control creates a default State: Top 0, Height 1 and no lines.
    /// </summary>
    private State Get(Control control) =>
        states.GetValue(control, static _ => new State());

    public override bool UseNativeMouseEvents => false;

    public override void Prepare(Control control, CellMetrics metrics)
    {
        // Throws InvalidCastException if this presenter is given any other control type.
        var layout = (RendarenMessageBox.MessageLayout)control;

        // Turn the native panels and button controls into terminal content.
        var form = layout.FindForm()!;
        // TerminalLayout makes the conversion below happen once; later Prepare calls only redo
        // sizing and layout.
        if (!layout.TerminalLayout)
        {
            form.MinimumSize = Size.Empty;
            // Both are read before the buttons are re-parented and reassigned after the loop, so
            // the form ends with the same accept and cancel buttons.
            var acceptButton = form.AcceptButton;
            var cancelButton = form.CancelButton;
            layout.TerminalLayout = true;
            // Every existing child is hidden, including the native panels; the choice buttons are
            // made visible again as they are re-added.
            foreach (Control child in layout.Controls) child.Visible = false;
            foreach (var button in layout.Choices)
            {
                button.AutoSize = false;
                button.MinimumSize = Size.Empty;
                button.Dock = DockStyle.None;
                button.Margin = button.Padding = Padding.Empty;
                layout.Controls.Add(button);
                button.Visible = true;
                // Tab order follows the order of Choices.
                button.TabIndex = Array.IndexOf(layout.Choices, button);
            }
            form.AcceptButton = acceptButton;
            form.CancelButton = cancelButton;
        }

        // With no terminal size, the form's current client size is converted to cells; otherwise
        // the terminal size less 2 is used. For an 80×24 terminal: width = min(72, 78) = 72 and
        // height = min(18, 22) = 18.
        var provisioned = RendarenApplication.TerminalSize;
        int width = Math.Max(1, Math.Min(72,
            provisioned.IsEmpty ? metrics.ToColumns(form.ClientSize.Width) : provisioned.Width - 2));
        int height = Math.Max(1, Math.Min(18,
            provisioned.IsEmpty ? metrics.ToRows(form.ClientSize.Height) : provisioned.Height - 2));
        var clientSize = new Size(metrics.ToPixelsX(width), metrics.ToPixelsY(height));
        if (form.ClientSize != clientSize) form.ClientSize = clientSize;

        int innerContent = Math.Max(1, width - 2);
        var rows = new List<List<(RendarenButton Button, int Width)>> { new List<(RendarenButton Button, int Width)>() };
        int rowWidth = 0;
        foreach (var button in layout.Choices)
        {
            // Width is the text length without '&' plus 2, at least 8 and at most innerContent.
            // For "&OK": 2 + 2 = 4, so the button gets 8.
            int buttonWidth = Math.Min(innerContent, Math.Max(8, button.Text.Replace("&", "").Length + 2));
            // A button starts a new row when it plus a one-cell gap would overflow; the first
            // button in a row never wraps.
            if (rowWidth > 0 && rowWidth + 1 + buttonWidth > innerContent)
            {
                rows.Add([]);
                rowWidth = 0;
            }
            rows[^1].Add((button, buttonWidth));
            rowWidth += (rowWidth != 0 ? 1 : 0) + buttonWidth;
        }
        int controlRows = metrics.ControlRows;
        // Rows stack upward from the second-to-last row, with one blank row between rows. For
        // height 18, one row and ControlRows 1: 18 - 1 - 1 - 0 = 16.
        int controlTop = Math.Max(0, height - 1 - rows.Count * controlRows - (rows.Count - 1));
        for (int y = 0; y < rows.Count; y++)
        {
            int total = rows[y].Sum(item => item.Width) + rows[y].Count - 1;
            // Each row is right-aligned with one free column at the right. For width 72 and two
            // 8-cell buttons: total = 17, x = 54, so the buttons sit at 54 and 63.
            int x = Math.Max(0, width - 1 - total);
            foreach (var item in rows[y])
            {
                item.Button.Bounds = new Rectangle(metrics.ToPixelsX(x), metrics.ToPixelsY(controlTop + y * (controlRows + 1)),
                    metrics.ToPixelsX(item.Width), metrics.ToPixelsY(controlRows));
                x += item.Width + 1;
            }
        }

        var state = Get(control);
        // The text area ends two rows above the buttons: controlTop 16 gives 14 visible lines.
        state.Height = Math.Max(0, controlTop - 2);
        // Four columns are reserved for margins and the scrollbar, and four more when an icon is
        // shown, which matches Paint's text column of 5.
        int innerWidth = Math.Max(1, width - 4 - (layout.MessageIcon == MessageBoxIcon.None ? 0 : 4));
        // Wrapped lines are cached and recomputed only when the wrap width changes.
        if (state.Width != innerWidth)
        {
            state.Width = innerWidth;
            state.Lines = Wrap(layout.MessageText, innerWidth);
        }
        // Re-clamps Top because Height or Lines may have changed.
        state.Top = Math.Clamp(state.Top, 0, Math.Max(0, state.Lines.Count - state.Height));
    }

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var layout = (RendarenMessageBox.MessageLayout)control;
        var state = Get(control);
        var style = context.StyleOf(control);
        canvas.Fill(' ', style);
        string glyph = layout.MessageIcon switch
        {
            MessageBoxIcon.Error => "[x]",
            MessageBoxIcon.Warning => "[!]",
            MessageBoxIcon.Question => "[?]",
            MessageBoxIcon.Information => "[i]",
            _ => ""
        };
        // The three-character glyph goes at (1,1), and only when there is at least one text row.
        if (state.Height > 0) canvas.DrawText(1, 1, glyph.AsSpan(), style);
        // With a glyph, text starts at column 5, one blank column after the glyph.
        int column = glyph.Length == 0 ? 1 : 5;
        for (int y = 0; y < state.Height && state.Top + y < state.Lines.Count; y++)
        {
            var line = state.Lines[state.Top + y];
            // With RightAlign, each line is padded so that it ends at the wrap width.
            int align = layout.Options.HasFlag(MessageBoxOptions.RightAlign) ? Math.Max(0, state.Width - line.Length) : 0;
            canvas.DrawText(column + align, y + 1, line.AsSpan(), style);
        }
        // The scrollbar occupies column width-2, rows 1 to Height; HandleScrollBar hit-tests that
        // same column.
        context.DrawScrollBar(canvas, canvas.Size.Width - 2, 1, state.Height,
            state.Top, state.Height, state.Lines.Count, style);
        // Children are painted last, so the buttons appear over the filled background.
        context.PaintChildren(control, canvas);
    }

    public override bool HandleCommandKey(Control control, Keys keyData)
    {
        var state = Get(control);
        // int.MinValue marks an unhandled key; End uses int.MaxValue, which the clamp below turns
        // into the last page.
        int target = keyData switch
        {
            Keys.Up => state.Top - 1,
            Keys.Down => state.Top + 1,
            Keys.PageUp => state.Top - Math.Max(1, state.Height),
            Keys.PageDown => state.Top + Math.Max(1, state.Height),
            Keys.Home or Keys.Control | Keys.Home => 0,
            Keys.End or Keys.Control | Keys.End => int.MaxValue,
            _ => int.MinValue
        };
        if (target == int.MinValue) return false;
        state.Top = Math.Clamp(target, 0, Math.Max(0, state.Lines.Count - state.Height));
        return true;
    }

    public override void HandleWheel(Control control, int delta)
    {
        if (delta == 0) return;
        var state = Get(control);
        // Only the sign of delta matters: positive scrolls up three lines, negative scrolls down
        // three.
        state.Top = Math.Clamp(state.Top + (delta > 0 ? -3 : 3), 0, Math.Max(0, state.Lines.Count - state.Height));
    }

    public override bool HandleScrollBar(Control control, Size size, Point cell)
    {
        var state = Get(control);
        // Only clicks in the scrollbar column, within rows 1 to Height, are handled, and only when
        // the text overflows and Height is at least 2.
        if (state.Height < 2 || state.Lines.Count <= state.Height || cell.X != size.Width - 2 ||
            cell.Y < 1 || cell.Y > state.Height) return false;
        int maximum = state.Lines.Count - state.Height;
        // Rows 1 and Height step by one line; rows between them map linearly onto 0..maximum. With
        // Height 10 and 30 lines, maximum is 20, and a click on row 6 gives 4 * 20 / 7 = 11. The
        // long cast keeps the product from overflowing.
        int top = cell.Y == 1 ? state.Top - 1 :
            cell.Y == state.Height ? state.Top + 1 : (int)((long)(cell.Y - 2) * maximum / Math.Max(1, state.Height - 3));
        state.Top = Math.Clamp(top, 0, maximum);
        return true;
    }

    private static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        // Line endings are normalised to '\n' and tabs become four spaces; each source line wraps
        // separately, so blank lines stay as empty entries.
        foreach (string source in text.ReplaceLineEndings("\n").Replace("\t", "    ").Split('\n'))
        {
            string line = source;
            while (line.Length > width)
            {
                // Breaks at the last space at or before index width, or hard-breaks at width if
                // none is found after position 0. One leading space of the remainder is dropped.
                // At width 10, "hello world again" becomes "hello", "world", "again".
                int at = line.LastIndexOf(' ', width);
                if (at <= 0) at = width;
                lines.Add(line[..at]);
                line = line[at..];
                if (line.StartsWith(' ')) line = line[1..];
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Top is the first visible line, Width is the width Lines was wrapped for, and Height is the
    /// number of visible text rows.
    /// </summary>
    private sealed class State
    {
        internal int Top;
        internal int Width;
        internal int Height = 1;
        internal List<string> Lines = [];
    }
}
