/*
 * Keeps a fixed-size grid of glyph cells, each with colors and a bold flag, that setup screens
 * draw into through clipped writes, plus a control that hosts the grid, double-buffers its
 * painting and exposes the glyphs as plain text lines.
 */
namespace RENDAREN.Firmware;

internal readonly record struct BiosCell(char Glyph, Color Foreground, Color Background, bool Bold);

/// <summary>The character grid the setup screens and popups are drawn on.</summary>
internal sealed class BiosTextScreen
{
    private readonly BiosCell[,] _cells;

    public BiosTextScreen(int cols, int rows, Color fg, Color bg)
    {
        // The grid is indexed [column, row], so dimension 0 is the width and dimension 1 the
        // height.
        _cells = new BiosCell[cols, rows];
        Fill(0, 0, cols, rows, ' ', fg, bg);
    }

    public int Width => _cells.GetLength(0);
    public int Height => _cells.GetLength(1);
    public BiosCell this[int x, int y] => _cells[x, y];

    public void Put(int x, int y, char glyph, Color fg, Color bg, bool bold = false)
    {
        // Coordinates outside the grid are dropped silently, which lets Write, Fill and Box run
        // past the edges without checks.
        if (x >= 0 && y >= 0 && x < Width && y < Height) _cells[x, y] = new(glyph, fg, bg, bold);
    }

    public void Write(int x, int y, string text, Color fg, Color bg, bool bold = false)
    {
        for (int i = 0; i < text.Length; i++) Put(x + i, y, text[i], fg, bg, bold);
    }

    public void Fill(int x, int y, int w, int h, char glyph, Color fg, Color bg)
    {
        for (int row = y; row < y + h; row++)
            for (int col = x; col < x + w; col++) Put(col, row, glyph, fg, bg);
    }

    public void Box(int x, int y, int w, int h, Color fg, Color bg)
    {
        for (int col = x + 1; col < x + w - 1; col++) { Put(col, y, '─', fg, bg); Put(col, y + h - 1, '─', fg, bg); }
        for (int row = y + 1; row < y + h - 1; row++) { Put(x, row, '│', fg, bg); Put(x + w - 1, row, '│', fg, bg); }
        // Corners are drawn after the edges. Box(0, 0, 4, 3) gives ┌──┐ on top, │ at both ends of
        // the middle row and └──┘ below, and the interior is left as it was.
        Put(x, y, '┌', fg, bg); Put(x + w - 1, y, '┐', fg, bg);
        Put(x, y + h - 1, '└', fg, bg); Put(x + w - 1, y + h - 1, '┘', fg, bg);
    }
}

/// <summary>The focusable, double-buffered surface the setup screen paints on.</summary>
internal sealed class AmiCanvas : Control, TextForms.ITextFormsContent
{
    /// <summary>The grid this surface shows; a terminal session draws its glyphs as text.</summary>
    public Func<BiosTextScreen>? Screen { get; set; }

    /// <summary>
    /// Rows are joined with \n and have no trailing newline; with no screen set the text is empty.
    /// </summary>
    public string TerminalText => Screen?.Invoke() is { } screen
        ? string.Join("\n", Enumerable.Range(0, screen.Height).Select(y => new string([.. Enumerable.Range(0, screen.Width).Select(x => screen[x, y].Glyph)])))
        : "";

    public AmiCanvas()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
    }

    /// <summary>
    /// Claiming every key keeps arrows, Tab and similar keys for the canvas instead of letting them
    /// move focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;
}
