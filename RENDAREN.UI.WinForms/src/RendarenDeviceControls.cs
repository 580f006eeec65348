/*
 * Draws three themed device pictures: a processor package, a monitor and a block map. Each keeps
 * the palette handed to ApplyPalette, uses it as its background and invalidates, so the next paint
 * picks up the new colours. Property setters also invalidate, so callers can set them in any order
 * and get one redraw. The block map stores one kind index per unit and groups runs of units into
 * grid cells that fit the control's size. A selection set through SelectTerminalRange raises
 * SelectionChanged, and ActivateBlock raises BlockActivated only while a range is selected.
 */
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>A drawing of a processor package: shape, contacts and the markings on its lid.</summary>
public class RendarenCpuPackage : Control, IPaletteAware
{
    /// <summary>
    /// Light is used until ApplyPalette supplies another palette.
    /// </summary>
    private ThemePalette palette = ThemePalette.Light;

    public RendarenCpuPackage()
    {
        // ResizeRedraw repaints the whole control on resize, because the drawing scales with the
        // client size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(360, 220);
        AccessibleRole = AccessibleRole.Graphic;
    }

    /// <summary>
    /// Each setter invalidates, so a change shows at the next paint without an explicit refresh.
    /// </summary>
    public CpuPackageShape Shape { get; set { field = value; Invalidate(); } }
    public CpuContactStyle ContactStyle { get; set { field = value; Invalidate(); } }
    public string Vendor { get; set { field = value ?? ""; Invalidate(); } } = "";
    public string ProductLine { get; set { field = value ?? ""; Invalidate(); } } = "";
    public string Markings { get; set { field = value ?? ""; Invalidate(); } } = "";
    public string Socket { get; set { field = value ?? ""; Invalidate(); } } = "";
    /// <summary>
    /// PackageDetail only updates the accessible description, so changing it does not trigger a
    /// repaint.
    /// </summary>
    public string PackageDetail { get; set { field = value ?? ""; AccessibleDescription = field; } } = "";
    public int NominalContacts { get; set { field = value; Invalidate(); } }
    /// <summary>The drawing shows a reference model of the socket rather than this processor.</summary>
    public bool ModelReference { get; set { field = value; Invalidate(); } }

    public void ApplyPalette(ThemePalette value)
    {
        palette = value;
        BackColor = value.Surface;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The painter receives the control itself and reads Shape, ContactStyle and the text
        // properties from it. At 12 pixels or less in either direction, only the base background
        // is painted.
        if (ClientSize.Width > 12 && ClientSize.Height > 12) CpuPackagePainter.Paint(e.Graphics, ClientRectangle, this, palette);
    }
}

/// <summary>A monitor showing the Windows edition, the device name and a detail line.</summary>
public class RendarenWindowsDisplay : Control, IPaletteAware
{
    private ThemePalette palette = ThemePalette.Light;

    public RendarenWindowsDisplay()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(320, 220);
        AccessibleRole = AccessibleRole.Graphic;
    }

    /// <summary>
    /// Null becomes empty, and the text filter in OnPaint then drops that line.
    /// </summary>
    public string DeviceName { get; set { field = value ?? ""; Invalidate(); } } = "";
    public string Detail { get; set { field = value ?? ""; Invalidate(); } } = "";

    public void ApplyPalette(ThemePalette value)
    {
        palette = value;
        BackColor = value.Surface;
        ForeColor = value.Text;
        Invalidate();
    }

    /// <summary>
    /// Text is the first line drawn on the screen, so a text change must repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var colors = palette.ResolveDevicePanel();
        // The screen fits both the width and the height, each less an 8 pixel margin. For example,
        // at 320×220 this is min(312, 212·16/11 = 308) = 308, giving a 308×173 screen.
        var width = Math.Min(ClientSize.Width - 8, (ClientSize.Height - 8) * 16 / 11);
        // Below 40 pixels only the background from base.OnPaint remains.
        if (width < 40) return;
        // The screen is 16:9, centred horizontally and 4 pixels from the top.
        var screen = new Rectangle((ClientSize.Width - width) / 2, 4, width, width * 9 / 16);
        ThemePainter.Background(g, screen, this.LogicalToDeviceUnits(6), null, colors.MetalDark);
        // The glass is the frame inset by 6 logical units on each side, which leaves a dark bezel.
        var glass = Rectangle.Inflate(screen, -this.LogicalToDeviceUnits(6), -this.LogicalToDeviceUnits(6));
        ThemePainter.Background(g, glass, this.LogicalToDeviceUnits(3), null, palette.Accent);
        // The stand is the middle fifth of the screen width and hangs below the frame.
        using (var stand = new SolidBrush(colors.MetalDark))
            g.FillRectangle(stand, screen.X + width * 2 / 5, screen.Bottom, width / 5, this.LogicalToDeviceUnits(10));
        // The logo is square and is capped at a third of the glass height or 48 logical units,
        // whichever is smaller.
        var logo = Math.Min(glass.Height / 3, this.LogicalToDeviceUnits(48));
        LineIcons.Draw(g, LineIcon.Windows, new RectangleF(glass.X + (glass.Width - logo) / 2f, glass.Y + this.LogicalToDeviceUnits(8), logo, logo), Color.White);
        // The text area starts 12 logical units below the top of the logo area and runs to the
        // bottom of the glass.
        var lines = new Rectangle(glass.X, glass.Y + logo + this.LogicalToDeviceUnits(12), glass.Width, glass.Bottom - glass.Y - logo - this.LogicalToDeviceUnits(12));
        // Empty lines are removed, so a missing device name leaves no blank gap between Text and
        // Detail.
        TextRenderer.DrawText(g, string.Join("\n", new[] { Text, DeviceName, Detail }.Where(line => line.Length > 0)), Font, lines, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>
/// A map of units (rows, sectors, pages) coloured by the kind of block each belongs to, with a legend and a selectable
/// block range; the terminal draws it through <see cref="BlockMapPresenter"/>.
/// </summary>
public class RendarenBlockMap : Control, IPaletteAware
{
    private ThemePalette palette = ThemePalette.Light;
    /// <summary>
    /// Known block kinds; each value in unitKinds indexes this list.
    /// </summary>
    private IReadOnlyList<RendarenBlockKind> kinds = [];
    /// <summary>
    /// One kind index per unit. SetUnits copies the caller's list into this array, so later changes
    /// to that list are not seen.
    /// </summary>
    private int[] unitKinds = [];

    public RendarenBlockMap()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.Diagram;
    }

    public event EventHandler? SelectionChanged, BlockActivated;

    public int Units => unitKinds.Length;
    public IReadOnlyList<RendarenBlockKind> Kinds => kinds;
    /// <summary>
    /// Built fresh on each read from the current palette, so a palette change also changes the
    /// returned colours.
    /// </summary>
    public IReadOnlyList<Color> KindColors => [.. kinds.Select(kind => ToneColor(kind.Tone))];
    /// <summary>
    /// Entry i counts the units whose kind index is i. It rescans all units for each kind.
    /// </summary>
    public IReadOnlyList<int> KindTotals => [.. kinds.Select((_, index) => unitKinds.Count(unit => unit == index))];
    /// <summary>
    /// Rises on every SetUnits, so readers can tell that the data was replaced.
    /// </summary>
    public int DataVersion { get; private set; }
    public RendarenBlockRange? SelectedRange { get; private set; }
    public int SelectedUnit => SelectedRange?.First ?? -1;

    /// <summary>Shows <paramref name="units"/>, each an index into <paramref name="blockKinds"/>.</summary>
    public void SetUnits(IReadOnlyList<RendarenBlockKind> blockKinds, IReadOnlyList<int> units)
    {
        kinds = blockKinds;
        unitKinds = [.. units];
        // An old selection would refer to units from the previous data, so it is dropped.
        SelectedRange = null;
        DataVersion++;
        Invalidate();
    }

    /// <summary>The kind each of at most <paramref name="count"/> cells shows: the commonest kind among its units.</summary>
    public int[] AggregateCells(int count)
    {
        var cells = new int[Math.Max(0, Math.Min(count, Units))];
        for (var cell = 0; cell < cells.Length; cell++)
        {
            // Cells split the units evenly by integer division. For example, 10 units in 4 cells
            // give the spans 0–2, 2–5, 5–7 and 7–10.
            var first = (int)((long)cell * Units / cells.Length);
            var end = (int)((long)(cell + 1) * Units / cells.Length);
            // OrderByDescending is stable, so a tie goes to the kind whose first unit comes
            // earliest in the span.
            cells[cell] = unitKinds.Skip(first).Take(end - first).GroupBy(kind => kind).OrderByDescending(group => group.Count()).First().Key;
        }
        return cells;
    }

    public void SelectTerminalRange(RendarenBlockRange range)
    {
        SelectedRange = range;
        // The description names the kind of the range's first unit and shows End as inclusive (End
        // − 1). It is null when the range starts past the last unit.
        AccessibleDescription = range.First < Units ? $"{kinds[unitKinds[range.First]].Label}: {range.First}–{range.End - 1}" : null;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    public void ActivateBlock()
    {
        // Activation is ignored until a range has been selected.
        if (SelectedRange is not null) BlockActivated?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyPalette(ThemePalette value)
    {
        palette = value;
        BackColor = value.Surface;
        ForeColor = value.Text;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Cells are 10 logical units square and are drawn 2 pixels smaller to leave a 1 pixel
        // gutter.
        var size = this.LogicalToDeviceUnits(10);
        var columns = Math.Max(1, ClientSize.Width / size);
        // The grid asks for one cell per slot. With fewer units than slots, only the first Units
        // slots are filled.
        var cells = AggregateCells(columns * Math.Max(1, ClientSize.Height / size));
        var colors = KindColors;
        for (var i = 0; i < cells.Length; i++)
        {
            using var brush = new SolidBrush(colors[cells[i]]);
            // Cells fill row by row, left to right.
            e.Graphics.FillRectangle(brush, i % columns * size + 1, i / columns * size + 1, size - 2, size - 2);
        }
    }

    /// <summary>
    /// Neutral, and any tone not listed here, draws in the palette's muted colour.
    /// </summary>
    private Color ToneColor(RendarenBlockTone tone) => tone switch
    {
        RendarenBlockTone.Accent => palette.Accent,
        RendarenBlockTone.Success => palette.Success,
        RendarenBlockTone.Warning => palette.Warning,
        RendarenBlockTone.Danger => palette.Danger,
        RendarenBlockTone.Info => palette.Info,
        _ => palette.Muted,
    };
}
