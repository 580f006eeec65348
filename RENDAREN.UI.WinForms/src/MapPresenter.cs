/*
 * Shared base for map screens drawn as text cells on a canvas. It opts out of native mouse events
 * and claims Enter and navigation keys. It also offers helpers that convert System.Drawing colors
 * to terminal colors and draw single-line clipped text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TextForms.Presenters;
using TextForms.Terminal;

namespace RENDAREN.UI.WinForms;

/// <summary>Base for native map screens with custom clickable cell painting.</summary>
internal abstract class MapPresenter : ControlPresenter
{
    public override bool UseNativeMouseEvents => false;

    public override bool WantsKey(Control control, Keys keyData)
    {
        // Covers Keys.Space through Keys.Down, which includes the page keys, End, Home and the
        // arrows. A key combined with Shift, Ctrl or Alt falls outside this range, because
        // modifiers are high bits.
        return keyData == Keys.Enter || keyData >= Keys.Space && keyData <= Keys.Down;
    }

    protected static CellStyle Colored(CellStyle style, Color color)
    {
        style.Background = TerminalColor.Rgb(color.R, color.G, color.B);
        style.Foreground = TextColor(RendarenButton.ContrastText(color));
        return style;
    }

    protected static TerminalColor TextColor(Color color)
    {
        return TerminalColor.Rgb(color.R, color.G, color.B);
    }

    protected static void Text(Canvas canvas, int x, int y, int width, string text, CellStyle style)
    {
        width = Math.Max(0, width);
        text = text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        // Example: width 5 turns "Harbor Town" into "Harb…". Width 1 keeps one character, and
        // width 0 draws an empty string.
        if (text.Length > width)
            text = width > 1 ? text[..(width - 1)] + "…" : text[..width];
        canvas.DrawText(x, y, text, style);
    }
}
