/*
 * Turns a theme palette into WPF brushes stored as named resources on a root element, for lookup
 * by key from elements beneath it. Apply fills fixed keys plus eight chart entries, and ToBrush
 * makes either a solid brush or a rotated linear gradient from each color.
 */
using System.Windows;
using System.Windows.Media;
using RENDAREN.Theming;
using WpfPoint = System.Windows.Point;

namespace RENDAREN.UI.Wpf;

public static class RendarenWpfTheme
{
    public static void Apply(FrameworkElement root, ThemePalette palette)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(palette);
        // Every brush below comes from the palette returned here, not the one passed in.
        palette = palette.WithBaseColors();
        root.Resources["Rendaren.Canvas"] = ToBrush(null, palette.Canvas);
        root.Resources["Rendaren.Surface"] = ToBrush(null, palette.Surface);
        root.Resources["Rendaren.Raised"] = ToBrush(null, palette.Raised);
        root.Resources["Rendaren.Text"] = ToBrush(null, palette.Text);
        root.Resources["Rendaren.Muted"] = ToBrush(null, palette.Muted);
        root.Resources["Rendaren.Accent"] = ToBrush(null, palette.Accent);
        // Only Selection, Border and Header can take their fill from Focus or Button, and they use
        // the plain palette color when that fill is null.
        root.Resources["Rendaren.Selection"] = ToBrush(palette.Focus?.Background, palette.Selection);
        root.Resources["Rendaren.Border"] = ToBrush(palette.Focus?.Border, palette.Border);
        root.Resources["Rendaren.Header"] = ToBrush(palette.Button?.Background, palette.Header);
        root.Resources["Rendaren.Success"] = ToBrush(null, palette.Success);
        root.Resources["Rendaren.Warning"] = ToBrush(null, palette.Warning);
        root.Resources["Rendaren.Danger"] = ToBrush(null, palette.Danger);
        root.Resources["Rendaren.Info"] = ToBrush(null, palette.Info);
        for (var i = 0; i < 8; i++)
        {
            // Index 0 becomes Chart1, so the keys run from Chart1 to Chart8.
            root.Resources["Rendaren.Chart" + (i + 1)] = ToBrush(null, palette.ChartColor(i));
        }
    }

    public static Brush ToBrush(ColorFill? fill, System.Drawing.Color fallback)
    {
        var stops = fill?.Stops;
        // A gradient needs at least two stops, so null, empty or single-stop fills become solid
        // brushes.
        if (stops is null || stops.Count < 2)
        {
            var color = fill?.Solid ?? fallback;
            return new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        var brush = new LinearGradientBrush
        {
            StartPoint = new WpfPoint(0, 0),
            EndPoint = new WpfPoint(1, 0),
        };
        foreach (var stop in stops)
        {
            brush.GradientStops.Add(new System.Windows.Media.GradientStop(
                System.Windows.Media.Color.FromArgb(stop.Color.A, stop.Color.R, stop.Color.G, stop.Color.B),
                stop.Position));
        }

        // Stops is non-null here, so fill is too; the left-to-right gradient is turned by Angle
        // around the brush's center.
        brush.RelativeTransform = new RotateTransform(fill!.Angle, 0.5, 0.5);
        return brush;
    }
}
