using System.Drawing.Drawing2D;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

/// <summary>A rounded surface panel: background, border and corner radius tracked from
/// the active palette.</summary>
public class InfoCard : Panel, IPaletteAware
{
    /// <summary>Corner radius in DIP units (96 DPI reference).</summary>
    public int BorderRadius { get; set; } = 8;

    /// <summary>Frame stroke color; falls back to the background color when unset.</summary>
    public Color BorderColor { get; set; } = Color.Empty;

    public InfoCard()
    {
        DoubleBuffered = true;
        Padding = new Padding(16);
        ResizeRedraw = true;
    }

    public void ApplyPalette(ThemePalette palette)
    {
        BackColor = palette.Surface;
        ForeColor = palette.Text;
        BorderColor = palette.Border;
        BorderRadius = palette.CornerRadius;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clear to the parent's background so the corners outside the rounded path blend with it.
        e.Graphics.Clear(Parent?.BackColor ?? BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        if (Width < 4 || Height < 4)
        {
            return;
        }

        var inset = new Rectangle(1, 1, Width - 3, Height - 3);
        using var path = Rounded(inset, Math.Min(Math.Clamp(BorderRadius, 0, 64) * this.DeviceDpi / 48, Math.Min(inset.Width, inset.Height)));
        using (var fill = new SolidBrush(BackColor))
        {
            e.Graphics.FillPath(fill, path);
        }

        using var pen = new Pen(BorderColor.IsEmpty ? BackColor : BorderColor);
        e.Graphics.DrawPath(pen, path);
    }

    private static GraphicsPath Rounded(Rectangle r, int d)
    {
        var path = new GraphicsPath();
        if (d == 0)
        {
            path.AddRectangle(r);
            return path;
        }

        path.AddArc(r.Left, r.Top, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Top, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.Left, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }
}
