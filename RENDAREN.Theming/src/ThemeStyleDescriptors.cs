using System.Collections.Generic;
using System.Drawing;

namespace RENDAREN.Theming;

/// <summary>
/// A theme color expressed as either a flat color or gradient stops at a given angle.
/// </summary>
public sealed record ColorFill(Color? Solid = null, float Angle = 0f, IReadOnlyList<GradientStop>? Stops = null);

/// <summary>A themed glow aura: strength, color and blur radius.</summary>
public sealed record GlowStyle(float Strength, Color Color, float Blur);

/// <summary>
/// Inside glow for flat device icons. The default size gate is 48px; MinSize may be overridden.
/// </summary>
public sealed record IconGlow(Color Color, float Strength, float Blur, int MinSize = 48);

/// <summary>
/// A preset's focus/highlight tint for selection-aware controls.
/// </summary>
public sealed record FocusStyle(
    ColorFill? Background = null,
    float BackgroundOpacity = 0.22f,
    ColorFill? Border = null,
    float BorderWidth = 0f);

/// <summary>
/// Control-level theme style: a shared corner radius plus per-control colors.
/// </summary>
public sealed record ControlStyle(
    int CornerRadius = 8,
    ColorFill? Background = null,
    ColorFill? HoverBackground = null,
    ColorFill? PressedBackground = null,
    ColorFill? DisabledBackground = null,
    GlowStyle? HoverGlow = null)
{
    public Color? Text { get; init; }
    public Color? Border { get; init; }
}

/// <summary>
/// A theme panel shell whose fill and colors are all optional.
/// </summary>
public sealed record DevicePanelStyle(
    ColorFill? Background = null,
    Color? Border = null,
    Color? Text = null,
    Color? Muted = null,
    Color? Highlight = null);
