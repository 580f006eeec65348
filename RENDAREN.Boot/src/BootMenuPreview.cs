/*
 * Draws a mock-up of the boot menu in one of three styles, each with its own fixed colors, and
 * turns mouse and key input into events for its host. SetMenu and ApplyPalette only store state
 * and repaint. OnPaint lays out a title, the menu rows, an optional tools section and a footer,
 * and while drawing it fills the hit list that the mouse handlers search afterwards. The selection
 * is kept as an entry id, so the host sets Selected and listens to the three events to act on the
 * store.
 */
namespace RENDAREN.Boot;

using RENDAREN.Theming;

/// <summary>
/// The boot menu as the computer shows it: the modern or the legacy Windows menu, or the firmware's list. Entries are
/// selected by click, made default by double-click or Enter, and moved with Alt+Up/Down where reordering is allowed.
/// </summary>
public sealed class BootMenuPreview : Control
{
    /// <summary>
    /// One row: Target becomes a second text line when present, the three flags become badges,
    /// Problem and Notice levels get a marker, and Changed outlines the row in the palette's
    /// warning color.
    /// </summary>
    public sealed record Item(string Id, string Title, string? Target, bool Default, bool Once, bool Current, FindingLevel? Level, bool Changed);

    private MenuStyle style;
    private IReadOnlyList<Item> items = [];
    private IReadOnlyList<Item> tools = [];
    private ulong? timeout;
    private string? selected;
    private ThemePalette palette = ThemeResolver.LoadActive().WithBaseColors();
    /// <summary>
    /// Row rectangles from the last paint, cleared and refilled by OnPaint, so hit tests match what
    /// was last drawn.
    /// </summary>
    private readonly List<(Rectangle Bounds, Item Item)> hits = [];

    public event EventHandler? SelectionChanged;

    /// <summary>
    /// Carries the selected id and the index it should move to within its own list; the control
    /// itself never reorders its rows.
    /// </summary>
    public event Action<string, int>? MoveRequested;

    public event Action<string>? ItemActivated;

    public bool AllowReorder { get; set; }

    public string? Selected
    {
        get => selected;
        set { selected = value; Invalidate(); }
    }

    public BootMenuPreview()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
    }

    public void SetMenu(MenuStyle menuStyle, IReadOnlyList<Item> menuItems, IReadOnlyList<Item> toolItems, ulong? seconds)
    {
        (style, items, tools, timeout) = (menuStyle, menuItems, toolItems, seconds);
        Invalidate();
    }

    public void ApplyPalette(ThemePalette value)
    {
        palette = value.WithBaseColors();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        hits.Clear();
        var (back, fore, pick) = style switch
        {
            MenuStyle.Legacy => (Color.Black, Color.Silver, Color.Silver),
            MenuStyle.Firmware => (Color.FromArgb(0, 0, 170), Color.White, Color.FromArgb(0, 170, 170)),
            _ => (Color.FromArgb(0, 84, 166), Color.White, Color.FromArgb(0, 120, 215)),
        };
        g.Clear(back);
        using var brush = new SolidBrush(fore);
        using var large = new Font(Font.FontFamily, Font.Size * 1.6F);
        var y = 16;
        void Line(string text, Font font, int x = 24)
        {
            g.DrawString(text, font, brush, x, y);
            y += (int)font.GetHeight(g) + 8;
        }
        Line(style switch { MenuStyle.Legacy => Strings.Preview_LegacyChoose, MenuStyle.Firmware => Strings.Preview_FirmwareTitle, _ => Strings.Preview_ChooseOs }, large);
        if (style == MenuStyle.Firmware && items.Count == 0) Line(Strings.Preview_FirmwareEmpty, Font);
        Rows(g, items, ref y, fore, pick, back);
        if (tools.Count > 0)
        {
            y += 8;
            Line(Strings.Preview_Tools, Font);
            Rows(g, tools, ref y, fore, pick, back);
        }
        // Pins the footer three text lines above the bottom edge unless the rows already reach
        // lower; with a 600-pixel-high control and 24-pixel lines it starts at 528.
        y = Math.Max(y + 8, ClientSize.Height - 3 * ((int)Font.GetHeight(g) + 8));
        // The firmware footer takes precedence over any timeout. Otherwise a timeout of exactly 0
        // shows the no-wait line instead of a countdown, and a missing timeout is formatted as 0.
        if (style == MenuStyle.Firmware) Line(Strings.Preview_FirmwareKeys, Font);
        else if (timeout is 0) Line(Strings.Preview_NoWait, Font);
        else if (style == MenuStyle.Legacy)
        {
            Line(Strings.Preview_LegacyKeys, Font);
            Line(Strings.Preview_LegacyF8, Font);
            Line(string.Format(Strings.Preview_LegacyFooter, timeout ?? 0), Font);
        }
        else
        {
            Line(string.Format(Strings.Preview_Countdown, timeout ?? 0), Font);
            Line(Strings.Preview_ChangeDefaults, Font);
        }
    }

    private void Rows(Graphics g, IReadOnlyList<Item> list, ref int y, Color fore, Color pick, Color back)
    {
        // Each row holds two text lines plus padding; with a 15-pixel font that is 42 pixels, and
        // rows are 6 pixels apart.
        var height = (int)Font.GetHeight(g) * 2 + 12;
        foreach (var item in list)
        {
            var bounds = new Rectangle(24, y, Math.Max(200, ClientSize.Width - 48), height);
            var chosen = BcdIds.Equal(item.Id, selected);
            using (var fill = new SolidBrush(chosen ? pick : back))
                g.FillRectangle(fill, bounds);
            using (var outline = new Pen(item.Changed ? palette.Warning : fore))
                g.DrawRectangle(outline, bounds);
            var badges = string.Join(" · ", new[] { item.Default ? Strings.Badge_Default : null, item.Once ? Strings.Badge_Once : null, item.Current ? Strings.Badge_Current : null }.OfType<string>());
            var marker = item.Level switch { FindingLevel.Problem => "⚠ ", FindingLevel.Notice => "• ", _ => "" };
            // On the legacy style the selected row is filled silver, so its text switches to
            // black.
            using var text = new SolidBrush(chosen && style == MenuStyle.Legacy ? Color.Black : fore);
            g.DrawString(marker + item.Title + (badges.Length > 0 ? "   (" + badges + ")" : ""), Font, text, bounds.X + 8, bounds.Y + 4);
            if (item.Target is not null)
                g.DrawString(item.Target, Font, text, bounds.X + 8, bounds.Y + 6 + Font.GetHeight(g));
            hits.Add((bounds, item));
            y += height + 6;
        }
    }

    /// <summary>
    /// On a miss, FirstOrDefault yields a default tuple whose Item is null.
    /// </summary>
    private Item? At(Point point) => hits.FirstOrDefault(h => h.Bounds.Contains(point)).Item;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (At(e.Location) is { } item && !BcdIds.Equal(item.Id, selected))
        {
            Selected = item.Id;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (At(e.Location) is { } item) ItemActivated?.Invoke(item.Id);
    }

    /// <summary>
    /// Claims the arrow keys, with or without Alt, so they reach OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Up or Keys.Down or (Keys.Alt | Keys.Up) or (Keys.Alt | Keys.Down) || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Navigation stays within the list that holds the selection; if neither list holds it, the
        // index is -1 and no key does anything.
        var list = items.Any(i => BcdIds.Equal(i.Id, selected)) ? items : tools;
        var index = list.ToList().FindIndex(i => BcdIds.Equal(i.Id, selected));
        if (e.KeyCode == Keys.Enter && index >= 0)
            ItemActivated?.Invoke(list[index].Id);
        else if (e.KeyCode is Keys.Up or Keys.Down && index >= 0)
        {
            // The result is clamped to the list: index 0 with Up gives -1, which is clamped back
            // to 0, so it equals the index and nothing is raised.
            var next = Math.Clamp(index + (e.KeyCode == Keys.Up ? -1 : 1), 0, list.Count - 1);
            // Alt moves a row only when reordering is allowed; otherwise Alt with an arrow falls
            // through to a plain selection change.
            if (e.Alt && AllowReorder && next != index)
                MoveRequested?.Invoke(list[index].Id, next);
            else if (next != index)
            {
                Selected = list[next].Id;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
