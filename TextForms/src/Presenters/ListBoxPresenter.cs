using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>
/// Renders a <see cref="ListBox"/>: a border, one row per item with a caret and a selection highlight, a
/// scroll bar, and the keyboard, wheel and click handling. <see cref="CheckedListBoxPresenter"/>
/// adds per item check boxes; the same rendering serves both.
/// </summary>
internal class ListBoxPresenter : ControlPresenter
{
    /// <summary>The caret and scrolling of each list, which are terminal state, not item state.</summary>
    protected sealed class ListState
    {
        public int Caret;
        public int LastSelected = -2;
        public int Rows = 1;
    }

    private readonly ConditionalWeakTable<ListBox, ListState> _states = new();

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var list = (ListBox)control;
        var baseStyle = context.StyleOf(list);
        canvas.Fill(' ', baseStyle);

        var area = GetItemArea(list, canvas.Size);
        if (area.Y > 0) // A border, unless the list is too small for one
            context.DrawFrame(canvas, canvas.Bounds, context.Glyphs.FieldBorder, baseStyle, false);

        var rows = canvas.Slice(area);
        var state = _states.GetOrCreateValue(list);
        state.Rows = Math.Max(1, area.Height);

        var count = list.Items.Count;
        var selected = list.SelectedIndex;
        if (selected != state.LastSelected)
        {
            state.LastSelected = selected;
            if (selected >= 0)
            {
                state.Caret = selected;
                EnsureVisible(list, state, selected);
            }
        }

        var top = Math.Clamp(list.TopIndex, 0, Math.Max(0, count - state.Rows));
        var focused = context.IsFocused(list);

        var scrolls = context.DrawScrollBar(rows, area.Width - 1, 0, area.Height, top, state.Rows, count, baseStyle);
        var width = area.Width - (scrolls ? 1 : 0);

        var selectedStyle = focused
            ? baseStyle with { Foreground = context.Theme.SelectionText, Background = context.Theme.SelectionBackground }
            : baseStyle with { Foreground = context.Theme.InactiveSelectionText, Background = context.Theme.InactiveSelectionBackground };

        for (var row = 0; row < state.Rows && top + row < count; row++)
        {
            var index = top + row;
            var style = list.GetSelected(index) ? selectedStyle : baseStyle;
            rows.Fill(new Rectangle(0, row, width, 1), ' ', style);
            var text = GetPrefix(list, index, context.Glyphs) + list.GetItemText(list.Items[index]);
            rows.DrawText(0, row, text.AsSpan(0, Math.Min(text.Length, width)), style);
        }

        // The terminal cursor marks the caret item while it is in view
        var caret = Math.Clamp(state.Caret, 0, Math.Max(0, count - 1));
        if (focused && caret >= top && caret < top + state.Rows)
            context.SetCursor(rows, new Point(GetCursorColumn(list), caret - top));
    }

    public override bool WantsKey(Control control, Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        return key is >= Keys.PageUp and <= Keys.Down;
    }

    public override bool WantsChar(Control control, char character)
        => true; // Letters jump the caret

    public override void HandleKey(Control control, Keys keyData)
    {
        var list = (ListBox)control;
        var count = list.Items.Count;
        if (count == 0 || (keyData & Keys.Alt) != 0)
            return;

        var state = _states.GetOrCreateValue(list);
        var current = Math.Clamp(state.Caret, 0, count - 1);
        int? target = (keyData & Keys.KeyCode) switch
        {
            Keys.Left or Keys.Up => current - 1,
            Keys.Right or Keys.Down => current + 1,
            Keys.PageUp => current - Math.Max(1, state.Rows - 1),
            Keys.PageDown => current + Math.Max(1, state.Rows - 1),
            Keys.Home => 0,
            Keys.End => count - 1,
            _ => null
        };

        if (target is int index)
        {
            MoveTo(list, state, Math.Clamp(index, 0, count - 1));
            return;
        }

        if ((keyData & Keys.KeyCode) == Keys.Space) // Toggles the caret item
            Toggle(list, current);
    }

    public override void HandleChar(Control control, char character)
    {
        var list = (ListBox)control;
        var count = list.Items.Count;
        if (count == 0 || char.IsControl(character) || character == ' ')
            return;

        // Repeats of a letter step through the items starting with it
        var state = _states.GetOrCreateValue(list);
        for (var step = 1; step <= count; step++)
        {
            var index = (Math.Clamp(state.Caret, 0, count - 1) + step) % count;
            if (list.GetItemText(list.Items[index])?.StartsWith(character.ToString(), StringComparison.CurrentCultureIgnoreCase) == true)
            {
                MoveTo(list, state, index);
                return;
            }
        }
    }

    public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        var list = (ListBox)control;
        var area = GetItemArea(list, size);
        var state = _states.GetOrCreateValue(list);

        if (HandleScrollBar(control, size, cell))
            return;

        var top = Math.Clamp(list.TopIndex, 0, Math.Max(0, list.Items.Count - state.Rows));
        var index = top + cell.Y - area.Y;
        if (area.Contains(cell) && index >= 0 && index < list.Items.Count)
            ClickItem(list, state, index, cell.X - area.X);

        if (!list.IsDisposed)
            base.HandleClick(control, size, cell, e);
    }

    public override void HandleWheel(Control control, int delta)
    {
        var list = (ListBox)control;
        var state = _states.GetOrCreateValue(list);
        var top = list.TopIndex + (delta > 0 ? -3 : 3);
        list.TopIndex = Math.Clamp(top, 0, Math.Max(0, list.Items.Count - state.Rows));
    }

    public override bool HandleScrollBar(Control control, Size size, Point cell)
    {
        var list = (ListBox)control;
        var state = _states.GetOrCreateValue(list);
        if (!ScrollBar.TryScroll(cell, GetItemArea(list, size), list.TopIndex, state.Rows, list.Items.Count, out var top))
            return false;

        list.TopIndex = top;
        return true;
    }

    /// <summary>The prefix drawn before an item: check boxes for a <see cref="CheckedListBox"/>.</summary>
    protected virtual string GetPrefix(ListBox list, int index, GlyphSet glyphs) => string.Empty;

    /// <summary>Where the caret is drawn on the row: inside the check box of a <see cref="CheckedListBox"/>.</summary>
    protected virtual int GetCursorColumn(ListBox list) => 0;

    /// <summary>Toggles an item; a <see cref="ListBox"/> toggles its selection when <see cref="ListBox.SelectionMode"/> allows multiple selection.</summary>
    protected virtual void Toggle(ListBox list, int index)
    {
        if (list.SelectionMode is SelectionMode.MultiSimple or SelectionMode.MultiExtended)
            list.SetSelected(index, !list.GetSelected(index));
    }

    /// <summary>Handles a mouse click on an item; <c>column</c> is the column of the cell within the item area.</summary>
    protected virtual void ClickItem(ListBox list, ListState state, int index, int column)
    {
        state.Caret = index;
        if (list.SelectionMode == SelectionMode.One)
            list.SelectedIndex = index;
        else
            Toggle(list, index);
    }

    private static void MoveTo(ListBox list, ListState state, int index)
    {
        state.Caret = index;
        EnsureVisible(list, state, index);
        if (list.SelectionMode == SelectionMode.One)
            list.SelectedIndex = index;
    }

    private static void EnsureVisible(ListBox list, ListState state, int index)
    {
        var top = list.TopIndex;
        if (index < top)
            list.TopIndex = index;
        else if (index >= top + state.Rows)
            list.TopIndex = index - state.Rows + 1;
    }

    private static Rectangle GetItemArea(ListBox list, Size size)
        => list.BorderStyle != BorderStyle.None && size.Width >= 3 && size.Height >= 3
            ? new Rectangle(1, 1, size.Width - 2, size.Height - 2)
            : new Rectangle(Point.Empty, size);
}

/// <summary>Adds the check marks of a <see cref="CheckedListBox"/>.</summary>
internal sealed class CheckedListBoxPresenter : ListBoxPresenter
{
    protected override string GetPrefix(ListBox list, int index, GlyphSet glyphs) => ((CheckedListBox)list).GetItemCheckState(index) switch
    {
        CheckState.Checked => $"[{glyphs.CheckMark}] ",
        CheckState.Indeterminate => "[-] ",
        _ => "[ ] "
    };

    protected override int GetCursorColumn(ListBox list) => 1;

    protected override void Toggle(ListBox list, int index)
        => ((CheckedListBox)list).SetItemChecked(index, !((CheckedListBox)list).GetItemChecked(index));

    protected override void ClickItem(ListBox list, ListState state, int index, int column)
    {
        // A first click only focuses the item, unless the list checks on a click, and the check box itself always toggles
        var checkList = (CheckedListBox)list;
        var selectedBefore = list.SelectedIndex == index;

        base.ClickItem(list, state, index, column);
        if (!list.IsDisposed && (checkList.CheckOnClick || selectedBefore || column < 3))
            Toggle(list, index);
    }
}
