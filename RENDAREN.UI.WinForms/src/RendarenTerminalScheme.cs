namespace RENDAREN.UI.WinForms;

/// <summary>
/// Resolves terminal colors from semantic palette roles. The ANSI colors are taken from those
/// roles, and their bright variants are derived by blending each role toward the palette's text
/// color.
/// </summary>
public sealed record RendarenTerminalScheme(
    Color Background,
    Color Foreground,
    Color Cursor,
    Color Selection,
    IReadOnlyList<Color> Ansi)
{
    public static RendarenTerminalScheme For(RENDAREN.Theming.ThemePalette palette)
    {
        palette = palette.WithBaseColors();
        var danger = palette.Danger;
        var success = palette.Success;
        var warning = palette.Warning;
        var info = palette.Info;
        var magenta = palette.ChartColor(4);
        var cyan = palette.ChartColor(5);
        Color Bright(Color color) => Blend(color, palette.Text, 0.25f);
        return new RendarenTerminalScheme(
            palette.Canvas,
            palette.Text,
            palette.Accent,
            palette.Selection,
            [
                palette.Canvas, danger, success, warning, info, magenta, cyan, palette.Text,
                palette.Muted, Bright(danger), Bright(success), Bright(warning), Bright(info),
                Bright(magenta), Bright(cyan), palette.Text
            ]);
    }

    internal static Color Blend(Color from, Color to, float amount) => Color.FromArgb(
        (int)Math.Round(from.R + (to.R - from.R) * amount),
        (int)Math.Round(from.G + (to.G - from.G) * amount),
        (int)Math.Round(from.B + (to.B - from.B) * amount));
}
