/*
 * Turns a ThemePalette into CSS custom-property text. Declarations fills the palette through
 * WithBaseColors, then writes color-scheme and every variable into one StringBuilder in a fixed
 * order. Color, Fill and Glow format single values, and Rule wraps the result in a selector block.
 * Numbers use the invariant culture, so decimals always print with a dot.
 */
using System.Drawing;
using System.Text;

namespace RENDAREN.Theming;

/// <summary>Converts portable theme tokens into CSS custom properties and model styles.</summary>
public static class ThemeCss
{
    /// <summary>
    /// Keeps at most three decimals and drops trailing zeros, so 1/3 gives "0.333" and 0.5 gives
    /// "0.5".
    /// </summary>
    private static string Number(float value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Opaque colours become hex; otherwise alpha is scaled to 0–1, so A=128 gives rgba(...,0.502).
    /// </summary>
    public static string Color(Color color) => color.A == 255
        ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
        : $"rgba({color.R},{color.G},{color.B},{Number(color.A / 255f)})";

    /// <summary>
    /// A null fill, or one with fewer than two stops, falls back to its solid colour and then to
    /// the fallback.
    /// </summary>
    public static string Fill(ColorFill? fill, Color fallback)
    {
        var stops = fill?.Stops;
        if (stops is null || stops.Count < 2)
            return Color(fill?.Solid ?? fallback);
        // ColorFill.Angle uses standard math orientation (0 = left→right).
        // CSS is clockwise from "up": 0deg = bottom→top, 90deg = left→right.
        var cssAngle = ((fill!.Angle + 90f) % 360f + 360f) % 360f;
        // The double modulo keeps the angle in 0–360 even for negative input: Angle -200 gives
        // (-110 % 360 + 360) % 360 = 250deg, and Angle 0 gives 90deg.
        var css = new StringBuilder($"linear-gradient({Number(cssAngle)}deg");
        // Stop positions are fractions, so 0.25 is written as 25%.
        foreach (var stop in stops)
            css.Append($", {Color(stop.Color)} {Number(stop.Position * 100f)}%");
        return css.Append(')').ToString();
    }

    /// <summary>Formats a rich glow as a CSS box-shadow value.</summary>
    public static string Glow(GlowStyle? glow)
    {
        // The strength is clamped to 1 and used as the alpha, so the glow colour's own alpha is
        // ignored.
        if (glow is null || glow.Strength <= 0)
            return "none";
        return $"0 0 {Number(glow.Blur)}px rgba({glow.Color.R},{glow.Color.G},{glow.Color.B},{Number(Math.Clamp(glow.Strength, 0f, 1f))})";
    }

    public static string Declarations(ThemePalette palette)
    {
        // Every read below uses the palette returned here, not the argument.
        palette = palette.WithBaseColors();
        var css = new StringBuilder();
        // Writes name:value; with no spaces and no escaping, in call order.
        void Add(string name, string value) => css.Append(name).Append(':').Append(value).Append(';');

        Add("color-scheme", palette.IsDark ? "dark" : "light");

        // Foundation.
        Add("--canvas", Color(palette.Canvas));
        Add("--surface", Color(palette.Surface));
        Add("--raised", Color(palette.Raised));
        Add("--text", Color(palette.Text));
        Add("--muted", Color(palette.Muted));
        Add("--accent", Color(palette.Accent));
        Add("--accent-text", Color(ThemePalette.ContrastText(palette.Accent)));
        Add("--selection", Color(palette.Selection));
        Add("--border", Color(palette.Border));
        Add("--header", Color(palette.Header));

        // Feedback colors.
        Add("--success", Color(palette.Success));
        Add("--warning", Color(palette.Warning));
        Add("--danger", Color(palette.Danger));
        Add("--info", Color(palette.Info));

        // Chart and category colors.
        for (var i = 0; i < 8; i++)
            Add($"--chart-{i + 1}", Color(palette.ChartColor(i)));
        // Eight chart colours are always written, but the number of category variables follows the
        // count of the returned list.
        var cats = palette.CategoryColors(4);
        for (var i = 0; i < cats.Count; i++)
            Add($"--category-{i + 1}", Color(cats[i]));

        // Shape and typography.
        Add("--radius", palette.CornerRadius + "px");
        // Double quotes are stripped so the name cannot close its quoted string early, and a blank
        // name leaves only the fallback stack.
        var family = string.IsNullOrWhiteSpace(palette.FontFamily) ? ""
            : "\"" + palette.FontFamily.Replace("\"", "", StringComparison.Ordinal) + "\", ";
        Add("--font", family + "\"Segoe UI\", system-ui, -apple-system, \"Helvetica Neue\", sans-serif");
        Add("--font-scale", Number(palette.FontScale));

        // Classic rendering turns off both glows and the focus background opacity.
        var rich = !palette.ClassicRendering;
        Add("--glow", rich ? Glow(palette.Glow) : "none");

        // Controls.
        var button = palette.Button;
        Add("--button-radius", (button?.CornerRadius ?? palette.CornerRadius) + "px");
        Add("--button-background", Fill(button?.Background, palette.Raised));
        Add("--button-hover", Fill(button?.HoverBackground, palette.Selection));
        Add("--button-pressed", Fill(button?.PressedBackground, palette.Selection));
        Add("--button-disabled", Fill(button?.DisabledBackground, palette.Raised));
        Add("--button-border", Color(button?.Border ?? palette.Border));
        Add("--button-glow", rich ? Glow(button?.HoverGlow) : "none");

        // The hover colour moves each channel 12% toward white for a dark accent or toward black
        // for a light one. Integer division truncates, so R=200 toward black gives 200 +
        // (-200*12/100) = 176.
        var primaryTarget = palette.Accent.GetBrightness() < 0.5f ? System.Drawing.Color.White : System.Drawing.Color.Black;
        var primaryHover = System.Drawing.Color.FromArgb(
            palette.Accent.R + (primaryTarget.R - palette.Accent.R) * 12 / 100,
            palette.Accent.G + (primaryTarget.G - palette.Accent.G) * 12 / 100,
            palette.Accent.B + (primaryTarget.B - palette.Accent.B) * 12 / 100);
        // A custom button background makes the primary button reuse the button fills and the
        // palette text instead of the accent.
        var customPrimaryFill = button?.Background is not null;
        Add("--primary-background", customPrimaryFill
            ? Fill(button!.Background, palette.Raised)
            : Color(palette.Accent));
        Add("--primary-hover", customPrimaryFill ? Fill(button!.HoverBackground, palette.Selection) : Color(primaryHover));
        Add("--primary-text", Color(customPrimaryFill ? palette.Text : ThemePalette.ContrastText(palette.Accent)));

        // Inputs and the focus indicator.
        var input = palette.InputStyle(false);
        Add("--input-radius", input.CornerRadius + "px");
        Add("--input-background", Color(palette.InputBackground(false, true)));
        Add("--input-disabled", Color(palette.InputBackground(false, false)));
        Add("--input-text", Color(input.Text ?? palette.Text));
        Add("--input-border", Color(input.Border ?? palette.Border));
        var focus = palette.Focus;
        // Uses the solid border first, then the first gradient stop, then the accent.
        var focusBorder = focus?.Border?.Solid
            ?? focus?.Border?.Stops?.FirstOrDefault()?.Color
            ?? palette.Accent;
        Add("--focus", Color(focusBorder));
        // The width is never below 2px, even when the theme sets a smaller width or none.
        Add("--focus-width", Number(Math.Max(2f, focus?.BorderWidth ?? 0f)) + "px");
        Add("--focus-background", Fill(focus?.Background, palette.Selection));
        // Falls back to 0.22 when the theme sets no opacity.
        Add("--focus-opacity", Number(rich ? (focus?.BackgroundOpacity ?? 0.22f) : 0f));

        return css.ToString();
    }

    /// <summary>
    /// Defaults to :root, so the variables apply to the whole document.
    /// </summary>
    public static string Rule(ThemePalette palette, string selector = ":root") =>
        selector + "{" + Declarations(palette) + "}";
}
