/*
 * Subclasses a ProgressBar's native window so that, while a palette is available and the bar is
 * not in marquee style, the control is drawn here instead of by the common control. Attach
 * registers at most one interceptor per bar, and the interceptor follows the bar's handle as it is
 * created and destroyed. WndProc suppresses background erasing, routes WM_PAINT and WM_PRINTCLIENT
 * to Paint, and lets value or range messages reach the control before invalidating. Paint draws
 * off-screen, using either classic rendering or a rounded, DPI-scaled track with a proportional
 * fill and a frame.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Themes a <see cref="ProgressBar"/> via WM_PRINTCLIENT / WM_PAINT on a message interceptor.
/// </summary>
internal sealed class ThemedProgress : NativeWindow
{
    private const int WmPaint = 0x000F;
    private const int WmEraseBkgnd = 0x0014;
    private const int WmPrintClient = 0x0318;

    /// <summary>
    /// Weak keys let a bar be collected while the table keeps its interceptor alive exactly as long
    /// as the bar, and lookups stop a second attachment.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgressBar, ThemedProgress> Attached = new();

    private readonly ProgressBar bar;
    private readonly Func<ThemePalette> palette;

    private ThemedProgress(ProgressBar bar, Func<ThemePalette> palette)
    {
        this.bar = bar;
        this.palette = palette;
        // A bar can receive a new handle after the old one is destroyed, so reassigning on every
        // creation keeps interception on the current window.
        bar.HandleCreated += (_, _) => AssignHandle(bar.Handle);
        bar.HandleDestroyed += (_, _) =>
        {
            if (Handle != IntPtr.Zero)
            {
                ReleaseHandle();
            }
        };
        // When attaching after the handle exists, HandleCreated has already fired, so the handle
        // is assigned immediately.
        if (bar.IsHandleCreated)
        {
            AssignHandle(bar.Handle);
        }
    }

    public static void Attach(Control control, Func<ThemePalette> palette)
    {
        // Non-progress controls, RendarenProgressBar instances and already attached bars return
        // unchanged, so repeated calls add nothing.
        if (control is not ProgressBar bar || control is RendarenProgressBar || Attached.TryGetValue(bar, out _))
        {
            return;
        }

        Attached.Add(bar, new ThemedProgress(bar, palette));
    }

    protected override void WndProc(ref Message m)
    {
        // The palette is read on every message, so a null palette hands painting back to the
        // native control at once.
        ThemePalette? p = palette();
        if (p is null || bar.Style == ProgressBarStyle.Marquee)
        {
            // The themed track fill is determinate-only, so the native marquee keeps its own paint job.
            base.WndProc(ref m);
            return;
        }

        switch (m.Msg)
        {
            case WmEraseBkgnd:
                // Returning 1 reports the background as erased, because Paint clears the whole
                // client area itself.
                m.Result = (IntPtr)1;
                return;

            case WmPaint:
                // BeginPaint and EndPaint validate the update region; without them Windows would
                // keep sending WM_PAINT.
                PaintStruct paint = default;
                nint hdc = BeginPaint(m.HWnd, ref paint);
                try
                {
                    using Graphics g = Graphics.FromHdc(hdc);
                    Paint(g, p);
                }
                finally
                {
                    EndPaint(m.HWnd, ref paint);
                }

                m.Result = IntPtr.Zero;
                return;

            case WmPrintClient:
                // Here WParam carries a device context supplied by the caller, so no BeginPaint
                // pairing is needed.
                using (Graphics g = Graphics.FromHdc(m.WParam))
                {
                    Paint(g, p);
                    m.Result = IntPtr.Zero;
                }

                return;
            case 0x0401: // PBM_SETPOS
            case 0x0402: // PBM_DELTAPOS
            case 0x0403: // PBM_SETSTEP
            case 0x0405: // PBM_SETRANGE
            case 0x0406: // PBM_SETRANGE32
            case 0x0410: // PBM_SETMARQUEE
                // Value/range changes go to the common control first; repaint with the themed look after it.
                base.WndProc(ref m);
                // Invalidating after the base call makes the repaint read the updated value and
                // range.
                bar.Invalidate();
                return;
        }

        base.WndProc(ref m);
    }

    private void Paint(Graphics target, ThemePalette p)
    {
        Rectangle rect = bar.ClientRectangle;
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        using BufferedGraphics buffer = BufferedGraphicsManager.Current.Allocate(target, rect);
        Graphics g = buffer.Graphics;

        // The nearest opaque ancestor colour fills the corners outside the rounded track, falling
        // back to the palette surface.
        g.Clear(ParentBack(bar) ?? p.Surface);

        if (p.ClassicRendering)
        {
            // Subtracting as long avoids overflow: Minimum int.MinValue and Maximum int.MaxValue
            // give a span of 4294967295.
            long span = (long)bar.Maximum - bar.Minimum;
            double classicFraction = span <= 0 ? 0 : (double)(bar.Value - bar.Minimum) / span;
            bool mirrored = bar.RightToLeft == RightToLeft.Yes && bar.RightToLeftLayout;
            ClassicControlPaint.Progress(g, rect, p, bar.DeviceDpi, classicFraction, mirrored);
            buffer.Render(target);
            return;
        }

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // The radius scales from 96 DPI and is capped at half the height, e.g. CornerRadius 4 at
        // 144 DPI gives 6, but a 10-pixel-high bar caps it at 5.
        float r = Math.Min(rect.Height / 2f, p.CornerRadius * bar.DeviceDpi / 96f);
        RectangleF track = new(0, 0, rect.Width, rect.Height);
        using (SolidBrush trackBrush = new(p.Raised))
        using (System.Drawing.Drawing2D.GraphicsPath trackPath = ThemePainter.RoundedPath(track, r))
        {
            g.FillPath(trackBrush, trackPath);
        }

        long range = (long)bar.Maximum - bar.Minimum;
        // For example, Minimum 0, Maximum 200 and Value 50 give 0.25; out-of-range values clamp to
        // 0 or 1.
        float fraction = range <= 0 ? 0 : Math.Clamp((float)(bar.Value - bar.Minimum) / range, 0f, 1f);
        if (fraction > 0f)
        {
            // A minimum-width sliver keeps a Value>Minimum bar from reading as zero.
            RectangleF fill = new(0, 0, Math.Max(track.Height, track.Width * fraction), track.Height);
            if (bar.RightToLeft == RightToLeft.Yes && bar.RightToLeftLayout)
            {
                // In mirrored layout the fill is anchored to the right edge instead of the left.
                fill.X = track.Width - fill.Width;
            }

            // Themes without a Focus layer fill with the body accent rather than drop the fill.
            ColorFill? focusFill = p.Focus?.Border ?? p.Focus?.Background;
            using System.Drawing.Drawing2D.GraphicsPath trackPath = ThemePainter.RoundedPath(track, r);
            System.Drawing.Drawing2D.GraphicsState state = g.Save();
            // Clipping to the track path keeps the fill's ends inside the rounded track.
            g.SetClip(trackPath);
            ThemePainter.Background(g, fill, r, focusFill, p.Accent, 1f);
            g.Restore(state);
        }

        using (Pen framePen = new(p.Border, 1f))
        using (System.Drawing.Drawing2D.GraphicsPath framePath = ThemePainter.RoundedPath(
            RectangleF.Inflate(track, -0.5f, -0.5f), Math.Max(0, r - 0.5f)))
        {
            g.DrawPath(framePen, framePath);
        }

        buffer.Render(target);
    }

    private static Color? ParentBack(Control control)
    {
        for (Control? parent = control.Parent; parent is not null; parent = parent.Parent)
        {
            // Only fully opaque parents count; translucent ones are skipped.
            if (parent.BackColor.A == 255)
            {
                return parent.BackColor;
            }
        }

        return null;
    }

    /// <summary>
    /// Mirrors the Win32 PAINTSTRUCT layout: device context, erase flag, paint rectangle, two flags
    /// and 32 reserved bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct PaintStruct
    {
        public nint Hdc;

        public int Erase;
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int Restore;
        public int IncUpdate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Reserved;
    }

    [DllImport("user32.dll")]
    private static extern nint BeginPaint(nint window, ref PaintStruct paint);

    [DllImport("user32.dll")]
    private static extern bool EndPaint(nint window, ref PaintStruct paint);
}
