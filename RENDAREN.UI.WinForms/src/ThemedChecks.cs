/*
 * Replaces the native look of CheckBox and RadioButton controls with painted indicators: a rounded
 * box or circle, or a toggle switch for checkboxes when the palette sets ToggleSwitches. Attach
 * creates at most one instance per control. That instance tracks hover, press and keyboard-focus
 * flags from the control's events and invalidates it, so Paint redraws with the current state.
 * Paint fills the client area, draws the glyph, then draws the text beside the rectangle the glyph
 * returns. For AutoSize controls, Widen adds right padding so the control is wide enough for the
 * glyph and gap, and PaintText takes that extra padding back out when placing text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Owner-draws themed indicators over native check and radio buttons.
/// </summary>
internal sealed class ThemedChecks
{
    /// <summary>
    /// The table holds each control weakly, so an attachment never keeps a control alive. It lets
    /// Attach skip controls it has already handled and lets Refresh find the instance for a
    /// control.
    /// </summary>
    private static readonly ConditionalWeakTable<ButtonBase, ThemedChecks> Attached = new();

    private readonly ButtonBase control;
    private readonly Func<ThemePalette?> palette;
    private bool hot;
    private bool pressed;
    private bool widening;
    private bool keyboardFocus;
    /// <summary>
    /// This is the right padding Widen last added. Widen removes it before measuring again, and
    /// PaintText excludes it from the text area.
    /// </summary>
    private int added;

    private ThemedChecks(ButtonBase control, Func<ThemePalette?> palette)
    {
        this.control = control;
        this.palette = palette;
        // System style hands drawing to the operating system. Switching to Flat keeps the control
        // on the managed paint path that the Paint handler below draws over.
        if (control.FlatStyle == FlatStyle.System)
        {
            control.FlatStyle = FlatStyle.Flat;
        }

        control.Paint += Paint;
        control.MouseEnter += (_, _) => { hot = true; control.Invalidate(); };
        // Leaving the control clears both flags, so a press dragged off the control does not stay
        // drawn as pressed.
        control.MouseLeave += (_, _) => { hot = pressed = false; control.Invalidate(); };
        control.MouseDown += (_, e) =>
        {
            // Only the left button counts as a press. Any mouse click hides the keyboard focus
            // halo.
            pressed = e.Button == MouseButtons.Left;
            keyboardFocus = false;
            control.Invalidate();
        };
        control.GotFocus += (_, _) =>
        {
            // Focus that arrives while no mouse button is held, such as from tabbing, counts as
            // keyboard focus and turns the halo on.
            keyboardFocus = Control.MouseButtons == MouseButtons.None;
            control.Invalidate();
        };
        control.LostFocus += (_, _) =>
        {
            keyboardFocus = false;
            control.Invalidate();
        };
        control.KeyUp += (_, e) =>
        {
            // Releasing Tab or Space shows the halo even when focus first came from a mouse click.
            if ((e.KeyCode == Keys.Tab || e.KeyCode == Keys.Space) && !keyboardFocus)
            {
                keyboardFocus = true;
                control.Invalidate();
            }
        };
        control.MouseUp += (_, _) => { pressed = false; control.Invalidate(); };
        // The width depends on the handle's DeviceDpi, the text and the font, so any change to
        // these measures again.
        control.HandleCreated += (_, _) => Widen();
        control.TextChanged += (_, _) => Widen();
        control.FontChanged += (_, _) => Widen();
        Widen();
    }

    /// <summary>
    /// Recomputes the width of an attached button and repaints it.
    /// </summary>
    public static void Refresh(Control control)
    {
        if (control is ButtonBase button && Attached.TryGetValue(button, out ThemedChecks? themed))
        {
            themed.Widen();
            button.Invalidate();
        }
    }

    /// <summary>
    /// Attaches owner drawing to native check and radio buttons once.
    /// </summary>
    public static void Attach(Control control, Func<ThemePalette?> palette)
    {
        // Checkboxes and radio buttons drawn as push buttons are left native, and so is every
        // other control type.
        bool eligible = control is CheckBox or RadioButton && !(control is CheckBox { Appearance: Appearance.Button } or RadioButton { Appearance: Appearance.Button });
        if (!eligible)
        {
            return;
        }

        var button = (ButtonBase)control;
        // A repeat call returns here, so the event handlers are never subscribed twice.
        if (Attached.TryGetValue(button, out _))
        {
            return;
        }

        Attached.Add(button, new ThemedChecks(button, palette));
    }

    /// <summary>
    /// Sizes are given at 96 DPI and scaled. At 192 DPI the scale is 2, the box is 32, the toggle
    /// is 68 wide and the gap is 14.
    /// </summary>
    private float Scale => control.DeviceDpi / 96f;
    private int BoxSize => (int)MathF.Round(16 * Scale);
    /// <summary>
    /// The palette is read on every access, so a change to ToggleSwitches alters the glyph width.
    /// Refresh then has to be called to widen the control again.
    /// </summary>
    private bool Toggle => control is CheckBox && palette()?.ToggleSwitches == true;
    private int GlyphWidth => Toggle ? (int)MathF.Round(34 * Scale) : BoxSize;
    private int Gap => (int)MathF.Round(7 * Scale);

    private void Widen()
    {
        // The flag stops re-entry while Padding is being set. Controls without AutoSize keep the
        // size their layout gives them.
        if (widening || !control.AutoSize)
        {
            return;
        }

        widening = true;
        try
        {
            Padding padding = control.Padding;
            // The earlier addition is removed first so the control's own preferred width is
            // measured without it. Otherwise the padding would grow on every call.
            padding.Right -= added;
            control.Padding = padding;
            int text = TextRenderer.MeasureText(control.Text, control.Font, Size.Empty, TextFormatFlags.SingleLine).Width;
            // Example at 96 DPI with a toggle, zero padding and 50 px of text: 0 + 1 + 34 + 7 + 50
            // + 2 = 94. If the control's preferred width is 70, then added is 24.
            int wanted = padding.Horizontal + 1 + GlyphWidth + Gap + text + (int)MathF.Round(2 * Scale);
            // The result is clamped at zero, so a control that is already wide enough gets no
            // extra padding.
            added = Math.Max(0, wanted - control.GetPreferredSize(Size.Empty).Width);
            padding.Right += added;
            control.Padding = padding;
        }
        finally
        {
            widening = false;
        }
    }

    /// <summary>
    /// Indeterminate counts as on, so the glyph is filled and shows a dash, or a centred thumb on a
    /// toggle.
    /// </summary>
    private static bool CheckedState(ButtonBase button) => button switch
    {
        CheckBox check => check.CheckState != CheckState.Unchecked,
        RadioButton radio => radio.Checked,
        _ => false,
    };

    private void Paint(object? sender, PaintEventArgs e)
    {
        ThemePalette? palette = this.palette();
        if (palette is null)
        {
            return;
        }

        Graphics g = e.Graphics;
        // The whole client area is covered first to hide the native flat drawing. The colour comes
        // from the first opaque ancestor.
        Color back = BackColorOf(control);
        using (var fill = new SolidBrush(back))
        {
            g.FillRectangle(fill, control.ClientRectangle);
        }

        bool on = CheckedState(control);
        bool enabled = control.Enabled;
        bool rtl = control.RightToLeft == RightToLeft.Yes;
        // The checked fill is the focus border, or else the focus background. The accent is that
        // fill's solid colour, or its middle gradient stop, or else palette.Accent.
        ColorFill? focusFill = palette.Focus?.Border ?? palette.Focus?.Background;
        Color accent = Solid(focusFill)
            ?? palette.Accent;
        // Antialiasing applies only to the glyph. Both modes are reset before the text is drawn.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        RectangleF glyph = Toggle
            ? PaintToggle(g, palette, back, on, enabled, rtl, focusFill, accent)
            : PaintBox(g, palette, back, on, enabled, rtl, focusFill, accent);
        g.SmoothingMode = SmoothingMode.Default;
        g.PixelOffsetMode = PixelOffsetMode.Default;
        PaintText(g, palette, back, glyph, enabled, rtl);
    }

    /// <summary>
    /// Top and Bottom sit 1 px inside the padding, and Middle centres between the paddings. With
    /// client height 24, no padding and a glyph height of 16, the top is (0 + 24 - 0 - 16) / 2 = 4.
    /// </summary>
    private int GlyphTop(int height) => Alignment(control) switch
    {
        VerticalAlignment.Top => control.Padding.Top + 1,
        VerticalAlignment.Bottom => control.ClientSize.Height - control.Padding.Bottom - height - 1,
        _ => (control.Padding.Top + control.ClientSize.Height - control.Padding.Bottom - height) / 2,
    };

    private RectangleF PaintToggle(Graphics g, ThemePalette p, Color back, bool on, bool enabled, bool rtl, ColorFill? focusFill, Color accent)
    {
        int width = GlyphWidth;
        // The track is at most 18 scaled pixels tall, at least 1, and 2 px shorter than the client
        // height so that it fits.
        int height = Math.Min((int)MathF.Round(18 * Scale), Math.Max(1, control.ClientSize.Height - 2));
        int left = rtl ? control.ClientSize.Width - control.Padding.Right - width - 1 : control.Padding.Left + 1;
        var track = new RectangleF(left, GlyphTop(height), width, height);
        float radius = height / 2f;
        bool indeterminate = control is CheckBox { CheckState: CheckState.Indeterminate };
        if (on && enabled)
        {
            ThemePainter.Background(g, track, radius, focusFill, p.Accent, 1);
            // A press darkens the track with black at alpha 40, and hover lightens it with white
            // at alpha 28.
            if (pressed || hot)
            {
                using var overlay = new SolidBrush(Color.FromArgb(pressed ? 40 : 28, pressed ? Color.Black : Color.White));
                using GraphicsPath path = ThemePainter.RoundedPath(track, radius);
                g.FillPath(overlay, path);
            }
        }
        else
        {
            using (var surface = new SolidBrush(!enabled ? Blend(back, p.Muted, on ? 0.3f : 0.12f) : hot ? Blend(p.Raised, p.Text, 0.06f) : p.Raised))
            using (GraphicsPath shape = ThemePainter.RoundedPath(track, radius))
            {
                g.FillPath(surface, shape);
            }

            // The stroke is 1.2 scaled pixels rounded to the nearest half pixel, with a minimum of
            // 1. At scale 2 this gives 2.5. The path is inset by half the stroke so the line stays
            // inside the track.
            float stroke = Math.Max(1f, MathF.Round(1.2f * Scale * 2) / 2);
            using var line = new Pen(!enabled ? Blend(p.Border, back, 0.4f) : hot || control.Focused ? accent : Blend(p.Border, p.Text, 0.3f), stroke);
            using GraphicsPath path = ThemePainter.RoundedPath(RectangleF.Inflate(track, -stroke / 2, -stroke / 2), Math.Max(0, radius - stroke / 2));
            g.DrawPath(line, path);
        }

        // At 96 DPI the height is 18 and the margin is 3. The diameter is then 12 and the travel
        // is 34 - 6 - 12 = 16. A checked thumb sits 19 px from the track's left edge, and an
        // indeterminate one sits 11 px from it.
        float margin = MathF.Round(3 * Scale);
        float diameter = height - margin * 2;
        float travel = width - margin * 2 - diameter;
        float amount = indeterminate ? 0.5f : on ? 1 : 0;
        if (rtl)
        {
            // In right-to-left layout the position is mirrored, so on is at the left.
            amount = 1 - amount;
        }

        // A press enlarges the thumb by 8%. The offset moves back by half the growth so the thumb
        // stays centred.
        float enlarge = pressed && enabled ? diameter * 1.08f : diameter;
        float offset = track.X + margin + travel * amount - (enlarge - diameter) / 2;
        float vertical = track.Y + (height - enlarge) / 2;
        using (var thumb = new SolidBrush(!enabled ? p.Muted : on ? Readable(accent) : Blend(p.Muted, p.Text, hot ? 0.35f : 0.15f)))
        {
            g.FillEllipse(thumb, offset, vertical, enlarge, enlarge);
        }

        // The halo is drawn only for enabled controls focused from the keyboard. It is inflated
        // outside the track by the ring distance.
        if (control.Focused && keyboardFocus && enabled)
        {
            float ring = MathF.Round(2.5f * Scale);
            using var halo = new Pen(Color.FromArgb(150, accent), Math.Max(1f, Scale));
            using GraphicsPath path = ThemePainter.RoundedPath(RectangleF.Inflate(track, ring, ring), radius + ring);
            g.DrawPath(halo, path);
        }

        // The track rectangle is returned so PaintText can place the text beside it.
        return track;
    }

    private RectangleF PaintBox(Graphics g, ThemePalette p, Color back, bool on, bool enabled, bool rtl, ColorFill? focusFill, Color accent)
    {
        int size = BoxSize;
        int height = Math.Min(size, Math.Max(1, control.ClientSize.Height - 2));
        bool radio = control is RadioButton;
        bool indeterminate = control is CheckBox { CheckState: CheckState.Indeterminate };
        int top = GlyphTop(height);
        int left = rtl
            ? control.ClientSize.Width - control.Padding.Right - height - 1
            : control.Padding.Left + 1;
        var box = new RectangleF(left, top, height, height);
        // A radio button is a full circle, and a checkbox has corners of 4 scaled pixels.
        float radius = radio ? height / 2f : MathF.Round(4 * Scale);
        if (on && enabled)
        {
            ThemePainter.Background(g, box, radius, focusFill, p.Accent, 1);
            if (pressed)
            {
                using var shade = new SolidBrush(Color.FromArgb(40, Color.Black));
                using GraphicsPath path = ThemePainter.RoundedPath(box, radius);
                g.FillPath(shade, path);
            }
            else if (hot)
            {
                using var tint = new SolidBrush(Color.FromArgb(28, Color.White));
                using GraphicsPath path = ThemePainter.RoundedPath(box, radius);
                g.FillPath(tint, path);
            }
        }
        else
        {
            using (var surface = new SolidBrush(!enabled ? Blend(back, p.Muted, 0.12f) : pressed ? Blend(p.Raised, p.Text, 0.1f) : hot ? Blend(p.Raised, p.Text, 0.05f) : p.Raised))
            using (GraphicsPath shape = ThemePainter.RoundedPath(box, radius))
            {
                g.FillPath(surface, shape);
            }

            Color ring = !enabled ? Blend(p.Border, back, 0.4f) : hot || control.Focused ? accent : Blend(p.Border, p.Text, 0.25f);
            float stroke = Math.Max(1f, MathF.Round(1.2f * Scale * 2) / 2);
            using var line = new Pen(ring, stroke);
            using GraphicsPath path = ThemePainter.RoundedPath(RectangleF.Inflate(box, -stroke / 2, -stroke / 2), Math.Max(0, radius - stroke / 2));
            g.DrawPath(line, path);
        }

        // The mark is also drawn on disabled controls, in the muted colour over a veil.
        if (on)
        {
            Color mark = enabled ? Readable(accent) : p.Muted;
            if (!enabled)
            {
                using var veil = new SolidBrush(Blend(back, p.Muted, 0.25f));
                using GraphicsPath path = ThemePainter.RoundedPath(box, radius);
                g.FillPath(veil, path);
            }

            if (radio)
            {
                // The radio dot is 40% of the box and centred in it.
                float diameter = height * 0.4f;
                using var dot = new SolidBrush(mark);
                g.FillEllipse(dot, box.X + (height - diameter) / 2, box.Y + (height - diameter) / 2, diameter, diameter);
            }
            else if (indeterminate)
            {
                using var dash = new Pen(mark, Math.Max(1.5f, 2 * Scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                // The dash runs from 28% to 72% of the box width at half its height.
                g.DrawLine(dash, box.X + height * 0.28f, box.Y + height / 2f, box.Right - height * 0.28f, box.Y + height / 2f);
            }
            else
            {
                // The tick's points are fractions of the box so it scales with it. At height 16
                // they fall at (3.84, 8.32), (6.72, 11.2) and (12.32, 5.12) from the box corner.
                using var check = new Pen(mark, Math.Max(1.5f, 1.9f * Scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                g.DrawLines(check,
                [
                    new PointF(box.X + height * 0.24f, box.Y + height * 0.52f),
                    new PointF(box.X + height * 0.42f, box.Y + height * 0.70f),
                    new PointF(box.X + height * 0.77f, box.Y + height * 0.32f),
                ]);
            }
        }

        if (control.Focused && keyboardFocus && enabled)
        {
            float ring = MathF.Round(2.5f * Scale);
            using var halo = new Pen(Color.FromArgb(150, accent), Math.Max(1f, Scale));
            using GraphicsPath path = ThemePainter.RoundedPath(RectangleF.Inflate(box, ring, ring), radius + ring);
            g.DrawPath(halo, path);
        }

        return box;
    }

    private void PaintText(Graphics g, ThemePalette p, Color back, RectangleF box, bool enabled, bool rtl)
    {
        // In left-to-right layout the text starts one gap after the glyph. In right-to-left layout
        // it ends one gap before it.
        int textLeft = rtl ? control.Padding.Left : (int)box.Right + Gap;
        // Only the caller's own right padding limits the text. The added part was reserved for the
        // glyph.
        int wrapping = Math.Max(0, control.Padding.Right - added);
        int textRight = rtl ? (int)box.Left - Gap : control.ClientSize.Width - wrapping;
        var bounds = new Rectangle(
            textLeft,
            control.Padding.Top,
            Math.Max(0, textRight - textLeft),
            Math.Max(0, control.ClientSize.Height - control.Padding.Vertical));
        // AutoSize controls keep one line, and others wrap. Both cut overflow with an ellipsis.
        TextFormatFlags flags = TextFormatFlags.VerticalCenter
            | (control.AutoSize ? TextFormatFlags.SingleLine : TextFormatFlags.WordBreak) | TextFormatFlags.EndEllipsis;
        if (rtl)
        {
            flags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
        }

        // With mnemonics off, & is drawn literally. With mnemonics on, it marks the access key and
        // its underline is hidden.
        if (!control.UseMnemonic)
        {
            flags |= TextFormatFlags.NoPrefix;
        }
        else
        {
            flags |= TextFormatFlags.HidePrefix;
        }

        TextRenderer.DrawText(g, control.Text, control.Font, bounds,
            enabled ? control.ForeColor : p.Muted, back, flags);
    }

    /// <summary>
    /// Only the vertical part of CheckAlign is used. The horizontal side follows RightToLeft.
    /// </summary>
    private static VerticalAlignment Alignment(ButtonBase button)
    {
        ContentAlignment alignment = button switch
        {
            CheckBox check => check.CheckAlign,
            RadioButton radio => radio.CheckAlign,
            _ => ContentAlignment.MiddleLeft,
        };

        return alignment switch
        {
            ContentAlignment.TopLeft or ContentAlignment.TopCenter or ContentAlignment.TopRight
                => VerticalAlignment.Top,
            ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight
                => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Middle,
        };
    }

    /// <summary>
    /// A colour with any transparency cannot serve as a solid fill, so the search walks up the
    /// parents. It falls back to SystemColors.Control if none is opaque.
    /// </summary>
    private static Color BackColorOf(Control control)
    {
        for (Control? cursor = control; cursor is not null; cursor = cursor.Parent)
        {
            if (cursor.BackColor.A == 255)
            {
                return cursor.BackColor;
            }
        }

        return SystemColors.Control;
    }

    private static Color? Solid(ColorFill? fill)
    {
        // With no solid colour, the middle stop is used: index 1 for three stops, index 2 for
        // four.
        return fill?.Solid ?? (fill?.Stops is { Count: > 0 } stops ? stops[stops.Count / 2].Color : null);
    }

    private static Color Readable(Color back) => RendarenButton.ContrastText(back);

    /// <summary>
    /// Each channel is interpolated linearly and truncated, and the alpha is forced to 255.
    /// Blend(Black, White, 0.25f) gives 63 in each channel.
    /// </summary>
    private static Color Blend(Color a, Color b, float amount)
    {
        return Color.FromArgb(255,
            (int)(a.R + (b.R - a.R) * amount),
            (int)(a.G + (b.G - a.G) * amount),
            (int)(a.B + (b.B - a.B) * amount));
    }

    private enum VerticalAlignment
    {
        Top,
        Middle,
        Bottom,
    }
}
