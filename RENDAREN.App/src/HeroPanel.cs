/*
 * Paints a rounded header panel whose right side shows either a brand logo supplied as PNG bytes
 * or, without one, the Windows default wallpaper faded in from the middle. Colours, corner radius
 * and classic mode come from SuitePalette for this control. Classic rendering only clears to the
 * back colour. Both images are private bitmap copies that the panel owns and disposes with itself.
 */
using System.IO;
using System.Drawing.Drawing2D;

namespace RENDAREN.App;

public class HeroPanel : Panel, RENDAREN.UI.WinForms.IPaletteAware
{
    private Image? wallpaper;
    private Image? brandLogo;
    public void ApplyPalette(RENDAREN.Theming.ThemePalette palette) => SuitePalette.Apply(this, palette);
    public HeroPanel() { DoubleBuffered = true; ResizeRedraw = true; }
    public bool HasBrandLogo => brandLogo is not null;
    public byte[]? BrandLogoPng
    {
        set
        {
            Image? image = null;
            // The decoded image is copied into a new Bitmap so the stream can be closed; an image
            // from Image.FromStream needs its stream kept open.
            if (value is { Length: > 0 }) try { using MemoryStream stream = new(value, false); using Image decoded = Image.FromStream(stream); image = new Bitmap(decoded); } catch (Exception exception) when (exception is IOException or ArgumentException or OutOfMemoryException) {
                    // The logo is optional; malformed or inaccessible artwork must not make the startup screen unavailable.
                }
            // A null or empty value, or an unreadable one, clears the logo after disposing the
            // previous one.
            brandLogo?.Dispose();
            brandLogo = image;
            Invalidate();
        }
    }

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        string windowsBackground = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Web", "Wallpaper", "Windows", "img0.jpg");
        // The wallpaper is loaded at most once. If the file is missing or fails to load, the field
        // stays null and painting skips that branch.
        if (wallpaper is null && File.Exists(windowsBackground))
            try { using Image decoded = Image.FromFile(windowsBackground); wallpaper = new Bitmap(decoded); } catch (Exception exception) when (exception is IOException or ArgumentException or OutOfMemoryException) {
            }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (SuitePalette.For(this).ClassicRendering)
        {
            e.Graphics.Clear(BackColor); return;
        }
        bool dark = SuitePalette.For(this).IsDark;
        Color start = BackColor, end = ControlPaint.Light(BackColor, dark ? .08f : .24f);
        Rectangle bounds = ClientRectangle;
        bool usesPhotographicBackground = FindForm() is MainForm { HasBrandBackground: true };
        // The rounded fill is left out only when the back colour is fully transparent and the main
        // form draws its own brand background.
        bool transparentHeader = BackColor.A == 0 && usesPhotographicBackground;
        RENDAREN.UI.WinForms.PaletteControls.PaintParentBackground(this, e.Graphics, Parent?.BackColor ?? BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath shell = RENDAREN.UI.WinForms.ThemePainter.RoundedPath(new(0, 0, Width, Height), SuitePalette.For(this).CornerRadius * this.DeviceDpi / 96f);
        using (SolidBrush fill = new(start)) if (!transparentHeader) e.Graphics.FillPath(fill, shell);
        // Clipping to the rounded shape trims both images to the corners; Restore at the end
        // removes the clip.
        GraphicsState state = e.Graphics.Save();
        e.Graphics.SetClip(shell);
        if (brandLogo is not null)
        {
            RectangleF available = new(Width * .57f, Height * .12f, Width * .38f, Height * .76f);
            // Aspect ratio is kept: in a 1000×200 panel the box is 380×152, so a 400×100 logo
            // scales by 0.95 to 380×95 and is centred 28.5 pixels lower.
            float scale = Math.Min(available.Width / brandLogo.Width, available.Height / brandLogo.Height);
            RectangleF target = new(available.X + (available.Width - brandLogo.Width * scale) / 2, available.Y + (available.Height - brandLogo.Height * scale) / 2, brandLogo.Width * scale, brandLogo.Height * scale);
            e.Graphics.DrawImage(brandLogo, target);
        }
        else if (wallpaper is not null && !usesPhotographicBackground)
        {
            int imageX = Width / 2;
            // The wallpaper is stretched past the right edge and to twice the height, then cropped
            // by the clip.
            e.Graphics.DrawImage(wallpaper, new Rectangle(imageX, -Height / 2, Width - imageX + 60, Height * 2));
            using LinearGradientBrush fade = new(new Rectangle(imageX - 10, 0, 160, Height), start, Color.FromArgb(0, start), 0f);
            fade.WrapMode = WrapMode.TileFlipX;
            e.Graphics.FillRectangle(fade, imageX - 10, 0, 160, Height);
        }
        e.Graphics.Restore(state);
    }


    protected override void Dispose(bool disposing)
    {
        if (disposing) { wallpaper?.Dispose(); brandLogo?.Dispose(); }
        base.Dispose(disposing);
    }
}
