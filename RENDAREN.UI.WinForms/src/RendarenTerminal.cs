/*
 * Renders a scrollback transcript of ANSI-styled text as a fixed cell grid in a WinForms control,
 * with line wrapping, mouse and keyboard selection, a slim custom scrollbar and an optional
 * blinking cursor. Write hands text to TerminalBuffer, which parses and stores styled cells.
 * Changed then marks layout dirty, moves the selection and scroll position forward past trimmed
 * lines and, if the view was at the bottom, keeps it there. EnsureLayout turns line lengths and
 * the current column count into the rowStart prefix table, and every scroll, hit test, paint and
 * scrollbar calculation maps between wrapped rows and buffer lines through it. Cell size comes
 * from the lazily built TerminalFont, so font changes dispose the fonts and let the next access
 * re-measure and reflow.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms.Fonts;

namespace RENDAREN.UI.WinForms;

/// <summary>A themed terminal surface that renders ANSI-styled output with scrollback and selection.</summary>
public class RendarenTerminal : Control, IPaletteAware
{
    // Shared by measurement and drawing, so the measured cell advance matches the drawn runs.
    private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
        | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping;

    /// <summary>
    /// The single store of lines, styles and cursor column. Reads below index it by local line (0
    /// to Count−1), while positions carry absolute lines offset by FirstLine.
    /// </summary>
    private readonly TerminalBuffer buffer = new();
    /// <summary>
    /// Starts from the active theme; ApplyPalette or the Scheme setter replace it later.
    /// </summary>
    private RendarenTerminalScheme scheme = RendarenTerminalScheme.For(ThemeResolver.LoadActive());
    private Font? terminalFont;
    private string fontId = "Cascadia Mono";
    /// <summary>
    /// Opened on demand from fontId in TerminalFont and reused by BoldFont; RebuildFont disposes it
    /// so the next access opens the current id.
    /// </summary>
    private RendarenFontFace? fontFace;
    private float fontSize = 10f;
    /// <summary>
    /// Pixel size of one grid cell; these defaults are overwritten the first time TerminalFont
    /// measures the font.
    /// </summary>
    private int cellWidth = 8;
    private int cellHeight = 16;
    /// <summary>
    /// True while the view sits on the last rows. Write samples it before appending, so new output
    /// keeps the view pinned only if it was already at the bottom.
    /// </summary>
    private bool follow = true;
    /// <summary>
    /// Prefix sums of wrapped rows: rowStart[i] is the first row of local line i and the final
    /// entry is the total row count. Line lengths 0, 100 and 80 at 80 columns give [0, 1, 3, 4].
    /// </summary>
    private int[] rowStart = new int[1];
    /// <summary>
    /// Column count rowStart was built for; -1 makes the first EnsureLayout build it.
    /// </summary>
    private int wrapColumns = -1;
    private bool layoutDirty = true;

    /// <summary>
    /// Scroll position as an absolute line plus a wrapped sub-row within it, so the view stays on
    /// the same text when old lines are evicted or rewrapped.
    /// </summary>
    private long topLine;
    private int topSub;
    /// <summary>
    /// Selection start; null means no selection. It is not kept before caret, so readers order the
    /// pair with Min and Max.
    /// </summary>
    private TerminalPosition? anchor;
    private TerminalPosition caret;
    private bool selecting;
    /// <summary>
    /// Consecutive click count cycling 1, 2, 3, which picks caret placement, word selection or line
    /// selection.
    /// </summary>
    private int clicks;
    private long lastClick;
    private Point lastClickAt;
    /// <summary>
    /// Toggles blinkOn about twice a second while the cursor is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer blink = new() { Interval = 530 };
    /// <summary>
    /// Runs while a selection drag is held outside the control, scrolling one row per tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer drag = new() { Interval = 50 };
    private bool blinkOn = true;
    private bool cursorVisible;
    private bool barHot;
    private bool barDragging;
    /// <summary>
    /// Distance from the thumb top to where the drag began, so the thumb does not jump to the
    /// pointer.
    /// </summary>
    private int barGrab;

    public RendarenTerminal()
    {
        // UserPaint with double buffering and an empty OnPaintBackground lets OnPaint redraw
        // everything without flicker; Selectable and TabStop let the control take focus for
        // keyboard scrolling and copy.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.IBeam;
        AccessibleRole = AccessibleRole.Text;
        AccessibleName = UiStrings.Terminal_AccessibleName;

        // Terminal has its own persisted font and never inherits Control.Font.
        var stored = RendarenFontPreferences.Load("terminal", new RendarenFontPreference(fontId, fontSize));
        // A stored id that is not in the catalog or not available leaves fontId at its default;
        // the stored size is clamped either way. Fields are set directly rather than through the
        // setters, so no font is built until first use.
        var requested = RendarenFontCatalog.Terminal.Choices.FirstOrDefault(c => c.Id == stored.Id);
        if (requested is not null && RendarenFontCatalog.Terminal.IsAvailable(requested))
        {
            fontId = requested.Id;
        }
        fontSize = Math.Clamp(stored.Size, 7f, 28f);
        // The blink tick repaints only the cursor cell; the drag tick forwards to DragScroll.
        blink.Tick += (_, _) => { blinkOn = !blinkOn; InvalidateCursor(); };
        drag.Tick += (_, _) => DragScroll();

        var copy = new ToolStripMenuItem(UiStrings.Terminal_Copy, null, (_, _) => Copy())
        { ShortcutKeyDisplayString = UiStrings.Copy_ValueKey };
        var selectAll = new ToolStripMenuItem(UiStrings.Terminal_SelectAll, null, (_, _) => SelectAll())
        { ShortcutKeyDisplayString = UiStrings.Terminal_SelectAllKey };
        var copyAll = new ToolStripMenuItem(UiStrings.Copy_All, null, (_, _) => SetClipboard(PlainText));
        var clear = new ToolStripMenuItem(UiStrings.Terminal_Clear, null, (_, _) => Clear());
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[] { copy, selectAll, copyAll, new ToolStripSeparator(), clear });
        menu.Items.Add(new ToolStripSeparator());
        // The picker's result goes through the public setters, which rebuild the font and reflow,
        // and only then is saved as the terminal preference.
        menu.Items.Add(UiStrings.Font_Menu, null, (_, _) =>
        {
            using var dialog = new RendarenFontPickerDialog(RendarenFontCatalog.Terminal,
                fontId, fontSize, false, null, false);
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            {
                return;
            }
            TerminalFontId = dialog.SelectedFontId;
            FontSize = dialog.SelectedFontSize;
            RendarenFontPreferences.Save("terminal", new RendarenFontPreference(fontId, fontSize));
        });
        // Item states are computed each time the menu opens rather than tracked as selection and
        // text change.
        menu.Opening += (_, _) =>
        {
            copy.Enabled = HasSelection;
            copyAll.Enabled = clear.Enabled = buffer.HasText;
        };
        ContextMenuStrip = menu;
    }

    /// <summary>The resolved terminal scheme; ambient <see cref="SystemColors"/> are not used.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public RendarenTerminalScheme Scheme
    {
        get => scheme;
        set
        {
            // Null is rejected; a new scheme only repaints, since colors do not affect layout.
            scheme = value ?? throw new ArgumentNullException(nameof(value));
            Invalidate();
        }
    }

    /// <summary>Replaces the terminal scheme with one derived from a theme palette.</summary>
    public void ApplyPalette(ThemePalette palette)
    {
        Scheme = RendarenTerminalScheme.For(palette);
    }

    /// <summary>The terminal's own point size, clamped to a legible band. The terminal
    /// does not follow <see cref="Control.Font"/> changes: keeping its grid stable is
    /// the point of the control.</summary>
    [DefaultValue(10f)]
    public float FontSize
    {
        get => fontSize;
        set
        {
            // NaN and infinities throw before clamping; finite values outside 7 to 28 are clamped
            // silently, and an unchanged result skips the rebuild.
            if (!float.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            value = Math.Clamp(value, 7f, 28f);
            if (value == fontSize)
            {
                return;
            }
            fontSize = value;
            RebuildFont();
        }
    }

    /// <summary>Terminal font identity. Unknown persisted values resolve to Cascadia Mono.</summary>
    [DefaultValue("Cascadia Mono")]
    public string TerminalFontId
    {
        get => fontId;
        set
        {
            // An id equal to the current one returns early; otherwise it must be an available
            // catalog choice, or the setter throws and the current font stays.
            if (value == fontId)
            {
                return;
            }
            var choice = RendarenFontCatalog.Terminal.Choices.FirstOrDefault(c => c.Id == value);
            if (choice is null || !RendarenFontCatalog.Terminal.IsAvailable(choice))
            {
                throw new ArgumentException("Font is unavailable.", nameof(value));
            }
            fontId = value;
            RebuildFont();
        }
    }

    /// <summary>Scrollback capacity. Oldest lines are evicted at the boundary, and
    /// <see cref="TerminalBuffer.FirstLine"/> keeps counting so anchors stay valid.</summary>
    [DefaultValue(20000)]
    public int MaxLines
    {
        get => buffer.MaxLines;
        // Values below 100 are raised to 100 before reaching the buffer.
        set => buffer.MaxLines = Math.Max(100, value);
    }

    /// <summary>Whether the terminal draws the block cursor at <see cref="TerminalBuffer.Cursor"/>.
    /// Off by default: output and scrollback are the product, not a terminal emulator.</summary>
    [DefaultValue(false)]
    public bool CursorVisible
    {
        get => cursorVisible;
        set
        {
            if (cursorVisible == value)
            {
                return;
            }
            cursorVisible = value;
            // Restarting in the on phase makes the cursor appear at once; the blink timer runs
            // only while the cursor is shown.
            blinkOn = true;
            blink.Enabled = value;
            Invalidate();
        }
    }

    /// <summary>The whole retained transcript as plain text, for tests and copying.</summary>
    [Browsable(false)]
    public string PlainText => buffer.Text(new(buffer.FirstLine, 0),
        new(buffer.FirstLine + buffer.Count, 0));

    /// <summary>Whether a non-empty selection is active.</summary>
    [Browsable(false)]
    public bool HasSelection => anchor is { } a && a != caret;

    /// <summary>The selected text, or an empty string when there is no selection.</summary>
    [Browsable(false)]
    public string SelectedText
    {
        get
        {
            // Endpoints are ordered, so a selection dragged upward yields the same text as one
            // dragged downward.
            if (anchor is not { } from || from == caret)
            {
                return "";
            }
            return buffer.Text(Min(from, caret), Max(from, caret));
        }
    }

    /// <summary>Parses ANSI SGR bytes and appends styled lines. Safe from any thread.</summary>
    public void Write(string text)
    {
        // Empty text returns early, and calls on a disposed control are dropped.
        if (string.IsNullOrEmpty(text) || IsDisposed)
        {
            return;
        }
        // Off the UI thread the call is re-posted to it without waiting, so the buffer and view
        // state are only touched on the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(() => Write(text));
            return;
        }
        // follow is read before the write, because layout and scroll position change once the new
        // lines are in.
        var atEnd = follow;
        buffer.Write(text);
        Changed(atEnd);
    }

    /// <summary>Appends one escape-free line.</summary>
    public void WriteLine(string text = "") => Write(text + "\n");

    /// <summary>Wraps text in an SGR foreground color, optionally bold.</summary>
    public static string Colored(string text, TerminalColor color, bool bold = false)
    {
        // Default color without bold needs no escape and returns the text unchanged.
        if (color == TerminalColor.Default && !bold)
        {
            return text;
        }
        // Default maps to 39. Otherwise addition binds before the comparison, so (int)color 0 to 7
        // gives 30 to 37 and 8 or more uses 82 + value, e.g. 9 gives 91. Every wrapped string ends
        // with a full reset.
        var code = color == TerminalColor.Default ? 39 : 30 + (int)color < 38 ? 30 + (int)color : 82 + (int)color;
        return "\u001b[" + (bold ? "1;" : "") + code + "m" + text + "\u001b[0m";
    }

    public void Clear()
    {
        // Re-posted to the UI thread the same way as Write.
        if (InvokeRequired)
        {
            BeginInvoke(Clear);
            return;
        }
        buffer.Clear();
        // Selection, scroll position and follow are all reset, and layout is marked dirty because
        // the line count changed.
        anchor = null;
        caret = default;
        topLine = buffer.FirstLine;
        topSub = 0;
        follow = true;
        layoutDirty = true;
        Invalidate();
    }

    public void SelectAll()
    {
        // Spans from column 0 of the first retained line to the end of the last one.
        anchor = new(buffer.FirstLine, 0);
        caret = new(buffer.FirstLine + buffer.Count - 1, buffer.LineLength(buffer.Count - 1));
        Invalidate();
    }

    /// <summary>Copies the selection. Clipboard access can be denied transiently
    /// (another process holding it); that reports false rather than throwing.</summary>
    public bool Copy()
    {
        // Without a selection the clipboard is not touched and false is returned.
        return HasSelection && SetClipboard(SelectedText);
    }

    /// <summary>Scrolls to the newest output and restores follow mode.</summary>
    public void ScrollToEnd()
    {
        follow = true;
        ScrollTo(int.MaxValue);
    }

    private static bool SetClipboard(string text)
    {
        // Empty text reports false without calling the clipboard.
        if (text.Length == 0)
        {
            return false;
        }
        // Clipboard.SetText raises ExternalException when the clipboard cannot be opened; that is
        // reported as false.
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    /// <summary>
    /// Called after every buffer write with the follow state sampled before it.
    /// </summary>
    private void Changed(bool atEnd)
    {
        layoutDirty = true;
        // Trimming can pass the scroll position and an anchor in old lines.
        if (anchor is { } a && a.Line < buffer.FirstLine)
        {
            anchor = new(buffer.FirstLine, 0);
        }
        if (caret.Line < buffer.FirstLine)
        {
            caret = new(buffer.FirstLine, 0);
        }
        // A top line evicted by trimming moves to the first retained line at its first row, so
        // TopRow never indexes a line the buffer no longer holds.
        if (topLine < buffer.FirstLine)
        {
            topLine = buffer.FirstLine;
            topSub = 0;
        }
        if (atEnd)
        {
            // int.MaxValue is clamped by ScrollTo to the last full page.
            ScrollTo(int.MaxValue);
        }
        Invalidate();
    }

    private int Pad => this.LogicalToDeviceUnits(10);
    /// <summary>
    /// The scrollbar widens from 6 to 10 logical pixels while hovered or dragged.
    /// </summary>
    private int BarWidth => this.LogicalToDeviceUnits(barHot || barDragging ? 10 : 6);

    /// <summary>Columns of the cell grid, always reserving room for the scrollbar.</summary>
    private int Columns => Math.Max(8, (ClientSize.Width - 2 * Pad - this.LogicalToDeviceUnits(10)) / Math.Max(1, cellWidth));

    /// <summary>
    /// At least one row even when the control is shorter than its padding.
    /// </summary>
    private int VisibleRows => Math.Max(1, (ClientSize.Height - 2 * Pad) / Math.Max(1, cellHeight));

    private Font TerminalFont
    {
        get
        {
            if (terminalFont is not null)
            {
                return terminalFont;
            }
            // The face is opened once per rebuild and shared with BoldFont.
            fontFace ??= RendarenFontCatalog.Terminal.Open(fontId);
            terminalFont = fontFace.CreateFont(fontSize, FontStyle.Regular, GraphicsUnit.Point);
            // Cell width is the rounded average advance of ten M's measured with the drawing
            // flags, which reduces the rounding error of measuring one glyph; a measured width of
            // 83 pixels gives 8.
            cellWidth = Math.Max(1, (int)Math.Round(TextRenderer.MeasureText("MMMMMMMMMM", terminalFont,
                Size.Empty, Flags).Width / 10.0));
            // Row height adds about 12% leading, at least one pixel: a font height of 17 gives 17
            // + round(2.04) = 19.
            cellHeight = terminalFont.Height + Math.Max(1, (int)Math.Round(terminalFont.Height * 0.12));
            // A resolved font can change its advance without changing font-height
            // metrics, so invalidate wrap geometry here rather than in each setter.
            layoutDirty = true;
            return terminalFont;
        }
    }

    /// <summary>Rebuilds the terminal face; shared by FontSize, TerminalFontId and DPI changes.</summary>
    private void RebuildFont()
    {
        // Bold, regular and face are disposed together; the next TerminalFont access reopens the
        // face from fontId, re-measures cells and reflows.
        boldFont?.Dispose();
        boldFont = null;
        terminalFont?.Dispose();
        terminalFont = null;
        fontFace?.Dispose();
        fontFace = null;
        layoutDirty = true;
        if (follow)
        {
            ScrollTo(int.MaxValue);
        }
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // Control.Font's value is never read; the change only triggers a rebuild at the terminal's
        // own id and size, so cells are re-measured.
        RebuildFont();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Width changes alter Columns, so wrapping is rebuilt; a following view is kept on the
        // last page.
        layoutDirty = true;
        if (follow)
        {
            ScrollTo(int.MaxValue);
        }
    }

    private void EnsureLayout()
    {
        // Touching TerminalFont first makes sure cellWidth is measured before Columns divides by
        // it.
        _ = TerminalFont;
        var columns = Columns;
        // The table is reused only when nothing marked it dirty, the column count is unchanged and
        // it still has one entry per line plus the total.
        if (!layoutDirty && columns == wrapColumns && rowStart.Length == buffer.Count + 1)
        {
            return;
        }
        if (rowStart.Length != buffer.Count + 1)
        {
            // The array is reallocated only when the line count changed; otherwise it is rewritten
            // in place.
            rowStart = new int[buffer.Count + 1];
        }
        rowStart[0] = 0;
        for (var i = 0; i < buffer.Count; i++)
        {
            rowStart[i + 1] = rowStart[i] + RowsOf(buffer.LineLength(i), columns);
        }
        wrapColumns = columns;
        layoutDirty = false;
    }

    /// <summary>
    /// Ceiling division with at least one row, so an empty line still takes a row; 161 characters
    /// at 80 columns give 3.
    /// </summary>
    private static int RowsOf(int length, int columns) => Math.Max(1, (length + columns - 1) / columns);

    private int TotalRows
    {
        get
        {
            EnsureLayout();
            return rowStart[^1];
        }
    }

    private int TopRow
    {
        get
        {
            EnsureLayout();
            // topLine is mapped to a local line and topSub is capped at that line's last row, so a
            // rewrap that gives the line fewer rows cannot point past it.
            var local = (int)Math.Clamp(topLine - buffer.FirstLine, 0, buffer.Count - 1);
            return rowStart[local] + Math.Min(topSub, rowStart[local + 1] - rowStart[local] - 1);
        }
    }

    private void ScrollTo(int row)
    {
        EnsureLayout();
        // The last valid top row leaves exactly one page visible; content shorter than a page
        // clamps to 0.
        var max = Math.Max(0, rowStart[^1] - VisibleRows);
        row = Math.Clamp(row, 0, max);
        // rowStart is strictly increasing because every line takes at least one row, so a miss
        // returns the complement of the next larger entry and stepping back one gives the line
        // holding the row. With [0, 1, 3, 4], row 2 gives ~(−3) − 1 = 1 and topSub 1.
        var line = Array.BinarySearch(rowStart, row);
        if (line < 0)
        {
            line = ~line - 1;
        }
        line = Math.Clamp(line, 0, buffer.Count - 1);
        topLine = buffer.FirstLine + line;
        topSub = row - rowStart[line];
        // Follow turns on exactly when the request reaches the bottom, so any scroll away from it
        // stops new output from moving the view.
        follow = row >= max;
        Invalidate();
    }

    /// <summary>Local line and starting column of one wrapped row.</summary>
    private (int Local, int Column) RowAt(int row)
    {
        // Same lookup as ScrollTo; the start column is the sub-row times wrapColumns, so it
        // depends on EnsureLayout having run.
        var line = Array.BinarySearch(rowStart, row);
        if (line < 0)
        {
            line = ~line - 1;
        }
        line = Math.Clamp(line, 0, buffer.Count - 1);
        return (line, (row - rowStart[line]) * wrapColumns);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The whole surface is repainted by OnPaint; clearing here would flicker.
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Since OnPaintBackground does nothing, this clear is what removes the previous frame.
        g.Clear(scheme.Background);
        EnsureLayout();
        var font = TerminalFont;
        var top = TopRow;
        var visible = VisibleRows;
        var left = Pad;
        var columns = wrapColumns;
        // The selection is not kept ordered (the anchor may follow the caret),
        // so draw from an ordered view without mutating it.
        var (dragStart, dragEnd) = anchor is { } a ? (Min(a, caret), Max(a, caret)) : default;
        var dragging = dragStart != dragEnd;
        using var selectionBrush = new SolidBrush(scheme.Selection);
        // The bound i <= visible paints one extra row so a partly visible row at the bottom is
        // filled; the second condition stops after the last row of content.
        for (var i = 0; i <= visible && top + i < rowStart[^1]; i++)
        {
            var (local, start) = RowAt(top + i);
            var line = buffer[local];
            var end = Math.Min(line.Count, start + columns);
            // Pad serves as both the left and the top margin.
            var y = left + i * cellHeight;
            var absolute = buffer.FirstLine + local;

            // Selection is cell-resolution. A line the selection continues past
            // gets one extra cell at its end.
            if (dragging && absolute >= dragStart.Line && absolute <= dragEnd.Line)
            {
                // The ordered selection is clipped to this row's cells; rows it does not cover end
                // up with through <= from and draw nothing.
                var from = absolute == dragStart.Line ? Math.Max(start, dragStart.Column) : start;
                var through = absolute == dragEnd.Line ? Math.Min(dragEnd.Column, end) : end;
                if (absolute < dragEnd.Line && end == line.Count)
                {
                    through = Math.Max(through, end + 1);
                }
                if (through > from)
                {
                    g.FillRectangle(selectionBrush, left + (from - start) * cellWidth, y,
                        (through - from) * cellWidth, cellHeight);
                }
            }

            DrawRow(g, font, line, start, end, left, y);
        }

        if (cursorVisible)
        {
            DrawCursor(g);
        }
        DrawScrollBar(g);
    }

    /// <summary>Draws one wrapped row as runs of equal style. Safe characters are drawn
    /// as text runs; all others are drawn centered in their own cell.</summary>
    private void DrawRow(Graphics g, Font font, IReadOnlyList<TerminalCell> line, int start, int end, int left, int y)
    {
        // Cells are grouped into maximal runs of equal style, so background, font choice and
        // underline are handled once per run.
        for (var runStart = start; runStart < end;)
        {
            var style = line[runStart].Style;
            var runEnd = runStart + 1;
            while (runEnd < end && line[runEnd].Style == style)
            {
                runEnd++;
            }

            var (foreground, background) = Colors(style);
            // A default background draws nothing and the cleared scheme background shows through.
            if (background is { } fill)
            {
                using var fillBrush = new SolidBrush(fill);
                g.FillRectangle(fillBrush, left + (runStart - start) * cellWidth, y,
                    (runEnd - runStart) * cellWidth, cellHeight);
            }
            // A separate bold font is used only when bold is requested and the passed font is
            // regular.
            var face = style.Bold && font.Style == FontStyle.Regular ? BoldFont(font) : font;

            for (var from = runStart; from < runEnd;)
            {
                var to = from;
                // Within a style run, consecutive safe glyphs are batched into one DrawText call
                // placed at the first of their cells.
                while (to < runEnd && RunSafe(line[to].Glyph))
                {
                    to++;
                }
                if (to > from)
                {
                    var text = new StringBuilder(to - from);
                    for (var k = from; k < to; k++)
                    {
                        text.Append(line[k].Glyph);
                    }
                    // A run of only whitespace is skipped, since its background was already
                    // filled.
                    if (text.ToString().Trim().Length > 0)
                    {
                        TextRenderer.DrawText(g, text.ToString(), face,
                            new Point(left + (from - start) * cellWidth, y), foreground, Flags);
                    }
                }
                if (to < runEnd)
                {
                    var glyph = line[to].Glyph;
                    string cell;
                    // A high surrogate followed by its low surrogate is drawn as one character
                    // centered over two cells; the low surrogate then comes up alone on the next
                    // step, yields an empty string and is skipped. Other unsafe glyphs get one
                    // centered cell each.
                    if (char.IsHighSurrogate(glyph) && to + 1 < line.Count && char.IsLowSurrogate(line[to + 1].Glyph))
                    {
                        cell = new string(new[] { glyph, line[to + 1].Glyph });
                    }
                    else
                    {
                        cell = char.IsLowSurrogate(glyph) ? "" : glyph.ToString();
                    }
                    var width = cell.Length == 2 ? 2 : 1;
                    if (cell.Length > 0)
                    {
                        TextRenderer.DrawText(g, cell, face,
                            new Rectangle(left + (to - start) * cellWidth, y, width * cellWidth, cellHeight),
                            foreground, Flags | TextFormatFlags.HorizontalCenter);
                    }
                    to++;
                }
                from = to;
            }

            if (style.Underline)
            {
                using var pen = new Pen(foreground);
                // The underline sits max(2, cellHeight / 8) pixels above the cell bottom; a
                // 19-pixel cell puts it 2 pixels up.
                var underline = y + cellHeight - Math.Max(2, cellHeight / 8);
                g.DrawLine(pen, left + (runStart - start) * cellWidth, underline,
                    left + (runEnd - start) * cellWidth - 1, underline);
            }

            runStart = runEnd;
        }
    }

    private static bool RunSafe(char c)
    {
        // Printable ASCII and Latin-1/Latin Extended-A letters are drawn as runs;
        // controls and everything else are drawn one cell at a time.
        return c is (>= ' ' and < '\u007f') or (>= '\u00a0' and <= '\u017f');
    }

    private Font? boldFont;

    private Font BoldFont(Font regular)
    {
        // The cached bold font is replaced, and the old one disposed, when its size or family
        // differ from the regular font. fontFace is already open because OnPaint reads
        // TerminalFont before drawing rows.
        if (boldFont is null || boldFont.Size != regular.Size || boldFont.FontFamily.Name != regular.FontFamily.Name)
        {
            boldFont?.Dispose();
            boldFont = fontFace!.CreateFont(regular.Size, FontStyle.Bold, GraphicsUnit.Point);
        }
        return boldFont;
    }

    private (Color Foreground, Color? Background) Colors(TerminalStyle style)
    {
        // A missing foreground falls back to the scheme foreground; a missing background stays
        // null so DrawRow skips the fill.
        var foreground = Resolve(style.Foreground, style.Bold) ?? scheme.Foreground;
        var background = Resolve(style.Background, false);
        // Inverse swaps the pair, using the scheme background when the style had none.
        return style.Inverse ? (background ?? scheme.Background, foreground) : (foreground, background);
    }

    private Color? Resolve(int value, bool bold)
    {
        // Negative values mean the default color.
        if (value < 0)
        {
            return null;
        }
        if (value < 16)
        {
            // Bold brightens the first eight ANSI colors to indices 8 to 15.
            return scheme.Ansi[bold && value < 8 ? value + 8 : value];
        }
        if (value is >= 16 and < 232)
        {
            // 16 to 231 is a 6×6×6 cube, and Level maps 0 to 0 and 1 to 5 to 95, 135, 175, 215,
            // 255. Value 196 gives cube 180, digits 5, 0, 0, so the color is (255, 0, 0).
            var cube = value - 16;
            static int Level(int v) => v == 0 ? 0 : 55 + v * 40;
            return Color.FromArgb(Level(cube / 36), Level(cube / 6 % 6), Level(cube % 6));
        }
        if (value is >= 232 and < 256)
        {
            // 24 greys from 8 to 238 in steps of 10.
            var grey = 8 + (value - 232) * 10;
            return Color.FromArgb(grey, grey, grey);
        }
        // Anything 256 or above is read as packed 24-bit RGB, red in bits 16 to 23.
        return Color.FromArgb(value >> 16 & 255, value >> 8 & 255, value & 255);
    }

    // ---- cursor and scrollbar ------------------------------------------------

    private Rectangle CursorBounds()
    {
        EnsureLayout();
        // The cursor is always on the last line; its column divided by wrapColumns picks the
        // wrapped row, so column 85 at 80 columns sits one row down at cell 5, measured from
        // TopRow.
        var line = buffer.Count - 1;
        var column = buffer.CursorColumn;
        var row = rowStart[line] + column / wrapColumns - TopRow;
        return new(Pad + column % wrapColumns * cellWidth, Pad + row * cellHeight, cellWidth, cellHeight);
    }

    // Filled when focused, outlined otherwise; hidden during the blink-off phase.
    private void DrawCursor(Graphics g)
    {
        var bounds = CursorBounds();
        // A cursor scrolled out of view is not drawn.
        if (bounds.Bottom < 0 || bounds.Top > ClientSize.Height)
        {
            return;
        }
        // During the blink-off phase neither fill nor outline is drawn.
        if (Focused && blinkOn)
        {
            using var fill = new SolidBrush(scheme.Cursor);
            g.FillRectangle(fill, bounds);
        }
        else if (!Focused && blinkOn)
        {
            using var outline = new Pen(scheme.Cursor);
            g.DrawRectangle(outline, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        }
    }

    /// <summary>Invalidate only the cursor cell. A blink tick must never force a
    /// repaint-and-reflow of a large retained buffer.</summary>
    private void InvalidateCursor()
    {
        if (IsHandleCreated)
        {
            // Inflated by 2 pixels so the outline's edge pixels are repainted too.
            Invalidate(Rectangle.Inflate(CursorBounds(), 2, 2));
        }
    }

    /// <summary>
    /// The track runs along the right edge, inset 3 logical pixels from the side and 4 from top and
    /// bottom.
    /// </summary>
    private Rectangle BarTrack() => new(ClientSize.Width - BarWidth - this.LogicalToDeviceUnits(3),
        this.LogicalToDeviceUnits(4), BarWidth, Math.Max(0, ClientSize.Height - this.LogicalToDeviceUnits(8)));

    private Rectangle BarThumb()
    {
        var total = TotalRows;
        var visible = VisibleRows;
        if (total <= visible)
        {
            return Rectangle.Empty;
        }
        var track = BarTrack();
        // Thumb height is proportional to the visible share, at least 24 logical pixels, and the
        // offset spreads the free track over the scroll range. Track 400, 40 of 400 rows and
        // TopRow 180 give height 40 and offset 360 × 180 / 360 = 180; long arithmetic keeps large
        // buffers from overflowing.
        var height = Math.Max(this.LogicalToDeviceUnits(24), (int)((long)track.Height * visible / total));
        var offset = (int)((long)(track.Height - height) * TopRow / Math.Max(1, total - visible));
        return new(track.X, track.Top + offset, track.Width, height);
    }

    private void DrawScrollBar(Graphics g)
    {
        var thumb = BarThumb();
        if (thumb.IsEmpty)
        {
            return;
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(Color.FromArgb(barHot || barDragging ? 150 : 90, scheme.Foreground));
        // A radius of half the width gives fully rounded ends.
        using var path = Rounded(thumb, thumb.Width / 2f);
        g.FillPath(brush, path);
        g.SmoothingMode = SmoothingMode.None;
    }

    private static GraphicsPath Rounded(Rectangle r, float radius)
    {
        var path = new GraphicsPath();
        // Two half-circle arcs at top and bottom, joined by straight sides when the figure closes,
        // form a pill; the diameter is capped at the shorter side.
        var d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        path.AddArc(r.X, r.Y, d, d, 180, 180);
        path.AddArc(r.X, r.Bottom - d, d, d, 0, 180);
        path.CloseFigure();
        return path;
    }

    // ---- selection and input -------------------------------------------------

    private TerminalPosition HitCell(Point point)
    {
        EnsureLayout();
        // Integer division truncates toward zero, so points inside the top padding would land in
        // the top row; the extra −1 moves them to the row above, letting an upward drag reach
        // earlier text.
        var row = TopRow + (point.Y - Pad) / Math.Max(1, cellHeight)
            - (point.Y < Pad ? 1 : 0);
        row = Math.Clamp(row, 0, Math.Max(0, rowStart[^1] - 1));
        var (local, start) = RowAt(row);
        // Rounding to the nearest cell boundary puts the caret after a cell when the click is in
        // its right half; the column is clamped to the grid and then to the line's length.
        var column = (int)Math.Round((double)(point.X - Pad) / cellWidth);
        column = Math.Clamp(column, 0, wrapColumns);
        return new(buffer.FirstLine + local, Math.Min(buffer.LineLength(local), start + column));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Any button focuses the control, so keys and the filled cursor style apply.
        Focus();
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        var thumb = BarThumb();
        // The bar's hit zone reaches 4 logical pixels left of the track. Pressing the thumb starts
        // a captured drag; pressing the track above or below it pages by one screen.
        if (!thumb.IsEmpty && e.X >= BarTrack().Left - this.LogicalToDeviceUnits(4))
        {
            if (e.Y >= thumb.Top && e.Y < thumb.Bottom)
            {
                barDragging = true;
                barGrab = e.Y - thumb.Top;
                Capture = true;
            }
            else
            {
                ScrollTo(TopRow + (e.Y < thumb.Top ? -VisibleRows : VisibleRows));
            }
            Invalidate();
            return;
        }

        var now = Environment.TickCount64;
        var sameSpot = Math.Abs(e.X - lastClickAt.X) <= SystemInformation.DoubleClickSize.Width
            && Math.Abs(e.Y - lastClickAt.Y) <= SystemInformation.DoubleClickSize.Height;
        // Within the system double-click time and area the count steps 1, 2, 3 and back to 1, so a
        // fourth click starts over as a single click.
        clicks = sameSpot && now - lastClick <= SystemInformation.DoubleClickTime
            ? clicks % 3 + 1 : 1;
        lastClick = now;
        lastClickAt = e.Location;

        var hit = HitCell(e.Location);
        if (clicks == 2)
        {
            // Double-click selects the span Word returns around the hit; triple-click selects the
            // whole logical line, not just the wrapped row. Neither starts a drag.
            var (from, through) = buffer.Word(hit);
            (anchor, caret) = (from, through);
            selecting = false;
        }
        else if (clicks == 3)
        {
            anchor = new(hit.Line, 0);
            caret = new(hit.Line, buffer.LineLength((int)(hit.Line - buffer.FirstLine)));
            selecting = false;
        }
        else
        {
            // Shift+click extends an existing selection from its anchor; otherwise an empty
            // selection starts at the hit, and capture keeps mouse moves arriving while the
            // pointer is outside.
            if ((ModifierKeys & Keys.Shift) != 0 && anchor is not null)
            {
                caret = hit;
            }
            else
            {
                anchor = hit;
                caret = hit;
            }
            selecting = true;
            Capture = true;
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (barDragging)
        {
            var track = BarTrack();
            var thumb = BarThumb();
            var room = Math.Max(1, track.Height - thumb.Height);
            // Inverse of BarThumb's offset: the pointer position less the grab, over the free
            // track length, scaled to the scroll range.
            ScrollTo((int)((long)(e.Y - barGrab - track.Top) * Math.Max(0, TotalRows - VisibleRows) / room));
            return;
        }
        // Hover is detected within 16 logical pixels of the right edge, and only when a thumb
        // exists.
        var overBar = !BarThumb().IsEmpty && e.X >= ClientSize.Width - this.LogicalToDeviceUnits(16);
        if (overBar != barHot)
        {
            barHot = overBar;
            Cursor = overBar ? Cursors.Default : Cursors.IBeam;
            Invalidate();
        }
        if (!selecting)
        {
            return;
        }
        caret = HitCell(e.Location);
        // Dragging past an edge scrolls instead of clamping silently.
        drag.Enabled = e.Y < 0 || e.Y > ClientSize.Height;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing any button ends selection and scrollbar drags and stops drag scrolling; the
        // selection itself stays.
        selecting = false;
        barDragging = false;
        drag.Enabled = false;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Hover state is kept during a thumb drag so the thumb stays wide until release.
        if (barHot && !barDragging)
        {
            barHot = false;
            Cursor = Cursors.IBeam;
            Invalidate();
        }
    }

    private void DragScroll()
    {
        // The timer stops itself once the selection drag has ended.
        if (!selecting)
        {
            drag.Enabled = false;
            return;
        }
        var point = PointToClient(MousePosition);
        // Moves one row toward the pointer per tick, then the caret follows the pointer's new
        // cell.
        ScrollTo(TopRow + (point.Y < 0 ? -1 : 1));
        caret = HitCell(point);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // Ctrl+wheel changes the terminal's own font size and persists it.
            FontSize += e.Delta > 0 ? 1 : -1;
            RendarenFontPreferences.Save("terminal", new RendarenFontPreference(fontId, fontSize));
            return;
        }
        // Scroll by the user's wheel setting; -1 (ScrollEveryLines) means a page.
        var lines = SystemInformation.MouseWheelScrollLines;
        var per = lines < 0 ? VisibleRows : Math.Max(1, lines);
        // Delta is 120 per notch and positive away from the user, which scrolls up. A delta of 240
        // with 3 lines per notch moves 6 rows; a delta below one notch still moves one step.
        ScrollTo(TopRow - Math.Sign(e.Delta) * per * Math.Max(1, Math.Abs(e.Delta) / 120));
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Declaring these as input keys keeps arrow and page keys from being used for focus
        // navigation, so they reach OnKeyDown.
        return key is Keys.PageUp or Keys.PageDown or Keys.Up or Keys.Down || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            // Ctrl+C and Ctrl+Insert both copy; the other keys scroll by row, page or to either
            // end, or change the font size without saving it.
            case Keys.C when e.Control: case Keys.Insert when e.Control: Copy(); break;
            case Keys.A when e.Control: SelectAll(); break;
            case Keys.Up: ScrollTo(TopRow - 1); break;
            case Keys.Down: ScrollTo(TopRow + 1); break;
            case Keys.PageUp: ScrollTo(TopRow - VisibleRows); break;
            case Keys.PageDown: ScrollTo(TopRow + VisibleRows); break;
            case Keys.Home when e.Control: ScrollTo(0); break;
            case Keys.End when e.Control: ScrollToEnd(); break;
            case Keys.Oemplus or Keys.Add when e.Control: FontSize += 1; break;
            case Keys.OemMinus or Keys.Subtract when e.Control: FontSize -= 1; break;
            // Other keys leave Handled unset.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Repaints so the cursor switches between filled and outlined.
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    /// <summary>
    /// Min returns the first argument when both are equal; both follow TerminalPosition's ordering.
    /// </summary>
    private static TerminalPosition Min(TerminalPosition a, TerminalPosition b) => a.CompareTo(b) <= 0 ? a : b;
    private static TerminalPosition Max(TerminalPosition a, TerminalPosition b) => a.CompareTo(b) > 0 ? a : b;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            blink.Dispose();
            drag.Dispose();
            terminalFont?.Dispose();
            boldFont?.Dispose();
            fontFace?.Dispose();
            // The context menu built in the constructor is disposed with the control.
            ContextMenuStrip?.Dispose();
        }
        base.Dispose(disposing);
    }

    internal TerminalBuffer Buffer => buffer;

    internal (TerminalPosition? Anchor, TerminalPosition Caret) TerminalSelection => (anchor, caret);

    internal void SetTerminalSelection(TerminalPosition? start, TerminalPosition end)
    {
        // Endpoints are stored as given, without ordering or clamping, and the control repaints.
        anchor = start;
        caret = end;
        Invalidate();
    }
}
