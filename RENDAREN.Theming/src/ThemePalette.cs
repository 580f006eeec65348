using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RENDAREN.Theming;

/// <summary>The colours, styles and pictures one theme provides.</summary>
public sealed record ThemePalette(
    Color Canvas,
    Color Surface,
    Color Raised,
    Color Text,
    Color Muted,
    Color Accent,
    Color Selection,
    Color Border,
    Color Header,
    int CornerRadius = 8,
    FocusStyle Focus = null,
    ControlStyle Button = null)
{
    public static ThemePalette Dark { get; } = new(
        Canvas: Color.FromArgb(20, 25, 34),
        Surface: Color.FromArgb(27, 33, 43),
        Raised: Color.FromArgb(34, 41, 53),
        Text: Color.FromArgb(225, 232, 242),
        Muted: Color.FromArgb(157, 175, 198),
        Accent: Color.FromArgb(102, 178, 255),
        Selection: Color.FromArgb(31, 56, 84),
        Border: Color.FromArgb(55, 67, 84),
        Header: Color.FromArgb(34, 41, 53))
    {
        IsDark = true,
        Success = Color.FromArgb(87, 202, 120),
        Warning = Color.FromArgb(240, 190, 80),
        Danger = Color.FromArgb(255, 110, 100),
        Info = Color.FromArgb(102, 178, 255),
        Chart = new[]
        {
            Color.FromArgb(76, 194, 255), Color.FromArgb(87, 202, 120), Color.FromArgb(240, 190, 80),
            Color.FromArgb(197, 134, 240), Color.FromArgb(79, 209, 197), Color.FromArgb(255, 138, 101),
            Color.FromArgb(240, 98, 146), Color.FromArgb(154, 165, 177),
        },
    };

    public static ThemePalette Light { get; } = new(
        Canvas: Color.FromArgb(238, 245, 250),
        Surface: Color.FromArgb(253, 254, 255),
        Raised: Color.White,
        Text: Color.FromArgb(19, 34, 58),
        Muted: Color.FromArgb(99, 113, 135),
        Accent: Color.FromArgb(0, 102, 230),
        Selection: Color.FromArgb(220, 235, 252),
        Border: Color.FromArgb(217, 225, 235),
        Header: Color.FromArgb(231, 237, 244))
    {
        Success = Color.FromArgb(28, 150, 70),
        Warning = Color.FromArgb(196, 132, 0),
        Danger = Color.FromArgb(205, 45, 35),
        Info = Color.FromArgb(0, 102, 230),
        Chart = new[]
        {
            Color.FromArgb(0, 103, 192), Color.FromArgb(28, 150, 70), Color.FromArgb(196, 132, 0),
            Color.FromArgb(142, 68, 173), Color.FromArgb(0, 137, 123), Color.FromArgb(232, 89, 12),
            Color.FromArgb(194, 24, 91), Color.FromArgb(95, 107, 122),
        },
    };

    public string FontFamily { get; init; }

    public float FontScale { get; init; } = 1f;

    /// <summary>Whether the palette is a dark one; picks the built-in scheme that unset outcome colours are filled
    /// from.</summary>
    public bool IsDark { get; init; }

    public bool ClassicRendering { get; init; }

    public byte[] Background { get; init; }

    public byte[] FormBackground { get; init; }

    public byte[] Logo { get; init; }

    public System.Collections.Generic.IReadOnlyDictionary<string, Color> FirmwareSetup { get; init; }

    /// <summary>Whether checkboxes are drawn as switches.</summary>
    public bool ToggleSwitches { get; init; }

    public bool StretchBackground { get; init; } = true;

    public bool BackgroundInHeaders { get; init; } = true;

    /// <summary>The style a text box's field is drawn in.</summary>
    public ControlStyle TextBox { get; init; }

    /// <summary>Likewise for the field of a drop-down list.</summary>
    public ControlStyle Dropdown { get; init; }

    /// <summary>How the device panel is coloured; unset parts take the defaults in <see cref="ResolveDevicePanel"/>.</summary>
    public DevicePanelStyle DevicePanel { get; init; }

    public GlowStyle Glow { get; init; }

    public System.Collections.Generic.IReadOnlyDictionary<string, byte[]> Icons { get; init; }

    public System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<byte[]>> IconVariants { get; init; }

    public bool TintIcons { get; init; }

    public IconGlow IconGlow { get; init; }

    /// <summary>Outcome colours, as opposed to the chrome around them.</summary>
    public Color Success { get; init; }
    public Color Warning { get; init; }
    public Color Danger { get; init; }
    public Color Info { get; init; }

    /// <summary>The colours a chart's series cycle through; the accent is used when there are none.</summary>
    public IReadOnlyList<Color> Chart { get; init; } = Array.Empty<Color>();

    /// <summary>The same palette with Success/Warning/Danger/Info and Chart filled from the built-in light or dark
    /// scheme where the theme left them unset, and the same palette where they are set.</summary>
    public ThemePalette WithBaseColors()
    {
        bool set = !Success.IsEmpty && !Warning.IsEmpty && !Danger.IsEmpty && !Info.IsEmpty && Chart.Count > 0;
        if (set) return this;
        ThemePalette defaults = IsDark ? Dark : Light;
        return this with
        {
            Success = Success.IsEmpty ? defaults.Success : Success,
            Warning = Warning.IsEmpty ? defaults.Warning : Warning,
            Danger = Danger.IsEmpty ? defaults.Danger : Danger,
            Info = Info.IsEmpty ? defaults.Info : Info,
            Chart = Chart.Count > 0 ? Chart : defaults.Chart,
        };
    }

    /// <summary>The colour a chart's nth serie or bar takes, cycled through the chart palette.</summary>
    public Color ChartColor(int index)
        => Chart.Count == 0 ? Accent : Chart[((index % Chart.Count) + Chart.Count) % Chart.Count];

    /// <summary>The style a text box's or drop-down list's field is drawn in. A drop-down without its own style takes the
    /// text box's; without either, only the palette's corner radius is set.</summary>
    public ControlStyle InputStyle(bool dropdown = false) => (dropdown ? Dropdown ?? TextBox : TextBox)
        ?? new ControlStyle(CornerRadius, null, null, null, null, null); // corners only

    /// <summary>The single colour an input's ground is flattened to where it has to be one colour, averaging a gradient;
    /// the surface colour when the theme says nothing.</summary>
    public Color InputBackground(bool dropdown = false, bool enabled = true)
    {
        ControlStyle style = InputStyle(dropdown);
        ColorFill ground = enabled ? style.Background : style.DisabledBackground;
        Color? colour = ground?.Solid ?? (ground?.Stops is { Count: > 0 } stops
            ? Color.FromArgb((int)stops.Average(s => s.Color.R), (int)stops.Average(s => s.Color.G), (int)stops.Average(s => s.Color.B))
            : (Color?)null);
        return colour is { } c ? Color.FromArgb(255, c) : Surface;
    }

    /// <summary>Black or white, whichever a background reads better against.</summary>
    public static Color ContrastText(Color background)
    {
        // Relative luminance; the threshold where black starts reading better against a colour.
        static double Linear(byte value) { double channel = value / 255.0; return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4); }
        double luminance = 0.2126 * Linear(background.R) + 0.7152 * Linear(background.G) + 0.0722 * Linear(background.B);
        return luminance > 0.179 ? Color.Black : Color.White;
    }

    /// <summary>The device panel's colors, resolved against the built-in defaults.</summary>
    public DevicePanelColors ResolveDevicePanel()
    {
        Color background = DevicePanel?.Background?.Solid ?? DevicePanel?.Background?.Stops?.FirstOrDefault()?.Color ?? Color.FromArgb(62, 67, 76);
        Color footer = DevicePanel?.Background?.Solid ?? DevicePanel?.Background?.Stops?.LastOrDefault()?.Color ?? DevicePanel?.Background?.Stops?.FirstOrDefault()?.Color ?? Color.FromArgb(34, 37, 43);
        Color border = DevicePanel?.Border ?? Color.FromArgb(104, 110, 120);
        Color text = DevicePanel?.Text ?? Color.FromArgb(222, 226, 232);
        Color muted = DevicePanel?.Muted ?? Color.FromArgb(170, 176, 186);
        Color footerText = DevicePanel?.Highlight ?? Accent;
        return new DevicePanelColors(background, footer, border, text, muted, footerText, Accent);
    }

    /// <summary>The colours a chart's categories take: each distinct chart colour once, ordered so each is as far as
    /// possible from the alert colours and the colours before it, then the same order again.</summary>
    public IReadOnlyList<Color> CategoryColors(int count)
    {
        IReadOnlyList<Color> chart = Chart.Count > 0 ? Chart : [Accent, Info];
        List<Color> run = chart.Distinct().ToList();
        List<Color> taken = [Success, Warning, Danger, Muted];
        List<Color> colors = new(count);
        // Within the run, each category takes the chart colour furthest from any colour already taken (the alert colours included); past the run the same order repeats.
        int size = run.Count;
        for (int index = 0; index < count; index++)
        {
            if (index >= size)
            {
                colors.Add(colors[index % size]);
                continue;
            }
            Color furthest = run.MaxBy(c => taken.Min(t => Distance(c, t)));
            run.Remove(furthest);
            taken.Add(furthest);
            colors.Add(furthest);
        }
        return colors;
    }

    private static int Distance(Color a, Color b) => Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);

    /// <summary>The names of the palette's colours as written in a theme file.</summary>
    public static IReadOnlyList<string> ColorNames { get; } =
    [
        "canvas", "surface", "raised", "text", "muted", "link", "selection", "border", "header",
        "success", "warning", "danger", "info", "chart1", "chart2", "chart3", "chart4", "chart5", "chart6", "chart7", "chart8",
    ];
}
