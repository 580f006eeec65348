using System.Drawing;
using RENDAREN.Theming;

namespace RENDAREN.Network;

/// <summary>The colour of each topology branch, read from the theme's chart palette.</summary>
public static class TopologyColors
{
    public static Color KindColor(ThemePalette palette, TopologyKind kind) => kind switch
    {
        TopologyKind.Internet => palette.ChartColor(0), // chart-1
        TopologyKind.Gateway => palette.ChartColor(1),  // chart-2
        TopologyKind.Switch => palette.ChartColor(4),   // chart-5
        TopologyKind.AccessPoint => palette.ChartColor(3), // chart-4
        TopologyKind.Phone => palette.ChartColor(2),    // chart-3
        TopologyKind.Printer or TopologyKind.Mobile => palette.ChartColor(5), // chart-6
        TopologyKind.Camera or TopologyKind.IoT or TopologyKind.Ups or TopologyKind.Pdu => palette.ChartColor(6), // chart-7
        TopologyKind.Storage => palette.ChartColor(7),
        TopologyKind.Computer or TopologyKind.VirtualMachine => palette.Accent,
        _ => palette.Muted
    };

    public static Color SpeedColor(ThemePalette palette, long mbps) => mbps switch
    {
        >= 10000 => FastColors(palette).Neighbor,
        >= 2500 => FastColors(palette).Gateway,
        >= 1000 => palette.Success,
        > 10 => palette.Warning,
        > 0 => palette.Danger,
        _ => palette.Muted
    };

    // Direct links to 2.5/10 Gbps devices use the theme's fast-link chart pair.
    private static (Color Gateway, Color Neighbor) FastColors(ThemePalette palette)
    {
        IReadOnlyList<Color> colors = palette.CategoryColors(2);
        return (colors[1], colors[0]);
    }
}
