/*
 * Draws images with upper-half blocks: each cell shows two pixels, the upper one as the foreground
 * and the lower one as the background colour. Sampled cells are kept per picture box (and per grid
 * cell) until the control is invalidated or the image, size or layout changes.
 */
using System.Runtime.CompilerServices;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>
/// With placeholders set, a box with no image is filled with '░' in the theme's disabled colour;
/// aspect is read on every paint and passed to sampling.
/// </summary>
internal sealed class PictureBoxPresenter(bool placeholders, Func<float> aspect) : ControlPresenter
{
    private sealed record Rendered(Image Image, Size Size, PictureBoxSizeMode Mode, TerminalColor Background, Cell[] Cells);

    /// <summary>
    /// Weakly keyed by owner control; the inner dictionary holds one rendering per key, which is
    /// the picture box itself or a caller's key within a grid.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Dictionary<object, Rendered>> s_cache = new();

    /// <summary>
    /// Drops every rendering of the owner, so the next paint samples the image again.
    /// </summary>
    public static void Invalidate(PictureBox picture) => s_cache.Remove(picture);

    public static void InvalidateGrid(DataGridView grid) => s_cache.Remove(grid);

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var picture = (PictureBox)control;
        CellStyle style = context.StyleOf(picture);
        // This fill stays visible wherever sampling found no opaque pixel.
        canvas.Fill(' ', style);
        if (picture.Image is { } image)
            PaintImage(picture, picture, image, canvas, picture.SizeMode, aspect(), context.Metrics.CellWidth, style.Background);
        else if (placeholders)
            canvas.Fill('░', style with { Foreground = context.Theme.DisabledText });
    }

    public static void PaintImage(object key, Control owner, Image image, Canvas canvas, PictureBoxSizeMode mode,
        float aspect, float cellWidth, TerminalColor background)
    {
        var cache = s_cache.GetOrCreateValue(owner);
        // The image is compared by reference, so the rendering is rebuilt only for another Image
        // object, canvas size, mode or background, or after Invalidate.
        if (!cache.TryGetValue(key, out var rendered) || rendered.Image != image || rendered.Size != canvas.Size
            || rendered.Mode != mode || rendered.Background != background)
            cache[key] = rendered = new(image, canvas.Size, mode, background, Sample(image, canvas.Size, mode, aspect, cellWidth, background));
        // Cells that Sample left default have the character '\0' and are skipped, leaving what the
        // canvas already holds.
        for (int y = 0; y < canvas.Size.Height; y++)
            for (int x = 0; x < canvas.Size.Width; x++)
                if (rendered.Cells[y * canvas.Size.Width + x] is { Character: not '\0' } cell) canvas.Set(x, y, cell.Character, cell.Style);
    }

    // Places the image in half-cell units (a column is 2 * aspect half-rows wide) and samples one pixel per half cell.
    private static Cell[] Sample(Image image, Size size, PictureBoxSizeMode mode, float aspect, float cellWidth, TerminalColor background)
    {
        var cells = new Cell[size.Width * size.Height];
        // An empty canvas or image gives all-default cells, which paint nothing.
        if (size.Width <= 0 || size.Height <= 0 || image.Width <= 0 || image.Height <= 0) return cells;
        // Positions are measured in column widths: a half cell is 1 / (2 * aspect) tall, so with
        // aspect 0.5 each half cell is 1 and a 10×5 canvas spans 10×10 units.
        float halfHeight = 1 / (2 * aspect);
        // StretchImage fills this whole area. Modes other than StretchImage and Zoom map cellWidth
        // image pixels to one unit on both axes. Only Zoom and CenterImage are centred; the others
        // start at the top left.
        float areaW = size.Width, areaH = size.Height * 2 * halfHeight;
        // Zoom keeps the image's proportions: a 20×40 image in a 10×10 area gets zoom min(0.5,
        // 0.25) = 0.25, so w is 5 and h is 10, placed at left 2.5, top 0.
        float zoom = Math.Min(areaW / image.Width, areaH / image.Height);
        (float w, float h) = mode switch
        {
            PictureBoxSizeMode.StretchImage => (areaW, areaH),
            PictureBoxSizeMode.Zoom => (image.Width * zoom, image.Height * zoom),
            _ => (image.Width / cellWidth, image.Height / cellWidth),
        };
        (float left, float top) = mode is PictureBoxSizeMode.Zoom or PictureBoxSizeMode.CenterImage ? ((areaW - w) / 2, (areaH - h) / 2) : (0f, 0f);
        // The Bitmap copy gives GetPixel access for any Image and is disposed when sampling ends.
        using var bitmap = new Bitmap(image);
        TerminalColor? Pixel(float x, float y)
        {
            int px = (int)((x - left) / w * image.Width), py = (int)((y - top) / h * image.Height);
            // Points outside the placed image, and pixels with alpha below 128, count as no
            // colour.
            if (px < 0 || py < 0 || px >= image.Width || py >= image.Height) return null;
            Color color = bitmap.GetPixel(px, py);
            return color.A < 128 ? null : TerminalColor.Rgb(color.R, color.G, color.B);
        }
        for (int row = 0; row < size.Height; row++)
            for (int column = 0; column < size.Width; column++)
            {
                // Each cell samples the centre of its upper half and of its lower half, in the
                // middle of its column.
                var upper = Pixel(column + 0.5f, (row * 2 + 0.5f) * halfHeight);
                var lower = Pixel(column + 0.5f, (row * 2 + 1.5f) * halfHeight);
                // With neither half coloured, the cell stays default and is not drawn.
                if (upper is null && lower is null) continue;
                // An upper colour uses '▀' over the lower colour or the background; a lower colour
                // alone uses '▄' on the background.
                cells[row * size.Width + column] = upper is { } upperColor
                    ? new('▀', new(upperColor, lower ?? background))
                    : new('▄', new(lower!.Value, background));
            }
        return cells;
    }
}
