using System.Drawing;

namespace TextForms.Terminal;

/// <summary>A rectangular grid of cells; reads outside the grid give blank cells, writes are ignored.</summary>
public sealed class ScreenBuffer(int width, int height)
{
    private Cell[] _cells = Blank(width, height);

    /// <summary>Gets the column count.</summary>
    public int Width { get; private set; } = width;
    /// <summary>Gets the row count.</summary>
    public int Height { get; private set; } = height;
    /// <summary>Gets the size in cells.</summary>
    public Size Size => new(Width, Height);

    /// <summary>Gets the cell at a position.</summary>
    public Cell this[int x, int y] => Contains(x, y) ? _cells[y * Width + x] : Cell.Blank;

    /// <summary>Sets the cell at a position.</summary>
    public void Set(int x, int y, Cell cell)
    {
        if (Contains(x, y)) _cells[y * Width + x] = cell;
    }

    /// <summary>Resizes the buffer, keeping the overlapping cells.</summary>
    public void Resize(int width, int height)
    {
        if (width == Width && height == Height) return;
        var cells = Blank(width, height);
        for (int y = 0; y < Math.Min(height, Height); y++)
            Array.Copy(_cells, y * Width, cells, y * width, Math.Min(width, Width));
        (_cells, Width, Height) = (cells, width, height);
    }

    private bool Contains(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    private static Cell[] Blank(int width, int height)
    {
        var cells = new Cell[Math.Max(width, 0) * Math.Max(height, 0)];
        for (int i = 0; i < cells.Length; i++) cells[i] = Cell.Blank;
        return cells;
    }
}
