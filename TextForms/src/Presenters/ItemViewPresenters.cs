/*
 * Draws list views and month calendars as character cells on a text canvas, and turns keys, typed
 * characters, wheel turns and mouse clicks into selection changes and control events. Each
 * presenter keeps per-control state in a ConditionalWeakTable keyed by the control, so an entry
 * lasts only as long as its control. For the list, Paint records how many rows fit, and the key,
 * wheel and scroll-bar handlers page and clamp with that count. The scroll position itself lives
 * in ItemControlHooks.State. For the calendar, State resyncs the shown month, anchor and focus
 * when the selection was changed elsewhere. Select writes the snapshot back so the presenter's own
 * changes are not taken as outside ones.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;

namespace TextForms.Presenters;

internal sealed class ListViewPresenter : ControlPresenter
{
    /// <summary>
    /// Rows starts at 1 so paging and wheel clamping still have a nonzero page before the first
    /// Paint; LastFocused of -1 means no focused index has been seen yet.
    /// </summary>
    private sealed class ViewState
    {
        public int Rows = 1;
        public int LastFocused = -1;
    }

    private readonly ConditionalWeakTable<ListView, ViewState> _states = new();

    /// <summary>
    /// Starts from the inner area given by TreeViewPresenter.Area and, in Details view with a
    /// visible header, gives its top line to the header; e.g. an area at Y=1 with height 8 becomes
    /// Y=2 with height 7.
    /// </summary>
    private static Rectangle RowsArea(ListView list, Size size)
    {
        var area = TreeViewPresenter.Area(list.BorderStyle, size);
        if (list.View == View.Details && list.HeaderStyle != ColumnHeaderStyle.None && area.Height > 0)
        {
            area.Y++;
            area.Height--;
        }

        return area;
    }

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var list = (ListView)control;
        var normal = context.StyleOf(list);
        canvas.Fill(' ', normal);
        var border = TreeViewPresenter.Area(list.BorderStyle, canvas.Size);
        // A positive top edge for the inner area is taken to mean the border style leaves room for
        // a frame.
        if (border.Y > 0) context.DrawFrame(canvas, canvas.Bounds, context.Glyphs.FieldBorder, normal);
        var rows = RowsArea(list, canvas.Size);
        var area = canvas.Slice(rows);
        var state = _states.GetOrCreateValue(list);
        // Stored for HandleKey, HandleWheel and HandleScrollBar, which have no canvas to measure.
        state.Rows = Math.Max(1, rows.Height);
        var viewState = ItemControlHooks.State(list);
        // With no focused item the first selected index stands in, and -1 means neither exists.
        var focused = list.FocusedItem?.Index ?? (list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1);
        // Scrolling to the focused item only when focus changes keeps wheel and scroll-bar
        // positions from being undone on every repaint. E.g. with Rows 5, focused 12 and Top 0,
        // Top is clamped into 8..12 and becomes 8, so item 12 sits on the last visible row.
        if (state.LastFocused != focused)
        {
            state.LastFocused = focused;
            if (focused >= 0) viewState.Top = Math.Clamp(viewState.Top, Math.Max(0, focused - state.Rows + 1), focused);
        }

        // Keeps Top from leaving empty rows after the last item; with 3 items and 5 rows the upper
        // bound is 0.
        viewState.Top = Math.Clamp(viewState.Top, 0, Math.Max(0, list.Items.Count - state.Rows));
        // DrawScrollBar reports whether it drew a bar; if so, the rightmost column is withheld
        // from row content.
        var scrolled = context.DrawScrollBar(area, rows.Width - 1, 0, rows.Height, viewState.Top, state.Rows, list.Items.Count, normal);
        var width = Math.Max(0, rows.Width - (scrolled ? 1 : 0));
        // Column widths are converted from pixels to cells in display order. The minimum of 3
        // leaves two text cells plus the separator cell.
        var columns = list.Columns.Cast<ColumnHeader>().OrderBy(c => c.DisplayIndex)
            .Select(c => Math.Max(3, context.Metrics.ToColumns(c.Width))).ToArray();
        // The header is drawn only when RowsArea moved the rows below the border's top line.
        if (rows.Y > border.Y)
        {
            var header = canvas.Slice(new Rectangle(border.X, border.Y, border.Width, 1));
            var headerStyle = new CellStyle(context.Theme.MenuText, context.Theme.MenuBackground);
            header.Fill(' ', headerStyle);
            DrawRow(header, 0, i => list.Columns[i].Text, headerStyle);
        }

        for (var row = 0; row < rows.Height && viewState.Top + row < list.Items.Count; row++)
        {
            var item = list.Items[viewState.Top + row];
            // Selected rows use the active selection colors while focused, the inactive ones when
            // unfocused with HideSelection off, and the normal style otherwise.
            var rowStyle = item.Selected && (context.IsFocused(list) || !list.HideSelection)
                ? normal with
                {
                    Foreground = context.IsFocused(list) ? context.Theme.SelectionText : context.Theme.InactiveSelectionText,
                    Background = context.IsFocused(list) ? context.Theme.SelectionBackground : context.Theme.InactiveSelectionBackground
                }
                : normal;
            area.Fill(new Rectangle(0, row, width, 1), ' ', rowStyle);
            // Missing subitems show as empty cells. Outside Details view, or when there are no
            // columns, only the item text is drawn, cut to the row width.
            if (list.View == View.Details && columns.Length > 0)
                DrawRow(area, row, i => i < item.SubItems.Count ? item.SubItems[i].Text : "", rowStyle);
            else
                area.DrawText(0, row, item.Text.AsSpan(0, Math.Min(width, item.Text.Length)), rowStyle);
        }

        // Lays columns out left to right: each gets columns[i]-1 text cells and a separator in its
        // last cell, stopping once x reaches width. E.g. widths [10,6] and width 14: column 0 uses
        // cells 0-8 with the separator at 9; column 1 starts at 10 with min(5,4)=4 text cells, and
        // its separator at 15 is skipped.
        void DrawRow(Canvas target, int row, Func<int, string> value, CellStyle rowStyle)
        {
            var x = 0;
            // Sorted the same way as columns so order[i] matches columns[i]. The value callback
            // gets the column's Index, because header texts and subitems are stored in Index order
            // rather than display order.
            var order = list.Columns.Cast<ColumnHeader>().OrderBy(c => c.DisplayIndex).ToArray();
            for (var i = 0; i < columns.Length && x < width; x += columns[i], i++)
            {
                var cellWidth = Math.Max(0, Math.Min(columns[i] - 1, width - x));
                var text = value(order[i].Index);
                if (text.Length > cellWidth) text = text[..cellWidth];
                // Right-aligned columns pad the text on the left within the cell.
                var offset = order[i].TextAlign == HorizontalAlignment.Right ? Math.Max(0, cellWidth - text.Length) : 0;
                target.DrawText(x + offset, row, text.AsSpan(), rowStyle);
                if (x + columns[i] - 1 < width) target.Set(x + columns[i] - 1, row, '│', rowStyle);
            }
        }
    }

    /// <summary>
    /// Claims Enter and the Space-through-Down key codes, which span Space, PageUp, PageDown, End,
    /// Home and the four arrows.
    /// </summary>
    public override bool WantsKey(Control control, Keys keyData) => (keyData & Keys.KeyCode) switch
    {
        Keys.Enter or >= Keys.Space and <= Keys.Down => true,
        _ => false
    };

    /// <summary>
    /// Indexes outside the item list are ignored. Without Ctrl, or when MultiSelect is off, every
    /// other selected item is cleared first.
    /// </summary>
    private static void Select(ListView list, int index, Keys modifiers)
    {
        if (index < 0 || index >= list.Items.Count) return;
        var item = list.Items[index];
        if (!list.MultiSelect || !modifiers.HasFlag(Keys.Control))
            foreach (int selected in list.SelectedIndices.Cast<int>().ToArray())
                if (selected != index && selected < list.Items.Count) list.Items[selected].Selected = false;
        // Clearing other selections can run selection handlers, so the item's list membership and
        // the list's disposal are checked again before touching it.
        if (item.ListView != list || list.IsDisposed) return;
        item.Focused = true;
        // Ctrl on a multi-select list toggles the item; e.g. Ctrl-clicking an already selected
        // item deselects it. Every other case selects it.
        item.Selected = !list.MultiSelect || !modifiers.HasFlag(Keys.Control) || !item.Selected;
    }

    public override void HandleKey(Control control, Keys keyData)
    {
        var list = (ListView)control;
        // Alt combinations and empty lists are left alone.
        if (keyData.HasFlag(Keys.Alt) || list.Items.Count == 0) return;
        var focused = list.FocusedItem?.Index ?? (list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1);
        var rows = _states.GetOrCreateValue(list).Rows;
        if ((keyData & Keys.KeyCode) == Keys.Enter)
        {
            ItemControlHooks.Raise(list, "OnItemActivate", System.EventArgs.Empty);
            return;
        }

        // Page keys move one row less than a page, so one row stays in view, with at least 1; e.g.
        // 10 rows moves 9. Any other claimed key, such as Space, reselects the focused item, or
        // item 0 when none is focused.
        var index = (keyData & Keys.KeyCode) switch
        {
            Keys.Left or Keys.Up => Math.Max(0, focused - 1),
            Keys.Right or Keys.Down => focused + 1,
            Keys.Home => 0,
            Keys.End => list.Items.Count - 1,
            Keys.PageUp => focused - Math.Max(1, rows - 1),
            Keys.PageDown => focused + Math.Max(1, rows - 1),
            _ => Math.Max(0, focused)
        };
        // The clamp keeps PageDown or Down from running past the last item. The modifier bits are
        // passed on so Ctrl can toggle.
        Select(list, Math.Clamp(index, 0, list.Items.Count - 1), keyData & ~Keys.KeyCode);
    }

    /// <summary>
    /// Every character is claimed, but HandleChar drops control characters and space, which
    /// HandleKey already covers.
    /// </summary>
    public override bool WantsChar(Control control, char character) => true;

    public override void HandleChar(Control control, char character)
    {
        if (char.IsControl(character) || character == ' ') return;
        var list = (ListView)control;
        // In virtual mode the owner finds the match through SearchForVirtualItem. The search
        // starts after the focused item and wraps by modulo; e.g. focused 9 of 10 starts at 0.
        // Select then ignores an Index left out of range.
        if (list.VirtualMode)
        {
            if (list.VirtualListSize == 0) return;
            var start = ((list.FocusedItem?.Index ?? -1) + 1) % list.VirtualListSize;
            var args = new SearchForVirtualItemEventArgs(true, true, false, character.ToString(), Point.Empty,
                SearchDirectionHint.Down, start);
            ItemControlHooks.Raise(list, "OnSearchForVirtualItem",
                args);
            if (!list.IsDisposed) Select(list, args.Index, Keys.None);
            return;
        }

        // Searches circularly from the item after the focused one and ends on the focused item
        // itself. E.g. with 4 items and focus 2 it checks 3, 0, 1, 2; with no focus it checks 0 to
        // 3.
        var focused = list.FocusedItem?.Index ?? -1;
        for (var i = 1; i <= list.Items.Count; i++)
        {
            var index = (focused + i) % list.Items.Count;
            if (list.Items[index].Text.StartsWith(character.ToString(),
                    StringComparison.CurrentCultureIgnoreCase))
            {
                Select(list, index, Keys.None);
                return;
            }
        }
    }

    /// <summary>
    /// Returns false when the cell is not on the scroll bar, so HandleClick goes on to treat it as
    /// a row or header click.
    /// </summary>
    public override bool HandleScrollBar(Control control, Size size, Point cell)
    {
        var list = (ListView)control;
        var state = ItemControlHooks.State(list);
        if (!ScrollBar.TryScroll(cell, RowsArea(list, size), state.Top, _states.GetOrCreateValue(list).Rows,
                list.Items.Count, out var top)) return false;
        state.Top = top;
        return true;
    }

    public override void HandleWheel(Control control, int delta)
    {
        var list = (ListView)control;
        var state = ItemControlHooks.State(list);
        // Each wheel notch scrolls three rows, up for a positive delta, clamped like Paint's
        // clamp.
        state.Top = Math.Clamp(state.Top + (delta > 0 ? -3 : 3), 0,
            Math.Max(0, list.Items.Count - _states.GetOrCreateValue(list).Rows));
    }

    public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        var list = (ListView)control;
        if (HandleScrollBar(control, size, cell)) return;
        var border = TreeViewPresenter.Area(list.BorderStyle, size);
        var rows = RowsArea(list, size);
        // A header click walks the columns in display order, subtracting each pixel width from the
        // mouse X until one contains it. It then raises ColumnClick with that column's Index.
        if (rows.Y > border.Y && cell.Y == border.Y)
        {
            int x = e.X;
            foreach (ColumnHeader column in list.Columns.Cast<ColumnHeader>().OrderBy(c => c.DisplayIndex))
            {
                if (x < column.Width)
                {
                    ItemControlHooks.Raise(list, "OnColumnClick", new ColumnClickEventArgs(column.Index));
                    return;
                }

                x -= column.Width;
            }

            return;
        }

        if (!rows.Contains(cell)) return;
        // Maps the clicked line to an item through the scroll top; Select drops lines past the
        // last item.
        Select(list, ItemControlHooks.State(list).Top + cell.Y - rows.Y, Control.ModifierKeys);
        // Selection handlers may dispose the list, so the base click runs only while it is still
        // alive.
        if (!list.IsDisposed) base.HandleClick(control, size, cell, e);
    }

    public override void HandleDoubleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        base.HandleDoubleClick(control, size, cell, e);
        if (!control.IsDisposed) ItemControlHooks.Raise(control, "OnItemActivate", System.EventArgs.Empty);
    }
}

internal sealed class MonthCalendarPresenter : ControlPresenter
{
    /// <summary>
    /// Month is the first day of the shown month. LastSelection and LastEnd snapshot the control's
    /// range to detect outside changes. Anchor is the fixed end of a Shift range and Focus the
    /// moving end.
    /// </summary>
    private sealed class CalendarState
    {
        public DateTime Month;
        public DateTime LastSelection;
        public DateTime LastEnd;
        public DateTime Anchor;
        public DateTime Focus;
    }

    private readonly ConditionalWeakTable<MonthCalendar, CalendarState> _states = new();

    /// <summary>
    /// Resyncs whenever the control's range differs from the snapshot, including a fresh entry
    /// holding default dates. The shown month then jumps to the selection start.
    /// </summary>
    private CalendarState State(MonthCalendar calendar)
    {
        var state = _states.GetOrCreateValue(calendar);
        if (state.LastSelection != calendar.SelectionStart || state.LastEnd != calendar.SelectionEnd)
        {
            state.Month = new DateTime(calendar.SelectionStart.Year, calendar.SelectionStart.Month, 1);
            state.LastSelection = calendar.SelectionStart;
            state.LastEnd = calendar.SelectionEnd;
            state.Anchor = calendar.SelectionStart;
            state.Focus = calendar.SelectionEnd;
        }

        return state;
    }

    /// <summary>
    /// Day.Default falls back to the current culture's first day of the week.
    /// </summary>
    private static DayOfWeek FirstDay(MonthCalendar calendar) => calendar.FirstDayOfWeek switch
    {
        Day.Monday => DayOfWeek.Monday,
        Day.Tuesday => DayOfWeek.Tuesday,
        Day.Wednesday => DayOfWeek.Wednesday,
        Day.Thursday => DayOfWeek.Thursday,
        Day.Friday => DayOfWeek.Friday,
        Day.Saturday => DayOfWeek.Saturday,
        Day.Sunday => DayOfWeek.Sunday,
        _ => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek
    };

    /// <summary>
    /// Gives the grid column of the month's first day; e.g. with Monday first and a month starting
    /// on Wednesday, (3 - 1 + 7) % 7 = 2.
    /// </summary>
    private static int Offset(MonthCalendar calendar, DateTime month) =>
        ((int)month.DayOfWeek - (int)FirstDay(calendar) + 7) % 7;

    /// <summary>
    /// Inside a drop-down the drop's cell size wins. Otherwise the minimum width is 2 frame cells
    /// plus 7 four-cell days, and 4 more with week numbers. The minimum height is frame, title, day
    /// names and six weeks, plus one row for the today line.
    /// </summary>
    public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
    {
        var calendar = (MonthCalendar)control;
        if (calendar.Parent is ControlDropDownForm drop) return new Rectangle(Point.Empty, drop.CellSize);
        var cells = metrics.ToCells(control.Bounds);
        cells.Width = Math.Max(cells.Width, 2 + (calendar.ShowWeekNumbers ? 4 : 0) + 28);
        cells.Height = Math.Max(cells.Height, calendar.ShowToday ? 11 : 10);
        return cells;
    }

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var calendar = (MonthCalendar)control;
        var state = State(calendar);
        var style = context.StyleOf(calendar);
        canvas.Fill(' ', style);
        // Too small for a frame, so only the background is filled.
        if (canvas.Size.Width < 3 || canvas.Size.Height < 3) return;
        context.DrawFrame(canvas, canvas.Bounds, context.Glyphs.FieldBorder, style);
        // Inside the frame, row 0 holds the arrows and title, row 1 the day names, rows 2-7 the
        // weeks, and the last row the today line.
        var area = canvas.Slice(new Rectangle(1, 1, canvas.Size.Width - 2, canvas.Size.Height - 2));
        area.Set(0, 0, '◀', style);
        area.Set(area.Size.Width - 1, 0, '▶', style);
        var title = state.Month.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
        area.DrawText(Math.Max(1, (area.Size.Width - title.Length) / 2), 0,
            title.AsSpan(0, Math.Min(title.Length, Math.Max(0, area.Size.Width - 2))), style);
        var week = calendar.ShowWeekNumbers ? 4 : 0;
        // E.g. an inner width of 28 without week numbers gives 4 cells per day.
        var cellWidth = Math.Max(2, (area.Size.Width - week) / 7);
        if (week > 0)
        {
            area.DrawText(0, 1, "KW".AsSpan(), style);
            for (var y = 1; y < Math.Min(area.Size.Height, 8); y++) area.Set(week - 1, y, '│', style);
        }

        var formats = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
        for (var day = 0; day < 7; day++)
        {
            // Day names are rotated so the first column is FirstDay, then cut to leave a gap and
            // centered.
            var text = formats.GetAbbreviatedDayName((DayOfWeek)(((int)FirstDay(calendar) + day) % 7));
            var length = Math.Min(text.Length, cellWidth - 1);
            area.DrawText(week + day * cellWidth + (cellWidth - length) / 2, 1, text.AsSpan(0, length), style);
        }

        var offset = Offset(calendar, state.Month);
        var days = DateTime.DaysInMonth(state.Month.Year, state.Month.Month);
        if (week > 0)
            for (var row = 0; row < 6; row++)
            {
                // Each week number comes from the date in that row's first column, which can fall
                // before or after the shown month.
                var date = state.Month.AddDays(row * 7 - offset);
                area.DrawText(0, row + 2,
                    formats.Calendar.GetWeekOfYear(date, formats.CalendarWeekRule,
                        FirstDay(calendar)).ToString("00", System.Globalization.CultureInfo.InvariantCulture).AsSpan(), style);
            }

        for (var day = 1; day <= days; day++)
        {
            var date = state.Month.AddDays(day - 1);
            // Position in the 7-column grid; e.g. offset 2 and day 10 give index 11, which is row
            // 2+1 and column 4.
            var index = offset + day - 1;
            var y = 2 + index / 7;
            // Dates outside MinDate..MaxDate are drawn disabled, and dates inside the selection
            // are highlighted.
            var selected = date >= calendar.MinDate.Date && date <= calendar.MaxDate.Date
                ? date >= calendar.SelectionStart.Date && date <= calendar.SelectionEnd.Date
                    ? style with { Foreground = context.Theme.SelectionText, Background = context.Theme.SelectionBackground }
                    : style
                : style with { Foreground = context.Theme.DisabledText };
            if (calendar.ShowTodayCircle && date == calendar.TodayDate.Date)
                selected = selected with { Attributes = selected.Attributes | TextAttributes.Underline };
            if (calendar.BoldedDates.Any(d => d.Date == date) ||
                calendar.AnnuallyBoldedDates.Any(d => d.Month == date.Month && d.Day == date.Day) ||
                calendar.MonthlyBoldedDates.Any(d => d.Day == date.Day))
                selected = selected with { Attributes = selected.Attributes | TextAttributes.Bold };
            // Two-digit day numbers are centered in their cell.
            area.DrawText(week + index % 7 * cellWidth + (cellWidth - 2) / 2, y,
                day.ToString("00", System.Globalization.CultureInfo.InvariantCulture).AsSpan(), selected);
        }

        if (calendar.ShowToday && area.Size.Height > 8)
            area.DrawText(0, area.Size.Height - 1, $"Heute: {calendar.TodayDate.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}"
                .AsSpan(), style);
    }

    public override bool WantsKey(Control control, Keys keyData) => (keyData & Keys.KeyCode) switch
    {
        Keys.Enter or >= Keys.Space and <= Keys.Down => true,
        _ => false
    };

    private static void Select(MonthCalendar calendar, DateTime date, bool extend, CalendarState state)
    {
        // The target is first clamped to MinDate..MaxDate.
        date = date < calendar.MinDate.Date ? calendar.MinDate.Date :
            date > calendar.MaxDate.Date ? calendar.MaxDate.Date : date.Date;
        if (!extend)
        {
            calendar.SetDate(date);
            state.Anchor = date;
        }
        else
        {
            // Shift extends from Anchor but caps the span at MaxSelectionCount days. E.g. anchor
            // on the 10th, limit 7, target the 20th gives 6 days, so the range is the 10th to the
            // 16th.
            var days = Math.Clamp((date - state.Anchor).TotalDays, -(calendar.MaxSelectionCount - 1),
                calendar.MaxSelectionCount - 1);
            date = state.Anchor.AddDays(days);
            calendar.SetSelectionRange(date < state.Anchor ? date : state.Anchor,
                date > state.Anchor ? date : state.Anchor);
        }

        // Updating the snapshot here keeps State from resetting Anchor on the next call. The shown
        // month follows the moved end.
        state.Focus = date;
        state.LastSelection = calendar.SelectionStart;
        state.LastEnd = calendar.SelectionEnd;
        state.Month = new DateTime(date.Year, date.Month, 1);
    }

    public override void HandleKey(Control control, Keys keyData)
    {
        var calendar = (MonthCalendar)control;
        var state = State(calendar);
        var date = state.Focus;
        // Only bare Enter or Space raises DateSelected, since the pattern compares the whole key
        // value including modifiers.
        if (keyData is Keys.Enter or Keys.Space)
        {
            ControlAccess.OnDateSelected(calendar,
                new DateRangeEventArgs(calendar.SelectionStart, calendar.SelectionEnd));
            return;
        }

        // Moves past the ends of the DateTime range throw ArgumentOutOfRangeException, which
        // leaves the key without effect.
        try
        {
            date = (keyData & Keys.KeyCode) switch
            {
                Keys.Left => date.AddDays(-1),
                Keys.Right => date.AddDays(1),
                Keys.Up => date.AddDays(-7),
                Keys.Down => date.AddDays(7),
                Keys.PageUp => keyData.HasFlag(Keys.Control) ? date.AddYears(-1) : date.AddMonths(-1),
                Keys.PageDown => keyData.HasFlag(Keys.Control) ? date.AddYears(1) : date.AddMonths(1),
                Keys.Home => new DateTime(date.Year, date.Month, 1),
                Keys.End => new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month)),
                _ => date
            };
            Select(calendar, date, keyData.HasFlag(Keys.Shift), state);
        }
        catch (ArgumentOutOfRangeException) { }
    }

    private void MoveMonth(MonthCalendar calendar, int direction)
    {
        var state = State(calendar);
        try
        {
            var month = state.Month.AddMonths(direction);
            // Only the shown month changes, and only if some day of the new month lies within
            // MinDate..MaxDate; the selection stays.
            if (month <= calendar.MaxDate && month.AddMonths(1).AddDays(-1) >= calendar.MinDate) state.Month = month;
        }
        catch (ArgumentOutOfRangeException) { }
    }

    public override void HandleWheel(Control control, int delta) =>
        MoveMonth((MonthCalendar)control, delta > 0 ? -1 : 1);

    public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        var calendar = (MonthCalendar)control;
        var state = State(calendar);
        // Coordinates are shifted to the area inside the frame, matching Paint's layout.
        var x = cell.X - 1;
        var y = cell.Y - 1;
        var visibleWidth = size.Width - 2;
        var visibleHeight = size.Height - 2;
        var week = calendar.ShowWeekNumbers ? 4 : 0;
        if (y == 0)
        {
            // On the title row, the left half goes to the previous month and the right half to the
            // next.
            MoveMonth(calendar, x < visibleWidth / 2 ? -1 : 1);
            return;
        }

        if (calendar.ShowToday && y == visibleHeight - 1 && visibleHeight > 8)
        {
            Select(calendar, calendar.TodayDate, false, state);
            return;
        }

        var cellWidth = Math.Max(2, (visibleWidth - week) / 7);
        var dayOfWeek = (x - week) / cellWidth;
        // The x < week test is needed because integer division truncates toward zero, so x - week
        // = -1 would still give column 0.
        if (x < week || dayOfWeek >= 7 || y < 2 || y > 7) return;
        // E.g. offset 2, y=3 and column 4 give (1*7 + 4 - 2 + 1) = day 10, matching Paint's
        // placement.
        var day = (y - 2) * 7 + dayOfWeek - Offset(calendar, state.Month) + 1;
        if (day < 1 || day > DateTime.DaysInMonth(state.Month.Year, state.Month.Month)) return;
        var date = state.Month.AddDays(day - 1);
        if (date < calendar.MinDate.Date || date > calendar.MaxDate.Date) return;
        Select(calendar, date, Control.ModifierKeys.HasFlag(Keys.Shift), state);
        // A click confirms right away with DateSelected, while keys raise it only on Enter or
        // Space.
        ControlAccess.OnDateSelected(calendar,
            new DateRangeEventArgs(calendar.SelectionStart, calendar.SelectionEnd));
        if (!calendar.IsDisposed) base.HandleClick(control, size, cell, e);
    }
}
