namespace TextForms.Presenters;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TextForms.Terminal;

/// <summary>
/// Selection, scrolling and rendering state for combo drop-downs and menu popups. Navigation wraps
/// and skips disabled items and separators. The popup is placed below (or beside) its anchor,
/// flipped to the other side when it does not fit, and clamped to the screen.
/// </summary>
internal sealed class PopupList
{
    private readonly Rectangle _anchor;

    private readonly PopupPlacement _placement;

    private readonly int _minWidth;

    private readonly int _maxRows;

    private readonly bool _useMnemonics;

    private readonly bool _checkColumn;

    private int _top;

    private int _rows = 1;

    private bool _revealSelection = true;

    /// <param name="useMnemonics"><c>true</c> to treat <c>&amp;</c> in item text as a mnemonic marker.</param>
    public PopupList(IReadOnlyList<PopupItem> items, Rectangle anchor, int selected = -1, PopupPlacement placement = PopupPlacement.Below, int minWidth = 0, int maxRows = 0, bool useMnemonics = false, bool checkColumn = false)
    {
        Items = items;
        _anchor = anchor;
        _placement = placement;
        _minWidth = minWidth;
        _maxRows = maxRows;
        _useMnemonics = useMnemonics;
        _checkColumn = checkColumn;
        Selected = selected >= 0 && selected < items.Count && items[selected].Enabled ? selected : FindEnabled(0, 1);
    }

    /// <summary>Gets the popup's items.</summary>
    public IReadOnlyList<PopupItem> Items { get; }

    /// <summary>Gets the selected item's index, or -1 when nothing is enabled.</summary>
    public int Selected { get; private set; }

    /// <summary>Gets the popup's outer bounds on the screen canvas, set by <see cref="Paint(Canvas, Theme)"/>.</summary>
    public Rectangle Bounds { get; private set; }

    /// <summary>Moves the selection one step, wrapping and skipping disabled items.</summary>
    /// <param name="direction"><c>1</c> for next, <c>-1</c> for previous.</param>
    public void Move(int direction)
    {
        if (Items.Count == 0) return;
        int start = Selected < 0 ? direction > 0 ? -1 : 0 : Selected;
        for (int i = 1; i <= Items.Count; i++)
        {
            int index = ((start + (direction * i)) % Items.Count + Items.Count) % Items.Count;
            if (Items[index].Enabled) { Selected = index; _revealSelection = true; return; }
        }
    }

    /// <summary>Selects the first or last enabled item (Home/End).</summary>
    public void MoveToEdge(bool last)
    {
        int index = last ? FindEnabled(Items.Count - 1, -1) : FindEnabled(0, 1);
        if (index >= 0)
        {
            Selected = index;
            _revealSelection = true;
        }
    }

    /// <summary>Moves a page (at least one visible row) away from the selection; when the target row
    /// is not enabled, the nearest enabled item in the original direction, then the opposite one,
    /// is selected.</summary>
    public void MovePage(int direction)
    {
        if (Items.Count == 0) return;
        int target = Math.Clamp((Selected < 0 ? 0 : Selected) + (direction * Math.Max(1, _rows - 1)), 0, Items.Count - 1);
        int index = FindEnabled(target, direction);
        if (index < 0) index = FindEnabled(target, -direction);
        if (index >= 0)
        {
            Selected = index;
            _revealSelection = true;
        }
    }

    /// <summary>Selects any item by index, for pointer hover support.</summary>
    /// <returns><see langword="true"/> when the index is in range and the item is enabled.</returns>
    public bool Select(int index)
    {
        if (index < 0 || index >= Items.Count || !Items[index].Enabled) return false;
        Selected = index;
        _revealSelection = true;
        return true;
    }

    /// <summary>Scrolls the visible rows without moving the selection, clamped to the item range.</summary>
    public void Scroll(int rows)
    {
        _top = Math.Clamp(_top + rows, 0, Math.Max(0, Items.Count - _rows));
        _revealSelection = false;
    }

    /// <summary>Activates a click on the scroll indicators that <see cref="Paint(Canvas, Theme)"/>
    /// draws on vertically overflowing popups.</summary>
    /// <returns><see langword="true"/> when the position hit an indicator.</returns>
    public bool HandleScrollClick(Point position)
    {
        if (position.X != Bounds.Right - 1) return false;
        if (_top > 0 && position.Y == Bounds.Top + 1) { Scroll(-1); return true; }
        if (_top + _rows < Items.Count && position.Y == Bounds.Bottom - 2) { Scroll(1); return true; }
        return false;
    }

    /// <summary>Finds the enabled item whose mnemonic (the character after <c>&amp;</c>) matches, through
    /// <c>Control.IsMnemonic</c>.</summary>
    /// <returns>The index, or <c>-1</c>.</returns>
    public int FindMnemonic(char character)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Enabled && Control.IsMnemonic(character, Items[i].Text)) return i;
        }

        return -1;
    }

    /// <summary>Finds the enabled item whose text begins with <paramref name="character"/> (case
    /// insensitive), searching from after the selection around to the start.</summary>
    /// <returns>The index, or <c>-1</c>.</returns>
    public int FindPrefix(char character)
    {
        for (int step = 1; step <= Items.Count; step++)
        {
            int index = (Math.Max(Selected, -1) + step) % Items.Count;
            if (Items[index].Enabled && Items[index].Text.StartsWith(character.ToString(), StringComparison.CurrentCultureIgnoreCase)) return index;
        }

        return -1;
    }

    /// <summary>Hit-tests a point on the screen canvas.</summary>
    /// <returns>The index of the enabled item under the point, or <c>-1</c>.</returns>
    public int IndexAt(Point position)
    {
        int index = position.Y - Bounds.Y - 1 + _top;
        return position.X > Bounds.Left && position.X < Bounds.Right - 1 && position.Y > Bounds.Top && position.Y < Bounds.Bottom - 1 && index < Items.Count && Items[index].Enabled ? index : -1;
    }

    /// <summary>Gets an item's row on the screen canvas after <see cref="Paint(Canvas, Theme)"/>
    /// has set <see cref="Bounds"/> and the scroll offset, for pointer tracking.</summary>
    public Rectangle GetRowBounds(int index)
    {
        return new(Bounds.X, Bounds.Y + 1 + index - _top, Bounds.Width, 1);
    }

    /// <summary>Paints the popup as a bordered box on the screen canvas after computing and storing
    /// its bounds: item text with mnemonics, check marks, right-aligned shortcuts, submenu arrows,
    /// scroll indicators when the items overflow, and the theme's shadow.</summary>
    /// <remarks>The width fits every item with its shortcut, a check column when wanted and a submenu
    /// column when any item has one; the height is capped by the maximum rows or the screen.</remarks>
    public void Paint(Canvas screen, Theme theme)
    {
        MnemonicText[] texts = [.. Items.Select(item => MnemonicText.Parse(item.Text, _useMnemonics))];
        int textWidth = texts.Length == 0 ? 0 : texts.Max(text => text.Text.Length);
        int shortcutWidth = Items.Count == 0 ? 0 : Items.Max(item => item.Shortcut.Length);
        bool anySubmenu = Items.Any(item => item.HasSubmenu);
        int gutter = _checkColumn ? 2 : 0;
        int innerWidth = 2 + gutter + textWidth + (shortcutWidth > 0 ? 2 + shortcutWidth : 0) + (anySubmenu ? 2 : 0);
        innerWidth = Math.Max(innerWidth, _minWidth - 2);
        _rows = Math.Max(1, Math.Min(Items.Count, _maxRows > 0 ? _maxRows : screen.Size.Height - 2));
        if (_revealSelection && Selected >= 0) _top = Math.Clamp(_top, Math.Max(0, Selected - _rows + 1), Selected);
        _top = Math.Clamp(_top, 0, Math.Max(0, Items.Count - _rows));
        _revealSelection = false;
        Size size = new(innerWidth + 2, _rows + 2);
        Bounds = new(Place(size, screen.Size), size);
        Canvas canvas = screen.Slice(Bounds);
        CellStyle style = new(theme.ControlText, theme.ControlBackground);
        canvas.Fill(' ', style);
        canvas.DrawBox(canvas.Bounds, theme.Glyphs.WindowBorder, style);
        for (int row = 0; row < _rows && _top + row < Items.Count; row++)
        {
            int index = _top + row;
            PopupItem item = Items[index];
            int y = row + 1;
            if (item.IsSeparator)
            {
                canvas.Fill(new(1, y, innerWidth, 1), '─', style);
                continue;
            }

            bool highlighted = index == Selected;
            CellStyle itemStyle;
            if (item.Enabled)
            {
                itemStyle = highlighted ? new CellStyle(theme.FocusText, theme.FocusBackground) : style;
            }
            else
            {
                itemStyle = style;
                itemStyle.Foreground = theme.DisabledText;
            }

            canvas.Fill(new(1, y, innerWidth, 1), ' ', itemStyle);
            if (item.Checked) canvas.Set(2, y, theme.Glyphs.CheckMark, itemStyle);
            TerminalColor mnemonicColor = !item.Enabled ? itemStyle.Foreground : highlighted ? theme.ControlBackground : theme.MenuMnemonicText;
            texts[index].Draw(canvas, 2 + gutter, y, innerWidth - 2 - gutter, itemStyle, mnemonicColor);
            int shortcutRight = innerWidth - (anySubmenu ? 2 : 0);
            canvas.DrawText(shortcutRight - item.Shortcut.Length, y, item.Shortcut.AsSpan(), itemStyle);
            if (item.HasSubmenu) canvas.Set(innerWidth - 1, y, theme.Glyphs.SubmenuArrow, itemStyle);
        }

        if (_top > 0) canvas.Set(size.Width - 1, 1, theme.Glyphs.ScrollUp, style);
        if (_top + _rows < Items.Count) canvas.Set(size.Width - 1, size.Height - 2, theme.Glyphs.ScrollDown, style);

        if (theme.Shadow)
        {
            screen.Shade(new(Bounds.Right, Bounds.Top + 1, 2, size.Height), theme.ShadowStyle);
            screen.Shade(new(Bounds.Left + 2, Bounds.Bottom, size.Width - 2, 1), theme.ShadowStyle);
        }
    }

    /// <summary>Places the popup below the anchor, or above it when it does not fit; a popup placed
    /// to the right of its anchor moves to the left side when it does not fit. The origin is then
    /// clamped onto the screen, leaving room for the shadow on the right.</summary>
    private Point Place(Size size, Size screen)
    {
        int x, y;
        if (_placement == PopupPlacement.Right)
        {
            x = _anchor.Right + size.Width <= screen.Width ? _anchor.Right : _anchor.Left - size.Width;
            y = _anchor.Top - 1;
        }
        else
        {
            x = _anchor.Left;
            y = _anchor.Bottom + size.Height <= screen.Height ? _anchor.Bottom : _anchor.Top - size.Height;
        }

        return new(Math.Clamp(x, 0, Math.Max(0, screen.Width - size.Width - 2)), Math.Clamp(y, 0, Math.Max(0, screen.Height - size.Height)));
    }

    private int FindEnabled(int start, int direction)
    {
        for (int i = start; i >= 0 && i < Items.Count; i += direction)
        {
            if (Items[i].Enabled) return i;
        }

        return -1;
    }

    private MnemonicText Text(PopupItem item)
    {
        return MnemonicText.Parse(item.Text, _useMnemonics);
    }
}

/// <summary>Host policy for a <see cref="PopupList"/> on the terminal session.</summary>
internal abstract class Popup
{
    protected Popup(PopupList? list)
    {
        List = list;
    }

    /// <summary>Gets the popup's selection and rendering core.</summary>
    public PopupList? List { get; }

    public virtual bool CanClose(ToolStripDropDownCloseReason reason)
    {
        return true;
    }

    public virtual bool HandleKey(TerminalSession session, Keys keyData, char character)
    {
        return false;
    }

    public virtual void OnClosed()
    {
    }

    /// <summary>Activates the item at an index.</summary>
    public abstract void Accept(TerminalSession session, int index);
}
