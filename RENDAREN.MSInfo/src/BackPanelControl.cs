using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

public sealed class BackPanelPortSelectedEventArgs(BackPanelPort port) : EventArgs
{
    public BackPanelPort Port { get; } = port;
}

/// <summary>A schematic of the back-panel ports: one tile per port in rows, grouped by placement; click selects.</summary>
public sealed class BackPanelControl : Control, IPaletteAware
{
    readonly ToolTip tip = new();
    BackPanelSnapshot? snapshot;
    ThemePalette? palette;
    List<(Rectangle Bounds, BackPanelPort Port)> tiles = [];

    public BackPanelControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    public event EventHandler<BackPanelPortSelectedEventArgs>? PortSelected;
    public string TitleText { get; set; } = "";
    public string EmptyText { get => emptyText; set { emptyText = value; Invalidate(); } }
    string emptyText = "";
    public Func<BackPanelPort, string>? ToolTipText { get; set; }
    public BackPanelPort? SelectedPort { get; private set; }
    public int FirstShieldViewportHeight => this.LogicalToDeviceUnits(TileHeight * 2 + 3 * Gap) + Font.Height * 2;
    const int TileWidth = 96, TileHeight = 44, Gap = 8;

    public BackPanelSnapshot? Snapshot
    {
        get => snapshot;
        set { snapshot = value; SelectedPort = null; Layout(); Invalidate(); }
    }

    public void ApplyPalette(ThemePalette value) { palette = value; BackColor = value.Surface; ForeColor = value.Text; Invalidate(); }

    public static string TerminalDescription(BackPanelPort port) =>
        port.Kind + (port.ExternalReference.Length == 0 ? "" : " · " + port.ExternalReference) + " · " + port.Placement;

    public void SelectPort(string id)
    {
        var port = snapshot?.Ports.FirstOrDefault(p => p.Id == id);
        if (port is null) return;
        SelectedPort = port;
        Invalidate();
        PortSelected?.Invoke(this, new BackPanelPortSelectedEventArgs(port));
    }

    new void Layout()
    {
        tiles = [];
        if (snapshot is null) return;
        int w = this.LogicalToDeviceUnits(TileWidth), h = this.LogicalToDeviceUnits(TileHeight), gap = this.LogicalToDeviceUnits(Gap);
        int x = gap, y = gap + Font.Height * 2;
        foreach (var group in snapshot.Ports.GroupBy(p => p.Placement).OrderBy(g => g.Key))
        {
            foreach (var port in group)
            {
                if (x + w > Math.Max(ClientSize.Width, w + 2 * gap)) { x = gap; y += h + gap; }
                tiles.Add((new Rectangle(x, y, w, h), port));
                x += w + gap;
            }
            x = gap; y += h + gap;
        }
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Layout(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var text = palette?.Text ?? ForeColor;
        TextRenderer.DrawText(g, TitleText + (snapshot?.BoardLabel is { } board ? " · " + board : ""), Font, new Point(this.LogicalToDeviceUnits(Gap), this.LogicalToDeviceUnits(Gap) / 2), text);
        if (tiles.Count == 0)
        {
            TextRenderer.DrawText(g, EmptyText, Font, ClientRectangle, palette?.Muted ?? SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        using var border = new Pen(palette?.Border ?? SystemColors.ControlDark);
        using var selected = new SolidBrush(palette?.Selection ?? SystemColors.Highlight);
        foreach (var (bounds, port) in tiles)
        {
            if (ReferenceEquals(port, SelectedPort)) g.FillRectangle(selected, bounds);
            g.DrawRectangle(border, bounds);
            TextRenderer.DrawText(g, port.Kind + "\n" + port.Label, Font, bounds, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        foreach (var (bounds, port) in tiles)
            if (bounds.Contains(e.Location)) SelectPort(port.Id);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var port = tiles.FirstOrDefault(t => t.Bounds.Contains(e.Location)).Port;
        var text = port is null ? null : ToolTipText?.Invoke(port);
        if (tip.GetToolTip(this) != (text ?? "")) tip.SetToolTip(this, text);
    }

    protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
}
