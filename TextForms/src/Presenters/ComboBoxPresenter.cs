/*
 * Draws a combo box as a bordered field of cells and turns keys, typed characters, clicks and
 * wheel turns into selection or text changes on the real ComboBox. Every selection change goes
 * through Commit, so SelectionChangeCommitted is raised only when the index actually changes. Open
 * raises DropDown first and then hands a PopupList of the item texts to the current
 * TerminalSession. ComboPopup links that list back to the combo: it commits the picked index and
 * raises DropDownClosed when the popup goes away.
 */
using System.Drawing;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>
/// Renders a <see cref="ComboBox"/> as a frame around its value with a drop down arrow, plus an editable
/// text part on the drop down styles that accept one; opening it pops a <see cref="PopupList"/> below it.
/// </summary>
internal sealed class ComboBoxPresenter : ControlPresenter
{
    public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
        => metrics.ToLine(control.Bounds, metrics.ControlRows);

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var combo = (ComboBox)control;
        var style = context.StyleOf(combo);
        canvas.Fill(' ', style);

        var width = canvas.Size.Width;
        var height = canvas.Size.Height;
        // The value row is the middle row, rounded up: height 3 gives row 1 and height 1 gives row
        // 0.
        var line = (height - 1) / 2;
        if (height >= 3 && width >= 4)
            context.DrawFrame(canvas, canvas.Bounds, context.Glyphs.FieldBorder, style, false);
        else
        {
            canvas.Set(0, line, context.Glyphs.FieldLeft, style);
            canvas.Set(width - 1, line, context.Glyphs.FieldRight, style);
        }
        canvas.Set(width - 2, line, context.Glyphs.DropDownArrow, style);

        // A drop down without an editable part shows its value highlighted, like the open item list
        var text = combo.Text;
        // The text runs from column 1 up to the arrow at width - 2, so it gets width - 3 cells.
        var limit = Math.Max(0, width - 3);
        var editable = combo.DropDownStyle != ComboBoxStyle.DropDownList;
        var textStyle = context.IsFocused(combo) && !editable
            ? style with { Foreground = context.Theme.SelectionText, Background = context.Theme.SelectionBackground }
            : style;
        // For example, with width 10 the limit is 7. A 10 character text starts at 10 - 7 + 1 = 4
        // and shows 6 characters, which leaves a free cell for the cursor at column 7.
        var start = editable && context.IsFocused(combo) ? Math.Max(0, text.Length - Math.Max(1, limit) + 1) : 0; // Keep the caret in view
        canvas.DrawText(1, line, text.AsSpan(start, Math.Min(text.Length - start, limit)), textStyle);
        if (context.IsFocused(combo))
            context.SetCursor(canvas, new Point(editable ? 1 + Math.Min(text.Length - start, Math.Max(0, limit - 1)) : width - 2, line));
    }

    public override bool WantsKey(Control control, Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.F4;

    public override bool WantsChar(Control control, char character)
        => true; // Case insensitive jump to an item, or editing on the editable styles

    public override void HandleKey(Control control, Keys keyData)
    {
        var combo = (ComboBox)control;
        var open = (keyData & Keys.Alt) != 0;

        // The order of these cases matters: Alt+Down and Alt+Up must open the list before the
        // plain arrow cases can move the selection. With nothing selected (index -1), both Down
        // and Up land on item 0.
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Down when open:
            case Keys.F4:
                Open(combo);
                return;
            case Keys.Down when combo.Items.Count > 0:
                Commit(combo, Math.Min(combo.SelectedIndex + 1, combo.Items.Count - 1));
                return;
            case Keys.Up when open:
                Open(combo);
                return;
            case Keys.Up when combo.Items.Count > 0:
                Commit(combo, Math.Max(combo.SelectedIndex - 1, 0));
                return;
            case Keys.Back when combo.DropDownStyle != ComboBoxStyle.DropDownList && combo.Text.Length > 0:
                combo.Text = combo.Text[..^1];
                // Setting Text runs the control's own change handlers, which may dispose the
                // combo, so the notification is skipped after that.
                if (!combo.IsDisposed)
                    ControlAccess.OnTextUpdate(combo, EventArgs.Empty);
                return;
        }
    }

    public override void HandleChar(Control control, char character)
    {
        if (char.IsControl(character))
            return;

        // A drop down list only jumps to the item starting with the typed letter; an editable part takes it in
        var combo = (ComboBox)control;
        if (combo.DropDownStyle == ComboBoxStyle.DropDownList)
        {
            for (var step = 1; step <= combo.Items.Count; step++)
            {
                // The search starts at the item after the current one and wraps around. For
                // example, with 3 items and item 2 selected, step 1 checks item 0. With nothing
                // selected, -1 + 1 checks item 0 first.
                var index = (Math.Max(combo.SelectedIndex, -1) + step) % combo.Items.Count;
                if (combo.GetItemText(combo.Items[index])?.StartsWith(character.ToString(), StringComparison.CurrentCultureIgnoreCase) == true)
                {
                    Commit(combo, index);
                    return;
                }
            }
            return;
        }

        // A MaxLength of zero or less means no limit.
        if (combo.MaxLength <= 0 || combo.Text.Length < combo.MaxLength)
        {
            combo.Text = combo.Text + character;
            if (!combo.IsDisposed)
                ControlAccess.OnTextUpdate(combo, EventArgs.Empty);
        }
    }

    public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        var combo = (ComboBox)control;
        base.HandleClick(control, size, cell, e);

        // A drop down list drops from anywhere, an editable style only from its arrow part
        if (!combo.IsDisposed && (combo.DropDownStyle == ComboBoxStyle.DropDownList || cell.X >= size.Width - 3))
            Open(combo);
    }

    public override void HandleWheel(Control control, int delta)
    {
        var combo = (ComboBox)control;
        if (combo.Items.Count > 0)
            Commit(combo, Math.Clamp(combo.SelectedIndex + (delta > 0 ? -1 : 1), 0, combo.Items.Count - 1));
    }

    /// <summary>Sets the selected item through the control, raising every event that selection implies.</summary>
    internal static void Commit(ComboBox combo, int index)
    {
        // Returning early on an unchanged index keeps repeated keys at the ends of the list from
        // raising events again.
        if (index == combo.SelectedIndex)
            return;

        combo.SelectedIndex = index;
        if (!combo.IsDisposed)
            ControlAccess.OnSelectionChangeCommitted(combo, EventArgs.Empty);
    }

    private static void Open(ComboBox combo)
    {
        var session = TerminalSession.Current;
        // Without a session or a position on screen there is nowhere to place the list, so nothing
        // opens and DropDown is not raised.
        if (session?.GetScreenBounds(combo) is not Rectangle screen)
            return;

        // DropDown handlers run before the items are read, so they can fill the list. They may
        // also dispose the combo, which is why both cases are checked afterwards.
        ControlAccess.OnDropDown(combo, EventArgs.Empty);
        if (combo.IsDisposed || combo.Items.Count == 0)
            return;

        var items = combo.Items.Cast<object>().Select(item => new PopupItem((combo.GetItemText(item) ?? string.Empty), string.Empty)).ToArray();
        // The list opens below the combo at the combo's width and shows at least one row, with the
        // current selection preselected.
        var list = new PopupList(items, screen, combo.SelectedIndex, PopupPlacement.Below, screen.Width,
            Math.Max(1, combo.MaxDropDownItems), false);
        session.OpenPopup(new ComboPopup(combo, list));
    }

    private sealed class ComboPopup : Popup
    {
        private readonly ComboBox _combo;

        public ComboPopup(ComboBox combo, PopupList list) : base(list) => _combo = combo;

        public override void Accept(TerminalSession session, int index)
        {
            // The popups are closed before the commit, so selection handlers run with no list
            // still open.
            session.CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
            if (!_combo.IsDisposed)
                Commit(_combo, index);
        }

        public override bool HandleKey(TerminalSession session, Keys keyData, char character)
        {
            // F4, or Alt with an arrow, closes the list without picking
            var pick = (keyData & Keys.KeyCode) == Keys.F4
                || ((keyData & Keys.Alt) != 0 && (keyData & Keys.KeyCode) is Keys.Up or Keys.Down);
            if (pick)
            {
                session.CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
                return true;
            }

            // A printable character moves the highlight to a matching item but does not commit it.
            // Returning false lets the session handle other keys.
            if (!char.IsControl(character) && character != '\0')
            {
                List.Select(List.FindPrefix(character));
                return true;
            }

            return false;
        }

        public override void OnClosed()
        {
            if (!_combo.IsDisposed)
                ControlAccess.OnDropDownClosed(_combo, EventArgs.Empty);
        }
    }
}
