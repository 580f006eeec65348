/*
 * Draws BLE observations on a polar plot around this computer and lets a click select one.
 * Distance sets the radius on a logarithmic scale, which gives near range more room. The angle is
 * derived from the address, so a device keeps its bearing across repaints. Painting and hit
 * testing both call Position, so they agree for the same Now, size and items. Setting
 * TerminalItems or Selected repaints.
 */
namespace RENDAREN.Bluetooth;

/// <summary>
/// The advertisers around this computer: each a dot at its estimated distance (rings at the near and medium
/// limits, 20 m at the edge), its angle fixed by its address, since a single radio cannot tell direction.
/// </summary>
public sealed class BleRadar : Control
{
    /// <summary>
    /// Distances beyond 20 m are clamped to the outer ring.
    /// </summary>
    const double Edge = 20;
    IReadOnlyList<BleObservation> items = [];
    BleObservation? selected;

    public BleRadar()
    {
        DoubleBuffered = true;
        BackColor = SystemColors.Window;
    }

    public event EventHandler? SelectedChanged;

    /// <summary>The moment the distances are read at: now for a live scan, the capture time for a file.</summary>
    public DateTime Now { get; set; } = DateTime.Now;

    public IEnumerable<BleObservation> TerminalItems
    {
        get => items;
        // The sequence is copied, so later changes to the source show only when it is set again.
        set { items = [.. value]; Invalidate(); }
    }

    public BleObservation? Selected
    {
        get => selected;
        set
        {
            // Compared by reference: setting the same object again neither repaints nor raises
            // SelectedChanged.
            if (ReferenceEquals(selected, value)) return;
            selected = value;
            Invalidate();
            SelectedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Where a device is drawn, or null when there is no signal to place it by.</summary>
    public PointF? Position(BleObservation item)
    {
        // Lost or distance-less devices are neither drawn nor clickable.
        if (item.IsLost(Now) || item.Distance(Now) is not { } distance) return null;
        // The fraction is log10(1+d)/log10(21): 1 m gives 0.301/1.322 ≈ 0.23 of Radius, 5 m gives
        // 0.778/1.322 ≈ 0.59, and 20 m or more gives 1.
        var radius = Radius * Math.Min(1, Math.Log10(1 + distance.Meters) / Math.Log10(1 + Edge));
        // The address is multiplied by 2654435761 and reduced modulo 360 to whole degrees; address
        // 1 gives 2654435761 % 360 = 241°.
        var angle = (item.Address * 2654435761UL % 360) * Math.PI / 180;
        return new PointF(Center.X + (float)(radius * Math.Cos(angle)), Center.Y + (float)(radius * Math.Sin(angle)));
    }

    PointF Center => new(ClientSize.Width / 2f, ClientSize.Height / 2f);

    /// <summary>
    /// Keeps a 24 px margin for labels, with at least 10 px of radius.
    /// </summary>
    float Radius => Math.Max(10, Math.Min(ClientSize.Width, ClientSize.Height) / 2f - 24);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var ring = new Pen(SystemColors.ControlDark) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
        using var text = new SolidBrush(SystemColors.GrayText);
        foreach (var meters in new[] { BleDistance.NearLimit, BleDistance.MediumLimit, Edge })
        {
            // Uses the same scale as Position, so the Edge ring lies exactly at Radius.
            var r = Radius * (float)(Math.Log10(1 + meters) / Math.Log10(1 + Edge));
            g.DrawEllipse(ring, Center.X - r, Center.Y - r, 2 * r, 2 * r);
            g.DrawString(BluetoothFindings.DistanceText(meters), Font, text, Center.X + 2, Center.Y - r);
        }
        using (var self = new SolidBrush(SystemColors.Highlight)) g.FillEllipse(self, Center.X - 5, Center.Y - 5, 10, 10);
        g.DrawString(Strings.Radar_ThisComputer, Font, text, Center.X + 8, Center.Y + 4);
        var placed = items.Select(item => (item, at: Position(item))).Where(p => p.at is not null).ToList();
        // With nothing placed, the text tells an empty list apart from devices that have no usable
        // signal.
        if (placed.Count == 0)
        {
            g.DrawString(items.Count == 0 ? Strings.Radar_Empty : Strings.Radar_Hint, Font, text, 8, 8);
        }
        foreach (var (item, at) in placed)
        {
            var p = at!.Value;
            // Selection takes precedence over paired (green); all others are blue.
            var color = ReferenceEquals(item, selected) ? SystemColors.Highlight : item.PairedName is not null ? Color.SeaGreen : Color.SteelBlue;
            using var brush = new SolidBrush(color);
            g.FillEllipse(brush, p.X - 6, p.Y - 6, 12, 12);
            using var label = new SolidBrush(ForeColor);
            g.DrawString(item.DisplayName ?? BleObservation.FormatAddress(item.Address), Font, label, p.X + 8, p.Y - 6);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Hits within 8 px on each axis of a dot; the first match in list order wins, and a click
        // on empty space clears the selection.
        Selected = items.Select(item => (item, at: Position(item)))
            .Where(p => p.at is { } at && Math.Abs(at.X - e.X) <= 8 && Math.Abs(at.Y - e.Y) <= 8)
            .Select(p => p.item).FirstOrDefault();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Positions depend on ClientSize, so any resize needs a repaint.
        Invalidate();
    }
}
