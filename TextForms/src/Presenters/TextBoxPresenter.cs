/*
 * Draws a TextBox into a terminal cell grid and turns keys, typed characters, mouse clicks, drags
 * and wheel input into caret moves, selection changes and text edits. Each box has an EditState in
 * a weak table holding caret, anchor, scroll offsets and a drag flag. Every entry point calls
 * Synchronize first, so that state follows the box's SelectionStart and SelectionLength when they
 * were changed from outside. GetLines splits text into Line ranges and Locate maps an index to a
 * line and column. Edits go through ReplaceSelection, which rewrites Text and then pushes the
 * selection back with Select.
 */
using System.Runtime.CompilerServices;

using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>
/// Terminal presentation of Windows <see cref="TextBox"/> editing, selection, scrolling, and text alignment.
/// </summary>
internal sealed class TextBoxPresenter : ControlPresenter
{
    /// <summary>
    /// Entries go away with their TextBox. GetOrCreateValue creates a zeroed EditState on first
    /// use, so caret, anchor and both scroll offsets start at 0.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, EditState> s_states = new();

    /// <summary>
    /// Scrolls a retained multiline text box to the specified first visible line and column.
    /// </summary>
    /// <param name="textBox">The target text box.</param>
    /// <param name="firstLine">The zero-based first visible line.</param>
    /// <param name="firstColumn">The zero-based first visible column.</param>
    internal static void ScrollTo(TextBox textBox, int firstLine, int firstColumn)
    {
        // Synchronize runs first because a detected outside selection change clears ManualScroll;
        // clearing it here would undo the flag set just below.
        EditState state = Synchronize(textBox, textBox.Text);
        // GetLines returns at least one line, so the upper bound is never negative; a single-line
        // box always ends up with ScrollY 0.
        state.ScrollY = Math.Clamp(firstLine, 0, GetLines(textBox.Text, textBox.Multiline).Count - 1);
        state.ScrollX = Math.Max(0, firstColumn);
        // While this flag is set, Paint stops pulling the view back to the caret; any caret move,
        // edit or outside selection change clears it.
        state.ManualScroll = true;
    }

    public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
    {
        TextBox textBox = (TextBox)control;
        // A multiline box tall enough for more than one row keeps its full bounds. Otherwise it
        // collapses to one row, or to ControlRows rows when it has a border.
        return textBox.Multiline && !metrics.IsSingleLine(textBox.Height)
            ? metrics.ToCells(textBox.Bounds)
            : metrics.ToLine(textBox.Bounds, textBox.BorderStyle == BorderStyle.None ? 1 : metrics.ControlRows);
    }

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        TextBox textBox = (TextBox)control;
        CellStyle normal = context.StyleOf(textBox);
        canvas.Fill(' ', normal);

        // A positive area.Y only happens for a bordered box with at least 3 columns and 3 rows, so
        // it gets a full frame. A positive X with Y at 0 means the box is bordered but too short,
        // so only side glyphs are drawn.
        Rectangle area = GetTextArea(textBox, canvas.Size);
        if (area.Y > 0)
            context.DrawFrame(canvas, canvas.Bounds, context.Glyphs.FieldBorder, normal);
        else if (area.X > 0)
        {
            for (int y = 0; y < canvas.Size.Height; y++)
            {
                canvas.Set(0, y, context.Glyphs.FieldLeft, normal);
                canvas.Set(canvas.Size.Width - 1, y, context.Glyphs.FieldRight, normal);
            }
        }

        // From here on, cell coordinates are relative to the text area inside any border.
        canvas = canvas.Slice(area);

        string text = textBox.Text;
        EditState state = Synchronize(textBox, text);
        List<Line> lines = GetLines(text, textBox.Multiline);
        (int caretLine, int caretColumn) = Locate(lines, state.Caret);
        bool focused = context.IsFocused(textBox);
        int width = canvas.Size.Width;
        int height = canvas.Size.Height;
        if (width <= 0 || height <= 0)
            return;

        // Auto-scroll keeps the caret visible. With width 10 and ScrollX 20, caret column 12 gives
        // ScrollX max(0, 12-5) = 7, which centres the caret. Caret column 35 is at or past 30, so
        // ScrollX becomes 35-10+1 = 26 and the caret sits in the last column.
        if (focused && !state.ManualScroll)
        {
            if (caretColumn < state.ScrollX)
                state.ScrollX = Math.Max(0, caretColumn - width / 2);
            else if (caretColumn >= state.ScrollX + width)
                state.ScrollX = caretColumn - width + 1;
            state.ScrollY = Math.Clamp(state.ScrollY, Math.Max(0, caretLine - height + 1), caretLine);
        }

        // An explicit PasswordChar takes precedence over UseSystemPasswordChar; '\0' means
        // characters are drawn unmasked.
        char mask = textBox.PasswordChar != 0 ? textBox.PasswordChar : textBox.UseSystemPasswordChar ? '*' : '\0';
        int selectionStart = Math.Min(state.Caret, state.Anchor);
        int selectionEnd = Math.Max(state.Caret, state.Anchor);
        CellStyle selected = normal with { Foreground = context.Theme.SelectionText, Background = context.Theme.SelectionBackground };

        for (int y = 0; y < height && state.ScrollY + y < lines.Count; y++)
        {
            Line line = lines[state.ScrollY + y];
            // Right and centre alignment shift the whole line right by this many cells, so the
            // loop starts drawing at that x.
            int offset = AlignmentOffset(textBox, line, width, state.ScrollX);
            for (int x = offset; x < width; x++)
            {
                int column = state.ScrollX + x - offset;
                if (column >= line.Length)
                    break;

                int index = line.Start + column;
                // The selection is a half-open range, so the character at selectionEnd is not
                // highlighted. An unfocused box still shows its selection when HideSelection is
                // false.
                bool isSelected = (focused || !textBox.HideSelection) && index >= selectionStart && index < selectionEnd;
                canvas.Set(x, y, mask != 0 ? mask : text[index], isSelected ? selected : normal);
            }
        }

        if (focused)
        {
            // The cursor x is capped at width - 1, so a caret just past a line that fills the
            // width stays inside the area.
            int caretOffset = AlignmentOffset(textBox, lines[caretLine], width, state.ScrollX);
            context.SetCursor(canvas, new Point(Math.Min(width - 1, caretColumn - state.ScrollX + caretOffset), caretLine - state.ScrollY));
        }
    }

    public override bool WantsKey(Control control, Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        // Only the four arrow key codes and Delete are claimed by this check.
        return key is >= Keys.Left and <= Keys.Down or Keys.Delete;
    }

    /// <summary>
    /// Every character is claimed here; HandleChar then discards control characters.
    /// </summary>
    public override bool WantsChar(Control control, char character) => true;

    public override void HandleKey(Control control, Keys keyData)
    {
        TextBox textBox = (TextBox)control;
        string text = textBox.Text;
        EditState state = Synchronize(textBox, text);
        bool shift = keyData.HasFlag(Keys.Shift);
        bool controlKey = keyData.HasFlag(Keys.Control);
        // Any combination that includes Alt is ignored.
        if (keyData.HasFlag(Keys.Alt))
            return;

        switch (keyData & Keys.KeyCode)
        {
            // In a single-line box, Up acts as Left and Down as Right. Without Shift, an existing
            // selection collapses to its start or end edge instead of moving the caret.
            case Keys.Up when !textBox.Multiline:
            case Keys.Left:
                MoveCaret(textBox, state, controlKey ? PreviousWord(text, state.Caret) : Previous(text, state.Caret), shift, Math.Min(state.Caret, state.Anchor));
                break;
            case Keys.Down when !textBox.Multiline:
            case Keys.Right:
                MoveCaret(textBox, state, controlKey ? NextWord(text, state.Caret) : Next(text, state.Caret), shift, Math.Max(state.Caret, state.Anchor));
                break;
            // Only multiline boxes reach this case. The column is kept but clamped to the target
            // line: column 8 moving onto a line of length 3 lands at column 3. On the first or
            // last line the key does nothing.
            case Keys.Up or Keys.Down:
                List<Line> lines = GetLines(text, true);
                (int line, int column) = Locate(lines, state.Caret);
                int target = line + ((keyData & Keys.KeyCode) == Keys.Up ? -1 : 1);
                if (target >= 0 && target < lines.Count)
                    MoveCaret(textBox, state, lines[target].Start + Math.Min(column, lines[target].Length), shift);
                break;
            case Keys.Home or Keys.End:
                List<Line> currentLines = GetLines(text, textBox.Multiline);
                // Ctrl+Home and Ctrl+End treat the whole text as one line, so they reach index 0
                // or text.Length.
                Line current = controlKey ? new Line(0, text.Length) : currentLines[Locate(currentLines, state.Caret).Line];
                MoveCaret(textBox, state, (keyData & Keys.KeyCode) == Keys.End ? current.Start + current.Length : current.Start, shift);
                break;
            case Keys.Back:
                // With no selection, the anchor is moved back one step (a whole CRLF pair when
                // there is one) so the shared deletion path removes that character. At index 0 the
                // range stays empty and nothing happens.
                if (state.Caret == state.Anchor)
                    state.Anchor = Previous(text, state.Caret);
                ReplaceSelection(textBox, state, string.Empty);
                break;
            case Keys.Delete:
                // Delete mirrors Backspace but extends forward; at the end of the text the range
                // stays empty.
                if (state.Caret == state.Anchor)
                    state.Anchor = Next(text, state.Caret);
                ReplaceSelection(textBox, state, string.Empty);
                break;
            case Keys.A when controlKey:
                state.ManualScroll = false;
                state.Anchor = 0;
                state.Caret = text.Length;
                ApplySelection(textBox, state);
                break;
            // Enter inserts a line break only in multiline boxes; Tab is inserted only when
            // AcceptsTab is also set.
            case Keys.Enter when textBox.Multiline:
                ReplaceSelection(textBox, state, Environment.NewLine);
                break;
            case Keys.Tab when textBox.Multiline && textBox.AcceptsTab:
                ReplaceSelection(textBox, state, "\t");
                break;
        }
    }

    public override void HandleChar(Control control, char character)
    {
        if (char.IsControl(character))
            return;

        TextBox textBox = (TextBox)control;
        // Casing is applied to the typed character before it is inserted.
        character = textBox.CharacterCasing switch
        {
            CharacterCasing.Upper => char.ToUpper(character),
            CharacterCasing.Lower => char.ToLower(character),
            _ => character
        };
        EditState state = Synchronize(textBox, textBox.Text);
        ReplaceSelection(textBox, state, character.ToString());
    }

    /// <summary>
    /// Maps a cell to a text index. Rows outside the text clamp to the first or last line, and a
    /// column past the end of a line clamps to that line's end. The alignment offset is removed
    /// first, so clicks in the leading blank cells of right-aligned text land at the line start.
    /// </summary>
    private static int IndexAt(TextBox textBox, EditState state, Size size, Point cell)
    {
        Rectangle area = GetTextArea(textBox, size);
        List<Line> lines = GetLines(textBox.Text, textBox.Multiline);
        Line line = lines[Math.Clamp(cell.Y - area.Y + state.ScrollY, 0, lines.Count - 1)];
        int offset = AlignmentOffset(textBox, line, area.Width, state.ScrollX);
        int column = Math.Clamp(cell.X - area.X + state.ScrollX - offset, 0, line.Length);
        return line.Start + column;
    }

    public override void HandleMouseDown(Control control, Size size, Point cell)
    {
        TextBox textBox = (TextBox)control;
        EditState state = Synchronize(textBox, textBox.Text);
        // Dragging lets later moves extend the selection. Shift held on the press extends from the
        // existing anchor; collapseTo is null, so a plain click always goes to the clicked index.
        state.Dragging = true;
        MoveCaret(textBox, state, IndexAt(textBox, state, size, cell), Control.ModifierKeys.HasFlag(Keys.Shift), null);
    }

    public override void HandleMouseMove(Control control, Size size, Point cell)
    {
        TextBox textBox = (TextBox)control;
        EditState state = Synchronize(textBox, textBox.Text);
        // Moves are ignored unless a press in this box started a drag and the box is enabled.
        if (!state.Dragging || !textBox.Enabled)
            return;
        MoveCaret(textBox, state, IndexAt(textBox, state, size, cell), true, null);
    }

    public override void HandleMouseUp(Control control, Size size, Point cell)
    {
        // The release position is applied as a last drag move before the flag is cleared.
        HandleMouseMove(control, size, cell);
        s_states.GetOrCreateValue((TextBox)control).Dragging = false;
    }

    public override void HandleDoubleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        TextBox textBox = (TextBox)control;
        // Masked boxes get no word selection, but the drag flag is still cleared below.
        if (textBox.PasswordChar == 0 && !textBox.UseSystemPasswordChar)
        {
            string text = textBox.Text;
            EditState state = Synchronize(textBox, text);
            int index = IndexAt(textBox, state, size, cell);
            if (index < text.Length && text[index] is not ('\r' or '\n'))
            {
                int start = index;
                int end = index + 1;
                // The word grows in both directions across characters of the same category and
                // stops at line breaks. Double-clicking the 'o' in "foo, bar" selects indexes 0 to
                // 3.
                int category = WordCategory(text[index]);
                while (start > 0 && text[start - 1] is not ('\r' or '\n') && WordCategory(text[start - 1]) == category)
                    start--;
                while (end < text.Length && text[end] is not ('\r' or '\n') && WordCategory(text[end]) == category)
                    end++;
                state.Anchor = start;
                state.Caret = end;
                ApplySelection(textBox, state);
            }
        }

        // Clears the drag flag set by the mouse press that came just before the double-click.
        s_states.GetOrCreateValue(textBox).Dragging = false;
        base.HandleDoubleClick(control, size, cell, e);
    }

    public override void HandleWheel(Control control, int delta)
    {
        TextBox textBox = (TextBox)control;
        if (!textBox.Multiline || delta == 0)
            return;
        EditState state = Synchronize(textBox, textBox.Text);
        // Each wheel event scrolls three lines, and a positive delta scrolls toward the top.
        // ScrollTo clamps the line and sets ManualScroll.
        ScrollTo(textBox, state.ScrollY - Math.Sign(delta) * 3, state.ScrollX);
    }

    private static Rectangle GetTextArea(TextBox textBox, Size size)
    {
        // A border takes one cell on each side. Boxes narrower than 3 cells get no border, and
        // boxes shorter than 3 rows lose only the top and bottom edges.
        if (textBox.BorderStyle == BorderStyle.None || size.Width < 3)
            return new Rectangle(Point.Empty, size);
        if (size.Height < 3)
            return new Rectangle(1, 0, size.Width - 2, size.Height);
        return new Rectangle(1, 1, size.Width - 2, size.Height - 2);
    }

    private static int AlignmentOffset(TextBox textBox, Line line, int width, int scrollX)
    {
        // Counts the blank cells left after the visible part of the line. With width 10, line
        // length 4 and scrollX 0 there are 6, so Right gives 6, Center gives 3 and Left gives 0.
        // Once scrolled past the end of the line, the whole width is blank.
        int visible = Math.Max(0, width - Math.Max(0, line.Length - scrollX));
        return textBox.TextAlign switch
        {
            HorizontalAlignment.Right => visible,
            HorizontalAlignment.Center => visible / 2,
            _ => 0,
        };
    }

    private static EditState Synchronize(TextBox textBox, string text)
    {
        EditState state = s_states.GetOrCreateValue(textBox);
        int caret = Math.Clamp(textBox.SelectionStart, 0, text.Length);
        int length = Math.Clamp(textBox.SelectionLength, 0, text.Length - caret);
        // The stored caret and anchor may be in either order, so both sides are compared in
        // normalized form. A mismatch means the selection changed outside this presenter; it is
        // rebuilt with the anchor at the start and the caret at the end, and manual scrolling is
        // cancelled.
        if (Math.Min(state.Caret, state.Anchor) != caret || Math.Abs(state.Caret - state.Anchor) != length)
        {
            state.ManualScroll = false;
            state.Anchor = caret;
            state.Caret = caret + length;
        }
        return state;
    }

    private static void ApplySelection(TextBox textBox, EditState state) =>
        textBox.Select(Math.Min(state.Caret, state.Anchor), Math.Abs(state.Caret - state.Anchor));

    private static void MoveCaret(TextBox textBox, EditState state, int position, bool extendSelection, int? collapseTo = null)
    {
        state.ManualScroll = false;
        if (extendSelection)
            state.Caret = position;
        else
        {
            // When a selection exists and a collapse edge is given, the caret goes to that edge
            // and the requested position is ignored.
            state.Caret = state.Caret != state.Anchor && collapseTo is int collapse ? collapse : position;
            state.Anchor = state.Caret;
        }

        ApplySelection(textBox, state);
    }

    private static void ReplaceSelection(TextBox textBox, EditState state, string replacement)
    {
        if (textBox.ReadOnly)
            return;

        state.ManualScroll = false;
        string oldText = textBox.Text;
        int start = Math.Min(state.Caret, state.Anchor);
        int end = Math.Max(state.Caret, state.Anchor);
        // Backspace at index 0 or Delete at the end arrives here with an empty range and no text,
        // and nothing changes.
        if (start == end && replacement.Length == 0)
            return;

        int maxLength = textBox.MaxLength;
        if (maxLength > 0)
        {
            // Room left once the selection is removed. With MaxLength 10, 9 characters and no
            // selection, inserting "abc" keeps only "a". With no room and no selection the edit is
            // dropped; with a selection, the selection is still deleted.
            int available = maxLength - (oldText.Length - (end - start));
            if (replacement.Length > available)
            {
                if (available <= 0 && start == end)
                    return;
                replacement = replacement[..Math.Max(0, available)];
            }
        }

        // The caret is set past the insertion before Text is assigned.
        state.Caret = state.Anchor = start + replacement.Length;
        textBox.Text = oldText[..start] + replacement + oldText[end..];
        // If the box was disposed while Text was being assigned, no further selection or flag is
        // applied.
        if (textBox.IsDisposed)
            return;

        // The caret is re-clamped against the length the box reports after the assignment.
        int length = textBox.TextLength;
        state.Caret = state.Anchor = Math.Min(state.Caret, length);
        ApplySelection(textBox, state);
        textBox.Modified = true;
    }

    private static int Previous(string text, int index) =>
        index > 0
            ? index >= 2 && text[index - 1] == '\n' && text[index - 2] == '\r' ? index - 2 : index - 1
            : 0;

    private static int WordCategory(char character) =>
        char.IsWhiteSpace(character) ? 0 : char.IsLetterOrDigit(character) || character == '_' ? 1 : 2;

    private static int PreviousWord(string text, int index)
    {
        // Whitespace before the caret is skipped first, then the preceding run of one category. In
        // "foo bar" from index 7 the result is 4, and from 4 it is 0.
        while (index > 0 && char.IsWhiteSpace(text[index - 1]))
            index = Previous(text, index);
        if (index == 0)
            return 0;
        int category = WordCategory(text[index - 1]);
        while (index > 0 && WordCategory(text[index - 1]) == category)
            index = Previous(text, index);
        return index;
    }

    private static int NextWord(string text, int index)
    {
        if (index == text.Length)
            return index;
        // The current run is skipped, then any whitespace after it. In "foo bar" index 0 gives 4.
        int category = WordCategory(text[index]);
        while (index < text.Length && WordCategory(text[index]) == category)
            index = Next(text, index);
        while (index < text.Length && char.IsWhiteSpace(text[index]))
            index = Next(text, index);
        return index;
    }

    private static int Next(string text, int index) =>
        index >= text.Length ? text.Length : text[index] == '\r' && index + 1 < text.Length && text[index + 1] == '\n' ? index + 2 : index + 1;

    private static List<Line> GetLines(string text, bool multiline)
    {
        List<Line> lines = [];
        int start = 0;
        if (multiline)
        {
            // Each '\n' ends a line, and a '\r' just before it is left out of that line's Length.
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\n')
                    continue;
                int end = i > start && text[i - 1] == '\r' ? i - 1 : i;
                lines.Add(new(start, end - start));
                start = i + 1;
            }
        }
        // There is always at least one line. Text ending in a newline yields an empty last line,
        // and a single-line box gets one line spanning the whole text, line breaks included.
        lines.Add(new(start, text.Length - start));
        return lines;
    }

    private static (int Line, int Column) Locate(List<Line> lines, int index)
    {
        int line = lines.Count - 1;
        // Scans back from the last line to the first line whose start is at or before the index.
        // The column is clamped to the line length, so an index on a '\r' maps to the end of its
        // line.
        while (line > 0 && lines[line].Start > index)
            line--;
        return (line, Math.Clamp(index - lines[line].Start, 0, lines[line].Length));
    }

    /// <summary>
    /// Caret is the moving end and Anchor the fixed end; either one can be the smaller. ScrollX and
    /// ScrollY are the first visible column and line.
    /// </summary>
    private sealed class EditState
    {
        public int Caret;
        public int Anchor;
        public int ScrollX;
        public int ScrollY;
        public bool Dragging;
        public bool ManualScroll;
    }

    /// <summary>
    /// Start is the text offset of the line, and Length leaves out its line break.
    /// </summary>
    private readonly record struct Line(int Start, int Length);
}
