using System.Drawing.Drawing2D;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Bluetooth;

/// <summary>One mark per kind, readable at 20 pixels and by eye.</summary>
public static class BluetoothIcons
{
    /// <summary>A rounded blue tile with the white rune.</summary>
    public static Bitmap CreateIcon(int size)
    {
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.ScaleTransform(size / 64f, size / 64f);

        using (var brush = new LinearGradientBrush(new Rectangle(0, 0, 64, 64), Color.FromArgb(52, 152, 255), Color.FromArgb(0, 86, 196), 60f))
        using (var path = new GraphicsPath())
        {
            path.AddArc(2, 2, 20, 20, 180, 90);
            path.AddArc(42, 2, 20, 20, 270, 90);
            path.AddArc(42, 42, 20, 20, 0, 90);
            path.AddArc(2, 42, 20, 20, 90, 90);
            path.CloseFigure();
            graphics.FillPath(brush, path);
        }

        using var pen = new Pen(Color.White, 5) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        graphics.DrawLines(pen, Rune(new RectangleF(16, 8, 32, 48)));
        return bitmap;
    }

    /// <summary>The points of the rune, fitted into the given box.</summary>
    public static PointF[] Rune(RectangleF box)
    {
        float x = box.Left + box.Width * 0.18f, wide = box.Right - box.Width * 0.18f, mid = box.Left + box.Width / 2;
        float top = box.Top, bottom = box.Bottom;
        float inner1 = box.Top + box.Height * 0.27f, inner2 = box.Top + box.Height * 0.73f;
        return [new PointF(x, inner1), new PointF(wide, inner2), new PointF(mid, bottom), new PointF(mid, top),
                new PointF(wide, inner1), new PointF(x, inner2)];
    }

    /// <summary>
    /// Each kind once, plain and with every overlay, keyed by kind name followed by the mark.
    /// </summary>
    public static ImageList CreateList(ThemePalette palette)
    {
        var list = new ImageList { ImageSize = new Size(20, 20), ColorDepth = ColorDepth.Depth32Bit };

        foreach (var kind in Enum.GetNames<BluetoothCategory>().Append("Adapter").Append("Group"))
        {
            foreach (var key in new[] { "", "!", "?", "+" })
            {
                list.Images.Add(kind + key, Draw(kind, palette, key));
            }
        }

        return list;
    }

    /// <param name="kind">A category name, "Adapter" or "Group".</param>
    /// <param name="mark">"!" for a problem, "?" for a warning, anything else for a success overlay; "" for none.</param>
    /// <param name="color">Recolours the glyph, for whole-group marks.</param>
    public static Bitmap Draw(string kind, ThemePalette palette, string mark = "", Color? color = null)
    {
        var image = new Bitmap(20, 20);
        using var graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        DrawGlyph(graphics, kind, new RectangleF(0, 0, 20, 20), color ?? palette.Accent);

        if (mark.Length > 0)
        {
            using var backing = new SolidBrush(palette.Surface);
            graphics.FillEllipse(backing, 11, 11, 9, 9);
            using var brush = new SolidBrush(mark switch { "!" => palette.Danger, "?" => palette.Warning, _ => palette.Success });
            graphics.FillEllipse(brush, 12, 12, 7, 7);
        }

        return image;
    }

    public static void DrawGlyph(Graphics g, string kind, RectangleF box, Color color) =>
        DeviceIcons.Draw(g, SharedId(kind), box, color, Color.Transparent);

    /// <summary>
    /// The shared glyph for a Bluetooth kind, for the details column. The glyphs
    /// themselves are drawn once, in <see cref="DeviceIcons"/>, so this mapping is
    /// all the two panels have to agree on.
    /// </summary>
    public static string SharedId(string kind) => kind switch
    {
        "Headphones" => "headphones",
        "Headset" => "headset",
        "Speaker" or "Audio" => "speaker",
        "Keyboard" => "keyboard",
        "Mouse" => "mouse",
        "Gamepad" => "gamepad",
        "Phone" => "phone",
        "Computer" => "computer",
        "Display" => "display",
        "Watch" => "watch",
        "Tag" => "tag",
        "Sensor" => "sensor",
        "Health" => "health",
        "Imaging" => "printer",
        "Car" => "car",
        "Pen" => "pen",
        "Network" => "router",
        "Input" => "remote",
        "Group" => "group",
        _ => "bluetooth"
    };
}
