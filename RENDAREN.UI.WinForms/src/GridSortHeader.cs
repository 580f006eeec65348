namespace RENDAREN.UI.WinForms;

/// <summary>
/// Direction arrow at the right edge of the header. Pair with <see cref="GridSorting.Attach"/>:
/// the column's <c>SortGlyphDirection</c> is the grid's indicator, and built-in glyph drawing
/// is replaced.
/// </summary>
public static class GridSortHeader {
    /// <summary>
    /// CellPainting handler for sorted column headers. It lets the grid paint the background and
    /// borders, then draws the label and a triangle in the cell's text color. Other cells, and
    /// headers with no sort direction, keep the default painting.
    /// </summary>
    public static void Paint(object? sender, DataGridViewCellPaintingEventArgs e) {
        if (sender is not DataGridView view || e.RowIndex != -1 || e.ColumnIndex < 0) return;
        var direction = view.Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection;
        if (direction == SortOrder.None) return;
        // Leaving out ContentForeground drops both the grid's own text and its sort glyph, since
        // both are drawn below.
        e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ContentForeground);
        // The sizes scale with the grid's DPI, with fixed minimums. At 96 DPI the margin is 4 and
        // the glyph 10; at 144 DPI they are 6 and 15.
        var dpi = view.DeviceDpi / 96f;
        var margin = Math.Max(4, (int)(4 * dpi));
        var glyph = Math.Max(8, (int)(10 * dpi));
        var textBounds = Rectangle.Inflate(e.CellBounds, -margin, -2);
        var foreground = (e.State & DataGridViewElementStates.Selected) != 0
            ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor;
        // The arrow is drawn only if the cell is wider than glyph + 3 margins, which is 22 pixels
        // at 96 DPI; narrower cells show only the text.
        if (e.CellBounds.Width > glyph + margin * 3) {
            var center = e.CellBounds.Right - margin - glyph / 2;
            var middle = e.CellBounds.Top + e.CellBounds.Height / 2;
            var half = glyph / 2;
            // Ascending points up, with the apex above the middle; descending points down.
            var points = direction == SortOrder.Ascending
                ? new[] { new Point(center - half, middle + half / 2), new Point(center + half, middle + half / 2), new Point(center, middle - half) }
                : new[] { new Point(center - half, middle - half / 2), new Point(center + half, middle - half / 2), new Point(center, middle + half) };
            using var brush = new SolidBrush(foreground);
            e.Graphics.FillPolygon(brush, points);
            // Keeps the text clear of the arrow, so long header text ends in an ellipsis before
            // it.
            textBounds.Width = Math.Max(0, textBounds.Width - glyph - margin);
        }
        TextRenderer.DrawText(e.Graphics, Convert.ToString(e.FormattedValue) ?? "",
            e.CellStyle.Font ?? view.Font, textBounds, foreground, TextFormatFlags.VerticalCenter
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // Marks the cell as painted, so the grid does not draw over it.
        e.Handled = true;
    }
}
