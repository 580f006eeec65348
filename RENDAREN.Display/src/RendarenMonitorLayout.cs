/*
 * Draws monitor tiles scaled so that the union of all monitor bounds fits inside a 24-pixel
 * margin, and turns mouse input into selection, move and edit events. SetMonitors replaces the
 * tiles and keeps a valid selection. A press selects a tile and, unless ReadOnly, starts a drag
 * that only offsets the drawing. The release converts the pixel offset back to desktop units,
 * snaps the result against the other monitors and raises MonitorMoved, but does not change the
 * tiles itself. RendarenMonitorIdentifier is a borderless topmost form that shows a label near one
 * monitor's corner.
 */
using System.Drawing.Drawing2D;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>One monitor in a <see cref="RendarenMonitorLayout"/>: its desktop bounds and the texts on it.</summary>
public sealed record RendarenMonitorTile(string Id, string Label, Rectangle Bounds, string Detail, bool Primary, bool Changed);

public sealed class MonitorMovedEventArgs(Point position) : EventArgs
{
    /// <summary>The new desktop position of the selected monitor.</summary>
    public Point Position { get; } = position;
}

/// <summary>
/// The monitor arrangement, drawn to scale: a click selects a monitor, a drag moves it (a dropped
/// monitor snaps against the nearest other one so that they touch), a double-click asks to edit it.
/// </summary>
public class RendarenMonitorLayout : Control, IPaletteAware
{
    /// <summary>
    /// Tiles are kept in the order given. The selected tile is drawn last and wins hit tests.
    /// </summary>
    RendarenMonitorTile[] tiles = [];
    string? selected;
    ThemePalette palette = ThemePalette.Light;
    /// <summary>
    /// This is non-null only between a left-button press on a tile and the release. dragOffset is
    /// the pixel movement since that press.
    /// </summary>
    Point? dragStart;
    Point dragOffset;

    public RendarenMonitorLayout()
    {
        // Double-buffered user painting avoids flicker while dragging. ResizeRedraw repaints so
        // the scale follows the size, and Selectable lets Focus succeed.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
    }

    public event EventHandler? SelectedMonitorChanged;
    public event EventHandler<MonitorMovedEventArgs>? MonitorMoved;
    public event EventHandler? EditRequested;

    public bool ReadOnly { get; set; }

    public string? SelectedMonitorId
    {
        get => selected;
        set
        {
            // Assigning the current id raises nothing, so handlers may set it again without
            // looping.
            if (selected == value) return;
            selected = value;
            Invalidate();
            SelectedMonitorChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetMonitors(IEnumerable<RendarenMonitorTile> monitors)
    {
        tiles = monitors.ToArray();
        Invalidate();
        // The selection is kept if its id is still present. Otherwise it moves to the primary
        // tile, then the first tile, and becomes null for an empty list. The setter raises
        // SelectedMonitorChanged when the id changes.
        if (tiles.All(t => t.Id != selected)) SelectedMonitorId = (tiles.FirstOrDefault(t => t.Primary) ?? tiles.FirstOrDefault())?.Id;
    }

    public void ApplyPalette(ThemePalette value)
    {
        palette = value; BackColor = value.Surface; ForeColor = value.Text; Invalidate();
    }

    // Desktop to control coordinates: the union of all monitors, scaled to fit with a margin.
    (float Scale, PointF Offset) Transform()
    {
        // With no tiles, the transform is identity.
        if (tiles.Length == 0) return (1, PointF.Empty);
        var all = tiles.Select(t => t.Bounds).Aggregate(Rectangle.Union);
        // For example, two 1920×1080 monitors side by side form a 3840×1080 union. In a 1000×760
        // control the scale is min(952/3840, 712/1080) ≈ 0.248. Max(1, …) keeps a zero-size union
        // from dividing by zero.
        float margin = 24, scale = Math.Min((Width - 2 * margin) / Math.Max(1f, all.Width), (Height - 2 * margin) / Math.Max(1f, all.Height));
        // This floor keeps the scale positive when the control is smaller than its margins,
        // because OnMouseUp divides by it.
        scale = Math.Max(0.001f, scale);
        // Subtracting all.X * scale maps the union's left edge onto the margin, even when it is
        // negative for monitors left of the origin. In the example above, the 268-pixel-high
        // drawing is centred at y ≈ 246.
        return (scale, new(margin + (Width - 2 * margin - all.Width * scale) / 2 - all.X * scale, margin + (Height - 2 * margin - all.Height * scale) / 2 - all.Y * scale));
    }

    /// <summary>
    /// The transform is recomputed on every call, so it always follows the current size.
    /// </summary>
    RectangleF ToControl(Rectangle bounds)
    {
        var (scale, offset) = Transform();
        return new(offset.X + bounds.X * scale, offset.Y + bounds.Y * scale, bounds.Width * scale, bounds.Height * scale);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (tiles.Length == 0)
        {
            // An empty layout shows the control's Text in the centre instead of tiles.
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, palette.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        // The label font is bold and 2.2 times the control font, and it is disposed after this
        // paint.
        using var labelFont = new Font(Font.FontFamily, Font.Size * 2.2f, FontStyle.Bold);
        // Ordering by a bool puts false first and keeps the order stable otherwise, so the
        // selected tile is painted last, on top.
        foreach (var tile in tiles.OrderBy(t => t.Id == selected))
        {
            var box = ToControl(tile.Bounds);
            // Only the selected tile follows the drag.
            if (tile.Id == selected && dragStart is not null) box.Offset(dragOffset.X, dragOffset.Y);
            box.Inflate(-2, -2);
            var isSelected = tile.Id == selected;
            // The corner radius is capped at a quarter of the tile height. The selected tile gets
            // a 2.5-pixel accent outline, a changed unselected tile a dashed warning outline, and
            // any other tile a solid border.
            using (var path = ThemePainter.RoundedPath(box, Math.Min(palette.CornerRadius, box.Height / 4)))
            using (var fill = new SolidBrush(isSelected ? palette.Selection : palette.Raised))
            using (var pen = new Pen(isSelected ? palette.Accent : tile.Changed ? palette.Warning : palette.Border, isSelected ? 2.5f : 1.5f) { DashStyle = tile.Changed && !isSelected ? DashStyle.Dash : DashStyle.Solid })
            {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }
            var rect = Rectangle.Round(box);
            // The label sits at the bottom of the upper half. The detail fills the lower half,
            // inset 4 pixels.
            var top = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height / 2);
            var bottom = new Rectangle(rect.X + 4, rect.Y + rect.Height / 2, rect.Width - 8, rect.Height / 2 - 4);
            TextRenderer.DrawText(g, tile.Label + (tile.Primary ? " ★" : ""), labelFont, top, palette.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, tile.Detail, Font, bottom, palette.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Over an overlap, the selected tile is picked first, otherwise the last tile in list order,
    /// which is the unselected tile drawn on top.
    /// </summary>
    RendarenMonitorTile? HitTest(Point point) => tiles.LastOrDefault(t => ToControl(t.Bounds).Contains(point) && t.Id == selected) ?? tiles.LastOrDefault(t => ToControl(t.Bounds).Contains(point));

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken even when the click misses every tile.
        Focus();
        if (HitTest(e.Location) is not { } tile) return;
        SelectedMonitorId = tile.Id;
        // Only the left button on an editable layout starts a drag. Other buttons just select.
        if (e.Button == MouseButtons.Left && !ReadOnly) { dragStart = e.Location; dragOffset = Point.Empty; }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragStart is not { } start) return;
        dragOffset = new(e.X - start.X, e.Y - start.Y);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (dragStart is null) return;
        dragStart = null;
        var offset = dragOffset;
        dragOffset = Point.Empty;
        Invalidate();
        // A click without movement raises no move.
        if (offset == Point.Empty || tiles.FirstOrDefault(t => t.Id == selected) is not { } tile) return;
        var scale = Transform().Scale;
        var moved = tile.Bounds;
        // For example, at scale 0.25 a 40-pixel drag to the right moves the monitor 160 desktop
        // pixels.
        moved.Offset((int)Math.Round(offset.X / scale), (int)Math.Round(offset.Y / scale));
        // The tiles are not updated here. After the Invalidate above, the tile shows at its old
        // place until a handler calls SetMonitors.
        MonitorMoved?.Invoke(this, new(Snap(moved, tiles.Where(t => t.Id != tile.Id).Select(t => t.Bounds))));
    }

    protected override void OnDoubleClick(EventArgs e)
    {
        base.OnDoubleClick(e);
        // EditRequested is raised only while a monitor is selected.
        if (selected is not null) EditRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The position nearest to <paramref name="moved"/> at which it touches one of <paramref name="others"/> along an edge.</summary>
    static Point Snap(Rectangle moved, IEnumerable<Rectangle> others)
    {
        static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        // Each other monitor gives four candidates: flush left, right, above and below it. The
        // cross coordinate is clamped so that the edges overlap by at least one pixel. Example: a
        // 1920×1080 monitor dropped at (1900, 50) beside one at (0, 0, 1920, 1080) gets the
        // right-hand candidate (1920, 50), at squared distance 400.
        var candidates = others.SelectMany(o => new[]
        {
            new Point(o.Left - moved.Width, Clamp(moved.Y, o.Top - moved.Height + 1, o.Bottom - 1)),
            new Point(o.Right, Clamp(moved.Y, o.Top - moved.Height + 1, o.Bottom - 1)),
            new Point(Clamp(moved.X, o.Left - moved.Width + 1, o.Right - 1), o.Top - moved.Height),
            new Point(Clamp(moved.X, o.Left - moved.Width + 1, o.Right - 1), o.Bottom),
        });
        // With no other monitors the dropped position is returned unchanged. Long arithmetic keeps
        // the squared distances from overflowing, and ties go to the earliest candidate.
        return candidates.DefaultIfEmpty(moved.Location)
            .OrderBy(p => (long)(p.X - moved.X) * (p.X - moved.X) + (long)(p.Y - moved.Y) * (p.Y - moved.Y)).First();
    }
}

/// <summary>A large number shown for a few seconds on a monitor, so the user can tell the monitors apart.</summary>
public sealed class RendarenMonitorIdentifier : Form, IPaletteAware
{
    /// <summary>
    /// UseMnemonic is off, so an ampersand in the text is shown literally.
    /// </summary>
    readonly Label number = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };

    public RendarenMonitorIdentifier()
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
        number.Font = new Font("Segoe UI Semibold", 72F);
        Controls.Add(number);
    }

    public void ShowOnMonitor(IWin32Window? owner, Rectangle monitor, string text, ThemePalette palette)
    {
        number.Text = text; Text = text;
        // The form sits 48 pixels in from the monitor's top-left corner and is at most 200×200,
        // never larger than the monitor.
        Bounds = new Rectangle(monitor.X + 48, monitor.Y + 48, Math.Min(200, monitor.Width), Math.Min(200, monitor.Height));
        ApplyPalette(palette);
        if (owner is null) Show(); else Show(owner);
    }

    public void ApplyPalette(ThemePalette palette)
    {
        // The text is the canvas colour on dark palettes and white otherwise, on an accent
        // background.
        BackColor = palette.Accent; number.ForeColor = palette.IsDark ? palette.Canvas : Color.White;
    }
}
