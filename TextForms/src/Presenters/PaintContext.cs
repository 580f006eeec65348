namespace TextForms.Presenters;

using System.Drawing;
using System.Windows.Forms;
using TextForms.Terminal;

/// <summary>A control's cell bounds on the screen and the part of them that is not clipped.</summary>
internal readonly record struct HitTarget(Control Control, Rectangle Bounds, Rectangle Visible);

/// <summary>State of one window paint: theme, metrics, focus, hit targets and the caret.</summary>
public sealed class PaintContext
{
    private readonly PresenterRegistry _presenters;
    private readonly Control? _focused;
    private readonly List<HitTarget> _hitTargets;

    internal PaintContext(PresenterRegistry presenters, Theme theme, CellMetrics metrics, Control? focused,
        List<HitTarget> hitTargets, float imageCellAspectRatio)
    {
        _presenters = presenters;
        Theme = theme;
        Metrics = metrics;
        _focused = focused;
        _hitTargets = hitTargets;
        ImageCellAspectRatio = imageCellAspectRatio;
    }

    public Theme Theme { get; }
    public GlyphSet Glyphs => Theme.Glyphs;
    public CellMetrics Metrics { get; }
    public float ImageCellAspectRatio { get; }
    /// <summary>The caret in screen cells, set by the focused control's presenter.</summary>
    public Point? Cursor { get; private set; }

    public bool IsFocused(Control control) => ReferenceEquals(control, _focused);
    public CellStyle StyleOf(Control control) => StyleMapper.GetStyle(control, Theme);
    public CellStyle FocusStyleOf(Control control) => StyleOf(control) with { Foreground = Theme.FocusText, Background = Theme.FocusBackground };
    public TerminalColor MnemonicColor(Control control, CellStyle style) => control.Enabled ? Theme.MnemonicText : style.Foreground;

    /// <summary>Draws a box; with 3-D borders a sunken frame is dark at the top left, any other light there.</summary>
    public void DrawFrame(Canvas canvas, Rectangle bounds, BoxStyle box, CellStyle style, bool sunken = false)
    {
        if (!Theme.ThreeD)
        {
            canvas.DrawBox(bounds, box, style);
            return;
        }
        CellStyle light = style with { Foreground = Theme.BorderLight }, dark = style with { Foreground = Theme.BorderDark };
        canvas.DrawBox(bounds, box, sunken ? dark : light, sunken ? light : dark);
    }

    /// <summary>Draws a vertical scroll bar at column <paramref name="x"/> when <paramref name="total"/> rows exceed the visible ones.</summary>
    public bool DrawScrollBar(Canvas canvas, int x, int y, int height, int top, int visible, int total, CellStyle style)
    {
        if (height < 2 || total <= visible) return false;
        canvas.Set(x, y, Glyphs.ScrollUp, style);
        canvas.Set(x, y + height - 1, Glyphs.ScrollDown, style);
        int first = Math.Clamp(top, 0, total - visible);
        int thumb = 1 + (int)((long)first * Math.Max(0, height - 3) / Math.Max(1, total - visible));
        for (int row = 1; row < height - 1; row++)
            canvas.Set(x, y + row, row == thumb ? Glyphs.ScrollThumb : Glyphs.ScrollTrack, style);
        return true;
    }

    /// <summary>Paints the visible children of <paramref name="control"/> back to front and records their hit targets.</summary>
    public void PaintChildren(Control control, Canvas canvas)
    {
        for (int i = control.Controls.Count - 1; i >= 0; i--)
        {
            Control child = control.Controls[i];
            if (!child.Visible) continue;
            ControlPresenter presenter = _presenters.For(child);
            Canvas area = canvas.Slice(presenter.GetCellBounds(child, Metrics));
            _hitTargets.Add(new HitTarget(child, new Rectangle(area.Origin, area.Size), area.Clip));
            presenter.Paint(child, area, this);
        }
    }

    public void SetCursor(Canvas canvas, Point local)
    {
        if (canvas.IsVisible(local)) Cursor = canvas.ToScreen(local);
    }
}
