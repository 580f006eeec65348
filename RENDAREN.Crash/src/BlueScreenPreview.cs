/*
 * A double-buffered control that paints itself: without a stop code it draws its Text centred on
 * its back colour, with one it draws a blue screen of a large face, the localized messages and the
 * stop code. Setting StopCode or Text invalidates, so the next paint shows it.
 */
using System.ComponentModel;

namespace RENDAREN.Crash;

/// <summary>A small picture of the blue screen for a kernel report's stop code, or the view's text when there is none.</summary>
public sealed class BlueScreenPreview : Control
{
    string? stopCode;

    public BlueScreenPreview()
    {
        // UserPaint with AllPaintingInWmPaint puts all drawing in OnPaint; double buffering avoids
        // flicker and ResizeRedraw repaints on every resize.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    /// <summary>The stop code shown on the blue screen; null shows <see cref="Control.Text"/> instead.</summary>
    [DefaultValue(null)]
    public string? StopCode
    {
        get => stopCode;
        set { stopCode = value; Invalidate(); }
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var bounds = ClientRectangle;
        // A 12-pixel margin on every side.
        bounds.Inflate(-12, -12);
        if (stopCode is null)
        {
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            return;
        }
        e.Graphics.Clear(Color.FromArgb(0, 120, 215));
        // The face font is three times the control's size and is disposed after each paint; its
        // measured height places the body text below it.
        using var large = new Font(Font.FontFamily, Font.Size * 3);
        var face = TextRenderer.MeasureText(":(", large);
        TextRenderer.DrawText(e.Graphics, ":(", large, bounds.Location, Color.White);
        // Math.Max keeps the height from going negative when the control is shorter than the face.
        var body = new Rectangle(bounds.X, bounds.Y + face.Height, bounds.Width, Math.Max(0, bounds.Height - face.Height));
        // The completion percentage is always 100.
        var text = string.Join("\n\n", Strings.Bsod_Problem, string.Format(Strings.Bsod_Complete, 100),
            Strings.Bsod_MoreInfo, Strings.Bsod_Support, string.Format(Strings.Bsod_StopCode, stopCode), Strings.Preview_Reconstructed);
        TextRenderer.DrawText(e.Graphics, text, Font, body, Color.White, TextFormatFlags.WordBreak | TextFormatFlags.Left);
    }
}
