namespace RENDAREN.Usb;

/// <summary>
/// The USB tree drawn as boxes: one column per level (controller, root hub, hubs, devices), a line from
/// each port to what hangs off it, problems framed red and notices orange. A click selects a box.
/// </summary>
public sealed class UsbDiagram : ScrollableControl
{
    const int BoxWidth = 230, BoxHeight = 44, ColumnGap = 36, RowGap = 8, Margin0 = 12;
    readonly List<(UsbNode Node, Rectangle Box)> boxes = [];
    IReadOnlyList<UsbNode> roots = Array.Empty<UsbNode>();
    bool showFreePorts;
    UsbNode? selected;

    public UsbDiagram()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AutoScroll = true;
        BackColor = SystemColors.Window;
    }

    public event EventHandler? SelectionChanged;

    public IReadOnlyList<UsbNode> Roots
    {
        get => roots;
        set { roots = value; Relayout(); }
    }

    public bool ShowFreePorts
    {
        get => showFreePorts;
        set { showFreePorts = value; Relayout(); }
    }

    public UsbNode? Selected
    {
        get => selected;
        set
        {
            if (ReferenceEquals(selected, value)) return;
            selected = value;
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public IEnumerable<UsbNode> TerminalRoots => roots;

    public bool TerminalShowFreePorts => showFreePorts;

    public void SelectTerminalNode(UsbNode node) => Selected = node;

    /// <summary>The boxes in drawing order; a node's box sits one column right of its parent's.</summary>
    internal IReadOnlyList<(UsbNode Node, Rectangle Box)> Boxes => boxes;

    void Relayout()
    {
        boxes.Clear();
        var row = 0;
        foreach (var root in roots) Place(root, 0, ref row);
        AutoScrollMinSize = boxes.Count == 0 ? Size.Empty
            : new Size(boxes.Max(b => b.Box.Right) + Margin0, boxes.Max(b => b.Box.Bottom) + Margin0);
        Invalidate();
    }

    void Place(UsbNode node, int depth, ref int row)
    {
        if (node.Kind == UsbNodeKind.Function || (!showFreePorts && node.Kind == UsbNodeKind.FreePort)) return;
        boxes.Add((node, new Rectangle(Margin0 + depth * (BoxWidth + ColumnGap), Margin0 + row * (BoxHeight + RowGap), BoxWidth, BoxHeight)));
        var before = row;
        foreach (var child in node.Children) Place(child, depth + 1, ref row);
        if (row == before) row++;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (boxes.Count == 0)
        {
            TextRenderer.DrawText(g, Strings.Diagram_NoPorts, Font, new Point(Margin0, Margin0), SystemColors.GrayText);
            return;
        }
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        var where = boxes.ToDictionary(b => b.Node, b => b.Box, ReferenceEqualityComparer.Instance);
        using var line = new Pen(SystemColors.ControlDark);
        foreach (var (node, box) in boxes)
        {
            if (node.Parent is { } parent && where.TryGetValue(parent, out var from))
            {
                var midX = from.Right + ColumnGap / 2;
                g.DrawLines(line, new[] { new Point(from.Right, from.Top + BoxHeight / 2), new Point(midX, from.Top + BoxHeight / 2),
                    new Point(midX, box.Top + BoxHeight / 2), new Point(box.Left, box.Top + BoxHeight / 2) });
            }
        }
        using var bold = new Font(Font, FontStyle.Bold);
        foreach (var (node, box) in boxes)
        {
            var findings = UsbFindings.For(node);
            var frame = findings.Any(f => f.Level == FindingLevel.Problem) ? Color.Firebrick
                : findings.Any(f => f.Level == FindingLevel.Notice) ? Color.DarkOrange : SystemColors.ControlDark;
            var free = node.Kind == UsbNodeKind.FreePort;
            using (var fill = new SolidBrush(ReferenceEquals(node, selected) ? SystemColors.Highlight : free ? SystemColors.Control : SystemColors.Window))
                g.FillRectangle(fill, box);
            using (var pen = new Pen(frame, frame == SystemColors.ControlDark ? 1 : 2)) g.DrawRectangle(pen, box);
            var ink = ReferenceEquals(node, selected) ? SystemColors.HighlightText : free ? SystemColors.GrayText : SystemColors.WindowText;
            if (!free) DeviceIcons.Draw(g, DeviceIcons.KindOf(node), new Rectangle(box.Left + 6, box.Top + 10, 24, 24), ink, Color.Transparent);
            var title = free ? string.Format(Strings.Port_NumberFree, node.Port) : node.Name;
            TextRenderer.DrawText(g, title, bold, new Rectangle(box.Left + 36, box.Top + 4, box.Width - 40, 18), ink, TextFormatFlags.EndEllipsis);
            var detail = string.Join(" · ", new[]
            {
                node.Port is { } port && !free ? $"Port {port}" : null,
                node.Speed != UsbSpeed.Unknown ? UsbFindings.SpeedText(node.Speed) : null,
            }.Concat(UsbFindings.Badges(node, node.PortSupportsUsb3).Select(b => b.Text)).Where(t => !string.IsNullOrEmpty(t)));
            TextRenderer.DrawText(g, detail, Font, new Rectangle(box.Left + 36, box.Top + 22, box.Width - 40, 18), ink, TextFormatFlags.EndEllipsis);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var point = new Point(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
        if (boxes.FirstOrDefault(b => b.Box.Contains(point)) is { Node: { } node }) Selected = node;
    }
}
