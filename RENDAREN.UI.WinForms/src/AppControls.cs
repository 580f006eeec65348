/*
 * Owner-drawn controls for the app chrome: an icon-only button, a navigation button, a plain icon
 * picture, a rounded surface panel and the workspace tab strip. The two buttons take their palette
 * from ThemeContext, else from the nearest theme host found by RendarenThemeHost.FindContext, else
 * the light palette; the panel skips ThemeContext. Line icons are drawn through LineIcons.Draw in
 * device-scaled squares. Both buttons repaint on mouse enter and leave, because their hover
 * highlight is worked out from the cursor position at paint time.
 */
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>A title-bar or view button that shows only a line icon; <see cref="Caption"/> names it.</summary>
public class IconButton : RendarenButton
{
    /// <summary>
    /// Logical size at 96 DPI; OnPaint scales it to device pixels, so 16 draws 24 pixels at 144
    /// DPI.
    /// </summary>
    private int iconSize = 16;
    /// <summary>
    /// Owned by this button and disposed with it in Dispose.
    /// </summary>
    private readonly ToolTip tip = new();

    public int IconSize
    {
        get => iconSize;
        set { iconSize = value; Invalidate(); }
    }

    /// <summary>
    /// Stored only as the accessible name and the tooltip text; the getter returns an empty string
    /// when no name is set.
    /// </summary>
    public string Caption
    {
        get => AccessibleName ?? "";
        set { AccessibleName = value; tip.SetToolTip(this, value); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = ThemeContext?.Current ?? RendarenThemeHost.FindContext(this)?.Current ?? ThemePalette.Light;
        // Hover is read from the live cursor position rather than tracked, so the enter and leave
        // invalidations below are what refresh it.
        var hot = ClientRectangle.Contains(PointToClient(Cursor.Position));
        // Hover fills with the selection colour only while enabled; otherwise an opaque parent
        // colour is reused so the button blends in, and a translucent or missing parent falls back
        // to the canvas colour.
        e.Graphics.Clear(hot && Enabled ? palette.Selection : Parent?.BackColor is { A: 255 } back ? back : palette.Canvas);
        // The icon is centred; its colour is muted when disabled, the accent when Accent is set,
        // and the text colour otherwise.
        var size = this.LogicalToDeviceUnits(iconSize);
        LineIcons.Draw(e.Graphics, Icon, new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size),
            !Enabled ? palette.Muted : Accent ? palette.Accent : palette.Text);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) tip.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>A navigation entry: icon (a line icon or one from <see cref="IconProvider"/>) and text, highlighted while selected.</summary>
public class NavigationButton : RendarenButton
{
    /// <summary>
    /// Called with the icon size in device pixels; a non-null image replaces the line icon.
    /// </summary>
    public Func<int, Image?>? IconProvider { get; set; }

    /// <summary>
    /// Read only in OnPaint; the setter does not invalidate, so a change shows at the next repaint.
    /// </summary>
    public bool Selected { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = ThemeContext?.Current ?? RendarenThemeHost.FindContext(this)?.Current ?? ThemePalette.Light;
        PaletteControls.PaintParentBackground(this, e.Graphics, palette.Canvas);
        var hot = ClientRectangle.Contains(PointToClient(Cursor.Position));
        // Selected and hovered entries both get the selection highlight; the Selected flag tells
        // the painter which of the two it is.
        if (Selected || hot)
            ThemePainter.Selection(e.Graphics, ClientRectangle, palette, BackColor.A == 255 ? BackColor : palette.Canvas, Selected, DeviceDpiScale);
        var size = this.LogicalToDeviceUnits(20);
        // The icon sits 14 logical units from the left and is centred vertically; at 96 DPI a
        // button 40 pixels high puts it at (14, 10, 20, 20).
        var icon = new RectangleF(this.LogicalToDeviceUnits(14), (Height - size) / 2f, size, size);
        if (IconProvider?.Invoke(size) is { } image) e.Graphics.DrawImage(image, icon);
        else LineIcons.Draw(e.Graphics, Icon, icon, Selected ? palette.Accent : palette.Text);
        // Text begins 10 logical units past the icon and stops 6 short of the right edge, on one
        // line with an ellipsis.
        var text = Rectangle.FromLTRB((int)icon.Right + this.LogicalToDeviceUnits(10), 0, Width - this.LogicalToDeviceUnits(6), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, text, Enabled ? palette.Text : palette.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }

    /// <summary>
    /// Device pixels per logical pixel, 1.5 at 144 DPI.
    /// </summary>
    private float DeviceDpiScale => this.DeviceDpi / 96f;

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
}

/// <summary>A line icon shown as a picture, in the control's text colour.</summary>
public class IconBox : Control
{
    private LineIcon icon;

    public IconBox() => SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);

    public LineIcon Icon
    {
        get => icon;
        set { icon = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Draws the largest centred square that fits, so a 40 by 24 box puts the icon at (8, 0,
        // 24, 24).
        var size = Math.Min(Width, Height);
        LineIcons.Draw(e.Graphics, icon, new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size), ForeColor);
    }
}

/// <summary>A rounded raised surface holding other controls (search field, action area).</summary>
public class SurfacePanel : Panel
{
    /// <summary>
    /// Redrawing on resize keeps the rounded outline matched to the current size.
    /// </summary>
    public SurfacePanel() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var palette = RendarenThemeHost.FindContext(this)?.Current ?? ThemePalette.Light;
        // The parent's background goes down first so the corners outside the rounded shape match
        // what lies behind.
        PaletteControls.PaintParentBackground(this, e.Graphics, palette.Canvas);
        // The half-pixel inset puts the one-pixel outline on pixel centres, and the right and
        // bottom edges land at Width - 1 and Height - 1, inside the control.
        var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // The palette radius is scaled up from 96 DPI, so 4 becomes 6 at 144 DPI.
        var radius = palette.CornerRadius * this.DeviceDpi / 96f;
        ThemePainter.Background(e.Graphics, bounds, radius, palette.TextBox?.Background, palette.Surface);
        ThemePainter.Outline(e.Graphics, bounds, radius, null, palette.Border, 1f);
    }
}

/// <summary>The App's workspace tab strip (home, dashboard and open tools).</summary>
public class WorkspaceTabs : RendarenTabControl
{
}
