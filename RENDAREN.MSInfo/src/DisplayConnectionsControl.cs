/*
 * Draws a display connection graph: each adapter is a box in a left column, and each of its
 * targets is a box to the right, joined to it by a horizontal line. Layout turns the current
 * snapshot into two lists of rectangles and is rerun on every snapshot update and resize.
 * Painting, clicks and tooltips all read those lists, not the snapshot. All text comes from
 * optional delegate properties, and blank lines are dropped. Selection is kept as a target id, so
 * it survives UpdateSnapshot, but the Snapshot setter clears it.
 */
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

/// <summary>The display connections graph: one row per adapter, its targets (connector → monitor) beside it; click selects.</summary>
public sealed class DisplayConnectionsControl : Control, IPaletteAware
{
    readonly ToolTip tip = new();
    DisplaySnapshot? snapshot;
    ThemePalette? palette;
    /// <summary>
    /// Laid-out target boxes in paint order; in a hit test, the first box that contains the point
    /// wins.
    /// </summary>
    List<(Rectangle Bounds, DisplayTarget Target)> targets = [];
    List<(Rectangle Bounds, DisplayAdapter Adapter)> adapters = [];
    /// <summary>
    /// Id of the clicked target, compared with each target's Id while painting, so the highlight
    /// follows a refreshed snapshot as long as the id is unchanged.
    /// </summary>
    string? selectedId;

    public DisplayConnectionsControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    public event EventHandler<DisplayTargetSelectedEventArgs>? TargetSelected;
    public string TitleText { get; set; } = "";
    public string EmptyText { get => emptyText; set { emptyText = value; Invalidate(); } }
    string emptyText = "";
    public string PrimaryText { get; set; } = "";
    public Func<DisplayAdapter, string>? AdapterText { get; set; }
    public Func<DisplayAdapter, string>? TemperatureText { get; set; }
    public Func<DisplayAdapter, string>? TelemetryText { get; set; }
    public Func<DisplayAdapter, string>? PcieText { get; set; }
    public Func<DisplayAdapter, string>? VideoMemoryText { get; set; }
    public Func<DisplayTarget, string>? ConnectorText { get; set; }
    public Func<DisplayTarget, string>? MonitorText { get; set; }
    public Func<DisplayTarget, string>? SignalText { get; set; }
    public Func<DisplayTarget, string>? DetailText { get; set; }
    public Func<DisplayTarget, string>? TargetBadgeText { get; set; }
    public Func<DisplayTarget, string>? TargetStatusText { get; set; }
    public Func<DisplayTarget, string>? LinkText { get; set; }
    public Func<DisplayTarget, string>? ToolTipText { get; set; }
    /// <summary>
    /// Covers the title area, the whole first adapter row and a margin: with a 15-pixel font at
    /// 100% scale, 90 + 30 + 16 = 136.
    /// </summary>
    public int FirstAdapterViewportHeight => RowHeight + Font.Height * 2 + this.LogicalToDeviceUnits(16);
    /// <summary>
    /// Room for six text lines per row.
    /// </summary>
    int RowHeight => Font.Height * 6;

    public DisplaySnapshot? Snapshot
    {
        get => snapshot;
        set { selectedId = null; UpdateSnapshot(value); }
    }

    /// <summary>Takes a refreshed snapshot and keeps the selected target.</summary>
    public void UpdateSnapshot(DisplaySnapshot? value) { snapshot = value; Layout(); Invalidate(); }

    public void ApplyPalette(ThemePalette value) { palette = value; BackColor = value.Surface; ForeColor = value.Text; Invalidate(); }

    new void Layout()
    {
        // With no snapshot both lists stay empty, which makes OnPaint show EmptyText instead of
        // boxes.
        targets = []; adapters = [];
        if (snapshot is null) return;
        // Rows start below two title lines. The adapter column is a third of the width but at
        // least 160 logical pixels. For example, at 900 px wide with gap 8 the column is 300, and
        // a target box starts at x 324 and is max(300, 900 - 300 - 32) = 568 wide, ending one gap
        // short of the edge.
        int gap = this.LogicalToDeviceUnits(8), y = gap + Font.Height * 2, width = Math.Max(ClientSize.Width / 3, this.LogicalToDeviceUnits(160));
        foreach (var adapter in snapshot.Adapters)
        {
            // Matching ignores case, and a target whose AdapterId matches no adapter is never laid
            // out or drawn.
            var own = snapshot.Targets.Where(t => string.Equals(t.AdapterId, adapter.Id, StringComparison.OrdinalIgnoreCase)).ToArray();
            adapters.Add((new Rectangle(gap, y, width, RowHeight), adapter));
            // An adapter takes one row per target and at least one row, so an adapter without
            // targets still gets its box.
            for (var i = 0; i < Math.Max(1, own.Length); i++)
            {
                if (i < own.Length) targets.Add((new Rectangle(width + 3 * gap, y, Math.Max(width, ClientSize.Width - width - 4 * gap), RowHeight), own[i]));
                y += RowHeight + gap;
            }
        }
    }

    /// <summary>
    /// Box widths depend on ClientSize, so they are recomputed here; ResizeRedraw handles the
    /// repaint.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); Layout(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var text = palette?.Text ?? ForeColor;
        const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(g, TitleText, Font, new Point(this.LogicalToDeviceUnits(8), this.LogicalToDeviceUnits(4)), text);
        if (adapters.Count == 0)
        {
            TextRenderer.DrawText(g, EmptyText, Font, ClientRectangle, palette?.Muted ?? SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        using var border = new Pen(palette?.Border ?? SystemColors.ControlDark);
        using var selected = new SolidBrush(palette?.Selection ?? SystemColors.Highlight);
        foreach (var (bounds, adapter) in adapters)
        {
            g.DrawRectangle(border, bounds);
            // Lines are the adapter name (or AdapterText), then memory, PCIe, temperature and
            // telemetry, skipping any delegate that is unset or returns empty.
            TextRenderer.DrawText(g, string.Join("\n", new[] { AdapterText?.Invoke(adapter) ?? adapter.Name, VideoMemoryText?.Invoke(adapter), PcieText?.Invoke(adapter),
                TemperatureText?.Invoke(adapter), TelemetryText?.Invoke(adapter) }.Where(s => !string.IsNullOrEmpty(s))), Font, bounds, text, flags);
        }
        foreach (var (bounds, target) in targets)
        {
            // The fill comes first so the border and text draw over the highlight.
            if (target.Id == selectedId) g.FillRectangle(selected, bounds);
            g.DrawRectangle(border, bounds);
            // Every laid-out target came from an adapter with the same id, so First always finds
            // one. The line runs from that adapter's right edge to the target's vertical middle.
            g.DrawLine(border, adapters.First(a => string.Equals(a.Adapter.Id, target.AdapterId, StringComparison.OrdinalIgnoreCase)).Bounds.Right, bounds.Top + bounds.Height / 2, bounds.Left, bounds.Top + bounds.Height / 2);
            // The first line joins the monitor name, the primary marker (only when IsPrimary is
            // true) and the badge. Whitespace-only lines are dropped, including a first line
            // reduced to a lone space.
            TextRenderer.DrawText(g, string.Join("\n", new[] {
                    (MonitorText?.Invoke(target) ?? target.MonitorName) + (target.IsPrimary == true ? " · " + PrimaryText : "") + " " + TargetBadgeText?.Invoke(target),
                    ConnectorText?.Invoke(target), SignalText?.Invoke(target), LinkText?.Invoke(target), TargetStatusText?.Invoke(target), DetailText?.Invoke(target) }
                .Where(s => !string.IsNullOrWhiteSpace(s))), Font, bounds, text, flags);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // With no hit, FirstOrDefault yields a default tuple whose Target is null, so a click on
        // empty space keeps the current selection.
        var hit = targets.FirstOrDefault(t => t.Bounds.Contains(e.Location)).Target;
        if (hit is null) return;
        selectedId = hit.Id;
        Invalidate();
        TargetSelected?.Invoke(this, new DisplayTargetSelectedEventArgs(hit));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var target = targets.FirstOrDefault(t => t.Bounds.Contains(e.Location)).Target;
        var text = target is null ? null : ToolTipText?.Invoke(target);
        // GetToolTip returns empty when nothing is set, so comparing against text ?? "" calls
        // SetToolTip only when the text changes, not on every mouse move.
        if (tip.GetToolTip(this) != (text ?? "")) tip.SetToolTip(this, text);
    }

    protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
}
