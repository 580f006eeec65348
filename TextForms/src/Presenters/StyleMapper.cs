/*
 * Turns a control's WinForms colors and font into a terminal cell style. GetStyle uses the theme's
 * disabled text color for disabled controls and otherwise maps ForeColor. The background comes
 * from the nearest control up the parent chain whose BackColor is not fully transparent, and each
 * font flag becomes the matching text attribute.
 */
namespace TextForms.Presenters;

using System.Drawing;
using System.Windows.Forms;
using TextForms.Terminal;

/// <summary>Static mapping helpers from WinForms property values to terminal styles.</summary>
internal static class StyleMapper
{
    public static CellStyle GetStyle(Control control, Theme theme)
    {
        TerminalColor foreground = control.Enabled ? MapColor(control.ForeColor, theme, theme.ControlText) : theme.DisabledText;
        TerminalColor background = MapColor(GetOpaqueBackColor(control), theme, theme.ControlBackground);
        return new(foreground, background, GetAttributes(control.Font));
    }

    public static TerminalColor MapColor(Color color, Theme theme, TerminalColor fallback)
    {
        if (color.IsEmpty || color.A == 0) return fallback;

        // System colors map through the theme rather than their current RGB values.
        if (color.IsSystemColor) return theme.MapSystemColor(color.ToKnownColor()) ?? fallback;

        // Any nonzero alpha is ignored, so a half-transparent color paints as its plain RGB.
        return TerminalColor.Rgb(color.R, color.G, color.B);
    }

    public static TextAttributes GetAttributes(Font font)
    {
        TextAttributes attributes = TextAttributes.None;
        if (font.Bold) attributes |= TextAttributes.Bold;
        if (font.Italic) attributes |= TextAttributes.Italic;
        if (font.Underline) attributes |= TextAttributes.Underline;
        if (font.Strikeout) attributes |= TextAttributes.Strikeout;
        return attributes;
    }

    private static Color GetOpaqueBackColor(Control control)
    {
        for (Control? current = control; current is not null; current = current.Parent)
        {
            Color background = current.BackColor;
            if (background.A != 0) return background;
        }

        // Every color up the chain was transparent, so MapColor falls back to the theme's control
        // background.
        return Color.Empty;
    }
}
