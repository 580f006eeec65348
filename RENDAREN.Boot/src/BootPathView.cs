/*
 * Draws a boot path as a column of boxes joined by labelled arrows, with each branch drawn in a
 * second column that starts level with the step it leaves from. SetPath and ApplyPalette only
 * store state and repaint. All layout happens in OnPaint, which also records the clickable boxes
 * and sets the scroll extent from the height it reached. Clicks are mapped back through the scroll
 * offset to those boxes and reported by entry id.
 */
namespace RENDAREN.Boot;

using RENDAREN.Theming;

/// <summary>
/// The boot path drawn top to bottom: each step a box with its title and details, the decision that leads to it on
/// the arrow above, and the branches beside the step they leave from. A click on a box selects its entry.
/// </summary>
public sealed class BootPathView : ScrollableControl
{
    private BootPath? path;
    private ImageList? images;
    private string? selected;
    private ThemePalette palette = ThemeResolver.LoadActive().WithBaseColors();
    /// <summary>
    /// Boxes that carry an entry id, in content coordinates, rebuilt on every paint.
    /// </summary>
    private readonly List<(Rectangle Bounds, string Id)> hits = [];

    public event Action<string>? NodeClicked;

    public string? Selected
    {
        get => selected;
        set { selected = value; Invalidate(); }
    }

    public BootPathView()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    public void SetPath(BootPath value, ImageList? imageList)
    {
        (path, images) = (value, imageList);
        Invalidate();
    }

    public void ApplyPalette(ThemePalette value, ImageList? imageList)
    {
        (palette, images) = (value.WithBaseColors(), imageList);
        BackColor = palette.Surface;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        hits.Clear();
        if (path is null) return;
        var g = e.Graphics;
        // Drawing happens in content coordinates; AutoScrollPosition is negative once scrolled, so
        // this shifts the drawing up and to the left.
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        var line = (int)Font.GetHeight(g) + 2;
        // Column width is half the free width, kept between 240 and 420: an 800-pixel client gives
        // 370, and a 1000-pixel client gives 420.
        var width = Math.Max(240, Math.Min(420, (ClientSize.Width - 60) / 2));
        var y = 16;
        var bottom = 0;
        for (var i = 0; i < path.Steps.Count; i++)
        {
            var step = path.Steps[i];
            if (step.Edge is { } edge) y = Arrow(g, edge, 24, y, line);
            var top = y;
            y = Box(g, step.Node, 24, y, width, line);
            // Branches start at the top of their step and stack their own arrows and boxes, with 8
            // extra pixels after each box.
            var branchY = top;
            foreach (var branch in path.Branches.Where(b => b.From == i))
                foreach (var next in branch.Steps)
                {
                    if (next.Edge is { } branchEdge) branchY = Arrow(g, branchEdge, 48 + width, branchY, line);
                    branchY = Box(g, next.Node, 48 + width, branchY, width, line) + 8;
                }
            // Tracks the lowest branch so the scroll height also covers a branch column that runs
            // past the main column.
            bottom = Math.Max(bottom, branchY);
            y = Math.Max(y, 0);
        }
        // Two columns plus margins. The scroll size is set from inside paint, so it follows the
        // latest layout.
        AutoScrollMinSize = new Size(72 + 2 * width, Math.Max(y, bottom) + 16);
    }

    private int Arrow(Graphics g, PathEdge edge, int x, int y, int line)
    {
        var color = Level(edge.Level) ?? palette.Muted;
        using var pen = new Pen(color, 2) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor };
        // A decision alone takes one text line and a decision with a source takes two, plus 10
        // pixels of shaft.
        var height = line * (edge.Source is null ? 1 : 2) + 10;
        g.DrawLine(pen, x + 12, y, x + 12, y + height);
        using var brush = new SolidBrush(color);
        g.DrawString(edge.Decision, Font, brush, x + 24, y + 2);
        if (edge.Source is not null) g.DrawString(edge.Source, Font, brush, x + 24, y + 2 + line);
        return y + height + 4;
    }

    private int Box(Graphics g, PathNode node, int x, int y, int width, int line)
    {
        var details = node.Details ?? [];
        var options = node.Options ?? [];
        // Height is the title plus one line per detail and option; a node with two details and one
        // option is 10 pixels plus four lines.
        var bounds = new Rectangle(x, y, width, 10 + line * (1 + details.Count + options.Count));
        var chosen = node.EntryId is not null && BcdIds.Equal(node.EntryId, selected);
        using (var fill = new SolidBrush(chosen ? palette.Selection : palette.Raised))
            g.FillRectangle(fill, bounds);
        using (var outline = new Pen(Level(node.Level) ?? palette.Border, node.Level is null ? 1 : 2))
            g.DrawRectangle(outline, bounds);
        // Only boxes tied to an entry get an icon, looked up by the key KindKey gives. A key
        // missing from the image list yields null and draws nothing.
        var key = node.EntryId is null ? null : KindKey(node.Kind);
        if (key is not null && images?.Images[key] is { } image)
            g.DrawImage(image, bounds.Right - image.Width - 4, bounds.Y + 4);
        using var text = new SolidBrush(palette.Text);
        using var muted = new SolidBrush(palette.Muted);
        using var bold = new Font(Font, FontStyle.Bold);
        var at = bounds.Y + 5;
        g.DrawString(node.Title, bold, text, x + 8, at);
        foreach (var detail in details) g.DrawString(detail, Font, muted, x + 8, at += line);
        foreach (var option in options) g.DrawString((option.Chosen ? "▶ " : "   ") + option.Text, Font, option.Chosen ? text : muted, x + 8, at += line);
        if (node.EntryId is not null) hits.Add((bounds, node.EntryId));
        return bounds.Bottom + 4;
    }

    /// <summary>
    /// Maps node kinds to image keys named after store object kinds; Missing has no icon, and every
    /// unlisted kind uses the loader key.
    /// </summary>
    private static string? KindKey(PathNodeKind kind) => kind switch
    {
        PathNodeKind.BootFile or PathNodeKind.LoaderFile => "file",
        PathNodeKind.Firmware or PathNodeKind.FirmwareEntry => nameof(BcdObjectKind.FirmwareBootManager),
        PathNodeKind.BootManager => nameof(BcdObjectKind.BootManager),
        PathNodeKind.Resume => nameof(BcdObjectKind.Resume),
        PathNodeKind.RamdiskOptions => nameof(BcdObjectKind.DeviceOptions),
        PathNodeKind.Missing => null,
        _ => nameof(BcdObjectKind.OsLoader),
    };

    /// <summary>
    /// A null level gives null, so callers fall back to their neutral palette colors.
    /// </summary>
    private Color? Level(FindingLevel? level) => level switch
    {
        FindingLevel.Problem => palette.Danger,
        FindingLevel.Notice => palette.Warning,
        FindingLevel.Info => palette.Info,
        _ => null,
    };

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Undoes the scroll offset so the point matches the content-space rectangles stored in
        // hits.
        var point = new Point(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
        if (hits.FirstOrDefault(h => h.Bounds.Contains(point)).Id is { } id) NodeClicked?.Invoke(id);
    }
}
