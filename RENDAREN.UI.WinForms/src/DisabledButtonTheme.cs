/*
 * Repaints disabled flat command buttons that have no image so their text shows in a caller-chosen
 * muted color instead of the system's disabled rendering. Each button gets one Paint handler,
 * recorded in a weak table so the record does not keep the button alive. The handler covers the
 * inner area with the button's own back color and redraws the text there.
 */
using System.Runtime.CompilerServices;

namespace RENDAREN.UI.WinForms;

/// <summary>Keeps native command buttons readable without dark-theme painting.</summary>
internal static class DisabledButtonTheme
{
    private static readonly ConditionalWeakTable<Button, object> Attached = new();

    internal static void Attach(Button button, Func<Color> muted)
    {
        // TryAdd fails if another call registered the button first, so either check ends the call
        // and no second handler is attached.
        if (Attached.TryGetValue(button, out _) || !Attached.TryAdd(button, new()))
            return;

        button.Paint += (_, e) =>
        {
            // Enabled, image-bearing and non-flat buttons keep their normal painting.
            if (button.Enabled || button.Image is not null || button.FlatStyle != FlatStyle.Flat)
                return;

            var bounds = button.ClientRectangle;
            // Shrinks the area by at least 2 pixels, or by one more than the border width, so the
            // fill never paints over the flat border.
            bounds.Inflate(
                -Math.Max(2, button.FlatAppearance.BorderSize + 1),
                -Math.Max(2, button.FlatAppearance.BorderSize + 1));

            using var background = new SolidBrush(button.BackColor);
            e.Graphics.FillRectangle(background, bounds);

            var flags = TextFormatFlags.WordBreak;
            // TopLeft and any unlisted alignment map to 0, which is the renderer's default
            // top-left placement.
            flags |= button.TextAlign switch
            {
                ContentAlignment.TopCenter => TextFormatFlags.HorizontalCenter,
                ContentAlignment.TopRight => TextFormatFlags.Right,
                ContentAlignment.MiddleLeft => TextFormatFlags.VerticalCenter,
                ContentAlignment.MiddleCenter => TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter,
                ContentAlignment.MiddleRight => TextFormatFlags.VerticalCenter | TextFormatFlags.Right,
                ContentAlignment.BottomLeft => TextFormatFlags.Bottom,
                ContentAlignment.BottomCenter => TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter,
                ContentAlignment.BottomRight => TextFormatFlags.Bottom | TextFormatFlags.Right,
                _ => 0
            };
            // With mnemonics off, an ampersand is drawn literally instead of underlining the next
            // character.
            if (!button.UseMnemonic)
                flags |= TextFormatFlags.NoPrefix;

            // The color is read on every paint, so a new muted color appears on the next repaint.
            TextRenderer.DrawText(
                e.Graphics, button.Text, button.Font, bounds, muted(), flags);
        };
    }
}
