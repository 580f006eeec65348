/*
 * Derives a metal-style pair and a contrasting engraving colour from the panel's text and muted
 * colours.
 */
using System;
using System.Drawing;

namespace RENDAREN.Theming;

/// <summary>The colour ramp used to paint a device panel.</summary>
public sealed record DevicePanelColors(
    Color Top, Color Bottom, Color Border, Color Text, Color Muted,
    Color Highlight, Color Tint = default)
{
    public Color MetalLight => Metallic(Text, 0.16f);
    public Color MetalDark => Metallic(Muted, 0.24f);

    /// <summary>
    /// Dark engraving on light metal and light engraving on dark metal, judged by the two metals'
    /// average brightness.
    /// </summary>
    public Color Engraving =>
        (MetalLight.GetBrightness() + MetalDark.GetBrightness()) / 2f > 0.5f
            ? Color.Black
            : Color.White;

    private Color Metallic(Color color, float tint)
    {
        var value = (int)Math.Round(color.R * 0.2126 + color.G * 0.7152 + color.B * 0.0722);
        // Without a tint the result is plain grey; otherwise the grey moves toward each tint
        // channel, e.g. luma 100 toward 200 at 0.16 gives 116.
        int Mix(int channel) => Tint.IsEmpty ? value : (int)Math.Round(value + (channel - value) * tint);
        return Color.FromArgb(color.A, Mix(Tint.R), Mix(Tint.G), Mix(Tint.B));
    }
}
