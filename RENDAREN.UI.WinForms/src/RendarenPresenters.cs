using System.Reflection;
using TextForms.Presenters;
using TextForms.Terminal;

namespace RENDAREN.UI.WinForms;

/// <summary>Shows a GDI+-painted control in the terminal: its own paint, two pixels per cell in half blocks.</summary>
public class RendarenPaintPresenter<TControl> : ControlPresenter where TControl : Control
{
    private static readonly MethodInfo PaintBackground = typeof(Control).GetMethod("OnPaintBackground", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo PaintContent = typeof(Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic)!;

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var style = context.StyleOf(control);
        canvas.Fill(' ', style);
        var size = control.ClientSize;
        if (size.Width <= 0 || size.Height <= 0 || canvas.Size.Width <= 0 || canvas.Size.Height <= 0) return;
        using var bitmap = new Bitmap(size.Width, size.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(control.BackColor.A == 255 ? control.BackColor : Color.Black);
            var args = new PaintEventArgs(graphics, new Rectangle(Point.Empty, size));
            PaintBackground.Invoke(control, [args]);
            PaintContent.Invoke(control, [args]);
        }
        TerminalColor Sample(int x, int y2)
        {
            var pixel = bitmap.GetPixel(Math.Min(size.Width - 1, (2 * x + 1) * size.Width / (2 * canvas.Size.Width)),
                Math.Min(size.Height - 1, (2 * y2 + 1) * size.Height / (4 * canvas.Size.Height)));
            return TerminalColor.Rgb(pixel.R, pixel.G, pixel.B);
        }
        for (var y = 0; y < canvas.Size.Height; y++)
            for (var x = 0; x < canvas.Size.Width; x++)
                canvas.Set(x, y, '▀', style with { Foreground = Sample(x, 2 * y), Background = Sample(x, 2 * y + 1) });
        if (context.IsFocused(control)) canvas.DrawBox(canvas.Bounds, context.Glyphs.GroupBorder, context.FocusStyleOf(control));
    }
}

/// <summary>The treemap as a list of its tiles, largest first; Enter activates the selected tile.</summary>
internal sealed class TreemapPresenter : RendarenItemsPresenter<RendarenTreemap>
{
    protected override IReadOnlyList<RendarenTerminalItem> Items(RendarenTreemap control)
    {
        var total = control.Items.Where(item => item.Weight > 0).Sum(item => item.Weight);
        return [.. RendarenTreemap.LayoutItems(control.Items, new RectangleF(0, 0, 1, 1)).Select((tile, index) =>
            new RendarenTerminalItem(tile.Item, tile.Item.Label, (tile.Item.Weight / total).ToString("P0"), Color: control.Palette.ChartColor(index)))];
    }

    protected override object? Selection(RendarenTreemap control) => control.SelectedItem;

    protected override void Select(RendarenTreemap control, RendarenTerminalItem item) => control.SelectedItem = (RendarenTreemapItem)item.Key;

    public override bool PreviewKey(Control control, Keys keyData)
    {
        if (!base.PreviewKey(control, keyData)) return false;
        if (keyData == Keys.Enter) ((RendarenTreemap)control).ActivateItem();
        return true;
    }
}
