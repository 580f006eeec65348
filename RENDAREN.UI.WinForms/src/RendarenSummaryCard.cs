/*
 * Draws a rounded KPI tile. OnPaint clears to the parent's background, fills a rounded card path,
 * then draws an icon at the left with the caption and value text to its right. The caption and
 * value fonts are derived from Font, built on first paint and disposed when the font changes or
 * the control is disposed. ApplyPalette pushes theme colors and the corner radius into the tile,
 * and TerminalText exposes the caption and value as two lines.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// A small "at a glance" KPI tile on a rounded card: a leading <see cref="LineIcons"/> icon
/// beside a caption atop a value. The caption is truncated with an ellipsis when the tile is too
/// narrow; the value wraps over as many lines as the tile has room for.
/// </summary>
public class RendarenSummaryCard : Control, IPaletteAware, TextForms.ITextFormsContent
{
    private Font? captionFont;
    private Font? valueFont;

    public string TerminalText => Caption + "\n" + Value;

    [Category("Appearance"), DefaultValue("")]
    public string Caption
    {
        get => caption;
        // Null is stored as an empty string, so painting and TerminalText never see null; Value
        // does the same.
        set { caption = value ?? ""; Invalidate(); }
    }

    [Category("Appearance"), DefaultValue("")]
    public string Value
    {
        get => value;
        set { this.value = value ?? ""; Invalidate(); }
    }

    [Category("Appearance"), DefaultValue(LineIcon.Monitor)]
    public LineIcon Icon
    {
        get => icon;
        set { icon = value; Invalidate(); }
    }

    [DefaultValue(8)]
    public int BorderRadius { get; set; } = 8;
    /// <summary>
    /// Color.Empty means no accent, and the icon is then drawn in ForeColor. Setting these two
    /// properties does not repaint by itself; ApplyPalette invalidates after setting them.
    /// </summary>
    public Color AccentColor { get; set; } = Color.Empty;

    private string caption = "", value = "";
    private LineIcon icon = LineIcon.Monitor;

    public RendarenSummaryCard()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    public void ApplyPalette(RENDAREN.Theming.ThemePalette palette)
    {
        BackColor = palette.Raised;
        ForeColor = palette.Text;
        AccentColor = palette.Accent;
        BorderRadius = palette.CornerRadius;
        Invalidate();
    }

    // Lazily derived from whatever this control's Font is at draw time and dropped whenever
    // the font changes, so tile text follows any restyle.
    private Font CaptionFont => captionFont ??= new Font(
        Font.FontFamily, Font.Size * 0.9f, FontStyle.Regular, Font.Unit);
    private Font ValueFont => valueFont ??= new Font(
        Font.FontFamily, Font.Size * 1.1f, FontStyle.Bold, Font.Unit);

    /// <summary>
    /// Scales a measure in logical pixels to the control's current DPI.
    /// </summary>
    private int P(int logical) => this.LogicalToDeviceUnits(logical);

    protected override void OnFontChanged(EventArgs e)
    {
        // Disposes the cached fonts so the next paint rebuilds them from the new Font.
        ClearFonts();
        base.OnFontChanged(e);
        Invalidate();
    }

    private void ClearFonts()
    {
        captionFont?.Dispose();
        captionFont = null;
        valueFont?.Dispose();
        valueFont = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            ClearFonts();

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing to the parent's color makes the corners outside the rounded path blend into the
        // surroundings.
        e.Graphics.Clear(Parent?.BackColor ?? BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (Width < 4 || Height < 4) return;

        using var path = new GraphicsPath();
        // The card is inset by one pixel and shrunk by three, so antialiased edges stay inside the
        // client area.
        var bounds = new Rectangle(1, 1, Width - 3, Height - 3);
        // BorderRadius is clamped to 0..64 and scaled by DeviceDpi/48, because AddArc takes a
        // diameter; for example, 8 at 96 DPI gives 16, which is then capped by the smaller side of
        // the card.
        int radius = Math.Min(
            Math.Clamp(BorderRadius, 0, 64) * this.DeviceDpi / 48, Math.Min(bounds.Width, bounds.Height));
        if (radius == 0)
        {
            path.AddRectangle(bounds);
        }
        else
        {
            path.AddArc(bounds.Left, bounds.Top, radius, radius, 180, 90);
            path.AddArc(bounds.Right - radius, bounds.Top, radius, radius, 270, 90);
            path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
        }
        using var fill = new SolidBrush(BackColor);
        e.Graphics.FillPath(fill, path);

        // A tile too small to read shows only its card background.
        if (Width < P(70) || Height < P(44)) return;

        // The icon is a 28-logical-pixel square placed 15 in from the left and centered
        // vertically, but never higher than 8 from the top.
        LineIcons.Draw(e.Graphics, icon,
            new RectangleF(P(15), Math.Max(P(8), (Height - P(28)) / 2), P(28), P(28)),
            AccentColor.IsEmpty ? ForeColor : AccentColor);

        int captionHeight = TextRenderer.MeasureText(e.Graphics, "Ag", CaptionFont).Height;
        int valueHeight = TextRenderer.MeasureText(e.Graphics, "Ag", ValueFont).Height;
        // The top gap is what remains after both line heights and 10 logical pixels, kept within 4
        // to 13; for example, at 96 DPI with Height 60, caption 14 and value 19, the gap is 17,
        // clamped to 13.
        int gap = Math.Min(P(13), Math.Max(P(4), Height - captionHeight - valueHeight - P(10)));
        int textLeft = P(56);
        int textWidth = Width - P(65);

        var captionBounds = new Rectangle(
            textLeft, gap, textWidth, captionHeight);
        TextRenderer.DrawText(e.Graphics, Caption, CaptionFont, captionBounds, ForeColor,
            TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix |
            TextFormatFlags.EndEllipsis);

        // The height below the caption, less 2 for spacing and 6 for the bottom margin, is counted
        // in whole value lines; if none fits, the value is not drawn.
        int allocatedHeight = Height - (gap + captionHeight + P(2)) - P(6);
        int visibleValueRows = Math.Max(0, allocatedHeight / valueHeight);
        if (visibleValueRows == 0)
            return;

        const TextFormatFlags valueFlags = TextFormatFlags.Left | TextFormatFlags.Top |
                                           TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        // A single line is drawn single-line with an ellipsis; more lines word-wrap, and
        // TextBoxControl keeps a partly visible last line from being drawn.
        TextFormatFlags valueFormat = valueFlags |
                                      (visibleValueRows == 1
                                          ? TextFormatFlags.SingleLine
                                          : TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        TextRenderer.DrawText(e.Graphics, Value, ValueFont,
            new Rectangle(textLeft, gap + captionHeight + P(2), textWidth,
                visibleValueRows * valueHeight),
            ForeColor,
            valueFormat);
    }
}
