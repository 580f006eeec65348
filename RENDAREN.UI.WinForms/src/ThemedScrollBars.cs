/*
 * Replaces the look of a control's native scroll bars with theme-coloured drawing while the native
 * bars keep handling input. For each attached control it subclasses the control's window and, for
 * each of its bars, places a small child window of the control's parent exactly over the native
 * bar. Almost every message the control receives triggers Sync, which reads each bar's geometry
 * and state with GetScrollBarInfo, converts it to parent coordinates and then moves, shows, hides
 * or repaints the overlays. The overlays paint through RenderBar and pass hit tests through, so
 * clicks and drags still reach the real bar. A weak table keeps one instance per control.
 */
using RENDAREN.Theming;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RENDAREN.UI.WinForms;

/// <summary>Paints real standard scroll bars from the active palette.</summary>
internal sealed class ThemedScrollBars : NativeWindow
{
    private const int ObjIdClient = unchecked((int)0xFFFFFFFC);
    private const int ObjIdVScroll = unchecked((int)0xFFFFFFFB);
    private const int ObjIdHScroll = unchecked((int)0xFFFFFFFA);
    private const int WmNcDestroy = 0x0082;
    private const int StateUnavailable = 0x0001;
    private const int StatePressed = 0x0008;
    private const int StateHot = 0x0080;
    private const int StateInvisible = 0x8000;
    /// <summary>
    /// Weak keys let the instance be collected together with its control, and GetValue in Attach
    /// creates at most one instance per control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, ThemedScrollBars> Attached = new();
    private readonly Control target;
    private readonly Func<ThemePalette?> palette;
    private readonly Bar[] bars;
    /// <summary>
    /// Guards Sync against re-entry. Sync sends messages that can come back into WndProc, which
    /// would call Sync again.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Object id of the bar whose thumb is being dragged, or 0. Bar.Read turns it into a pressed
    /// thumb state.
    /// </summary>
    private int pressedBar;

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);
    [DllImport("user32.dll")]
    private static extern nint GetWindowDC(nint window);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("user32.dll")]
    private static extern bool GetScrollBarInfo(nint window, int objectId, ref ScrollBarInfo info);
    [DllImport("user32.dll")]
    private static extern int MapWindowPoints(nint from, nint to, ref NativeRect rect, int points);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]
    private static extern nint GetParent(nint window);
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, int command);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, int flags);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")]
    private static extern bool InvalidateRect(nint window, nint rect, bool erase);
    [DllImport("user32.dll")]
    private static extern bool UpdateWindow(nint window);
    [DllImport("user32.dll")]
    private static extern nint BeginPaint(nint window, ref PaintStruct paint);
    [DllImport("user32.dll")]
    private static extern bool EndPaint(nint window, ref PaintStruct paint);

    public static void Attach(Control control, Func<ThemePalette?> palette)
    {
        // Forms and up-down controls are skipped, as is any control outside the listed types, so
        // Attach does nothing for them.
        if (control is Form or UpDownBase
            || control is not (ScrollBar or TextBoxBase or ListBox or TreeView or ListView or ScrollableControl))
        {
            return;
        }
        Attached.GetValue(control, control => new ThemedScrollBars(control, palette));
    }

    /// <summary>Recomputes geometry and repaints standard bars already attached to a control.</summary>
    public static void Refresh(Control control)
    {
        if (!Attached.TryGetValue(control, out var sync))
        {
            return;
        }
        // Geometry is re-read first, then every bar is repainted even if Sync found nothing
        // changed. This forces new palette colours onto the screen.
        sync.Sync();
        foreach (var bar in sync.bars)
        {
            bar.Repaint();
        }
    }

    /// <summary>Provides deterministic non-client geometry and pixels for GUI tests.</summary>
    internal static void PaintNonClientVertical(
        nint window, ThemePalette theme, Color track, int dpi, nint printDc = 0, bool thumbPressed = false)
    {
        // GetScrollBarInfo requires the structure's own size in Size before the call.
        var info = new ScrollBarInfo { Size = Marshal.SizeOf<ScrollBarInfo>() };
        if (!GetScrollBarInfo(window, ObjIdVScroll, ref info) || !GetWindowRect(window, out var windowRect)
            || (info.State0 & StateInvisible) is not 0
            || info.Bar.Right <= info.Bar.Left || info.Bar.Bottom <= info.Bar.Top)
        {
            return;
        }
        if (thumbPressed)
        {
            info.State3 |= StatePressed;
        }
        // The bar rectangle is in screen coordinates, so subtracting the window's screen origin
        // gives window-relative coordinates for the window DC. These cover the non-client area as
        // well.
        var area = Rectangle.FromLTRB(info.Bar.Left - windowRect.Left, info.Bar.Top - windowRect.Top,
            info.Bar.Right - windowRect.Left, info.Bar.Bottom - windowRect.Top);
        // A caller-supplied DC is used as is and is never released here. Only a DC obtained from
        // GetWindowDC is released in the finally block.
        var dc = printDc != 0 ? printDc : GetWindowDC(window);
        if (dc == 0)
        {
            return;
        }
        try
        {
            using var shown = Graphics.FromHdc(dc);
            // Drawing goes into an off-screen buffer the size of the bar and is copied out in one
            // step. The translation lets RenderBar draw from (0,0).
            using var buffer = BufferedGraphicsManager.Current.Allocate(shown, area);
            buffer.Graphics.TranslateTransform(area.X, area.Y);
            RenderBar(buffer.Graphics, info, true, theme, track, dpi / 96f);
            buffer.Render(shown);
        }
        finally
        {
            if (printDc == 0)
            {
                ReleaseDC(window, dc);
            }
        }
    }

    /// <summary>Provides the current vertical bar geometry to pixel tests.</summary>
    internal static bool TryGetVerticalBar(nint window, out Rectangle bar, out int arrow, out int thumbTop, out int thumbBottom)
    {
        var info = new ScrollBarInfo { Size = Marshal.SizeOf<ScrollBarInfo>() };
        // The out values are filled even when the bar is hidden or disabled. The return value
        // alone says whether they can be trusted. The rectangle is in screen coordinates, and the
        // thumb positions are offsets from the bar's start.
        var readable = GetScrollBarInfo(window, ObjIdVScroll, ref info)
            && (info.State0 & (StateInvisible | StateUnavailable)) is 0;
        bar = Rectangle.FromLTRB(info.Bar.Left, info.Bar.Top, info.Bar.Right, info.Bar.Bottom);
        (arrow, thumbTop, thumbBottom) = (info.LineButton, info.ThumbTop, info.ThumbBottom);
        return readable && bar.Height > 0 && thumbBottom > thumbTop;
    }

    /// <summary>Preserves native block geometry while replacing every visible control with theme drawing.</summary>
    internal static void RenderBar(
        Graphics graphics, ScrollBarInfo info, bool vertical, ThemePalette theme, Color track, float scale)
    {
        graphics.Clear(track);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        // Length runs along the scroll direction and thickness across it. Box maps a start and
        // size along the length to a rectangle spanning the full thickness.
        var length = vertical ? info.Bar.Bottom - info.Bar.Top : info.Bar.Right - info.Bar.Left;
        var thickness = vertical ? info.Bar.Right - info.Bar.Left : info.Bar.Bottom - info.Bar.Top;
        RectangleF Box(int start, int size) => vertical
            ? new RectangleF(0, start, thickness, size)
            : new RectangleF(start, 0, size, thickness);
        // Draws a raised 3D block: light edges on the top and left, dark edges on the bottom and
        // right. The two colours swap when pressed so the block looks sunken.
        void Face(RectangleF box, bool pressed)
        {
            if (box.Width <= 0 || box.Height <= 0)
            {
                return;
            }
            using var surface = new SolidBrush(theme.Raised);
            graphics.FillRectangle(surface, box);
            // The edge width follows the DPI scale, rounded, and is never less than 1. Scale 1.25
            // gives 1 and scale 2 gives 2.
            var stroke = Math.Max(1, (float)Math.Round(scale));
            using var light = new SolidBrush(pressed ? theme.Border : Color.White);
            using var dark = new SolidBrush(pressed ? Color.White : theme.Border);
            graphics.FillRectangle(light, box.Left, box.Top, box.Width, stroke);
            graphics.FillRectangle(light, box.Left, box.Top, stroke, box.Height);
            graphics.FillRectangle(dark, box.Left, box.Bottom - stroke, box.Width, stroke);
            graphics.FillRectangle(dark, box.Right - stroke, box.Top, stroke, box.Height);
        }

        var disabled = (info.State0 & StateUnavailable) is not 0;
        // State0 covers the whole bar. States 1 to 5 cover the start arrow, the page area before
        // the thumb, the thumb, the page area after it and the end arrow, matching the code's use
        // of 1, 3 and 5. If any part is hot or pressed, the modern thumb is drawn wider.
        var active = ((info.State0 | info.State1 | info.State2 | info.State3 | info.State4 | info.State5)
            & (StateHot | StatePressed)) is not 0;
        // On a short bar the arrow buttons are limited to half the length so they never overlap.
        // With LineButton 17 and length 30, each arrow takes 15.
        var arrow = Math.Min(info.LineButton, length / 2);
        if (theme.ClassicRendering)
        {
            // Classic GDI2 scroll blocks fill the full thickness and use the selection highlight color.
            graphics.Clear(theme.Selection);
            // Classic drawing uses hard pixel edges, so the antialiasing settings chosen above are
            // turned off again.
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.PixelOffsetMode = PixelOffsetMode.Default;
            if (arrow > 0)
            {
                Face(Box(0, arrow), (info.State1 & StatePressed) is not 0);
                Face(Box(length - arrow, arrow), (info.State5 & StatePressed) is not 0);
                Arrow(graphics, theme, Box(0, arrow), vertical, true, info.State1, disabled, scale);
                Arrow(graphics, theme, Box(length - arrow, arrow), vertical, false, info.State5, disabled, scale);
            }
            // A disabled bar, or one whose thumb has no extent, gets arrows but no thumb.
            if (!disabled && info.ThumbBottom > info.ThumbTop)
            {
                Face(Box(info.ThumbTop, info.ThumbBottom - info.ThumbTop), (info.State3 & StatePressed) is not 0);
            }
            return;
        }

        if (arrow > 0)
        {
            Arrow(graphics, theme, Box(0, arrow), vertical, true, info.State1, disabled, scale);
            Arrow(graphics, theme, Box(length - arrow, arrow), vertical, false, info.State5, disabled, scale);
        }
        if (!disabled && info.ThumbBottom > info.ThumbTop)
        {
            var pressed = (info.State3 & StatePressed) is not 0;
            // The thumb is inset from both sides by a share of the thickness. With thickness 17
            // the inset is 4.25 when active and about 5.78 when idle, giving a thumb about 8.5 or
            // 5.4 wide. It is also shortened by 1 at each end.
            var inset = thickness * (active ? .25F : .34F);
            var thumb = vertical
                ? RectangleF.FromLTRB(inset, info.ThumbTop + 1F, thickness - inset, info.ThumbBottom - 1F)
                : RectangleF.FromLTRB(info.ThumbTop + 1F, inset, info.ThumbBottom - 1F, thickness - inset);
            var fill = pressed ? theme.Accent : active ? theme.Muted : theme.Border;
            // A radius of half the smaller side rounds the thumb into a pill shape.
            ThemePainter.Background(graphics, thumb, Math.Min(thumb.Width, thumb.Height) / 2F, null, fill, 1);
        }
    }

    private static void Arrow(
        Graphics graphics, ThemePalette theme, RectangleF box, bool vertical, bool toStart,
        int state, bool disabled, float scale)
    {
        // In classic mode the arrow is either muted or text-coloured. Otherwise, in order of
        // priority: a disabled arrow uses the border colour, a pressed one the accent colour, a
        // hot one the text colour, and any other the muted colour.
        var color = theme.ClassicRendering
            ? disabled || (state & StateUnavailable) is not 0 ? theme.Muted : theme.Text
            : disabled || (state & StateUnavailable) is not 0
            ? theme.Border : (state & StatePressed) is not 0 ? theme.Accent
            : (state & StateHot) is not 0 ? theme.Text : theme.Muted;
        // Each arm of the chevron spans 18% of the smaller side of the box. In a 17 by 17 box, arm
        // is about 3.06. A vertical start arrow (direction -1) has its apex at the centre 1.53
        // above the two ends, so it points toward the start.
        var arm = Math.Min(box.Width, box.Height) * .18F;
        var center = new PointF(box.Left + box.Width / 2F, box.Top + box.Height / 2F);
        var direction = toStart ? -1F : 1F;
        PointF[] points = vertical
            ? [new PointF(center.X - arm, center.Y - direction * arm / 2F),
                new PointF(center.X, center.Y + direction * arm / 2F),
                new PointF(center.X + arm, center.Y - direction * arm / 2F)]
            : [new PointF(center.X - direction * arm / 2F, center.Y - arm),
                new PointF(center.X + direction * arm / 2F, center.Y),
                new PointF(center.X - direction * arm / 2F, center.Y + arm)];
        // The pen grows with the DPI scale and is never thinner than 1.2. At scale 1 it is 1.4
        // wide.
        using var pen = new Pen(color, Math.Max(1.2F, 1.4F * scale))
        {
            StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round,
        };
        graphics.DrawLines(pen, points);
    }

    private ThemedScrollBars(Control target, Func<ThemePalette?> palette)
    {
        this.target = target;
        this.palette = palette;
        // A ScrollBar control is itself the bar, so its client object is used and its orientation
        // comes from its type. Other controls get a vertical and a horizontal overlay.
        bars = target is ScrollBar
            ? [new Bar(this, ObjIdClient, target is VScrollBar)]
            : [new Bar(this, ObjIdVScroll, true), new Bar(this, ObjIdHScroll, false)];
        target.HandleCreated += (_, _) => { AssignHandle(target.Handle); Sync(); };
        // The overlays are child windows of the parent, so they are destroyed along with the
        // control's handle rather than left over an empty spot.
        target.HandleDestroyed += (_, _) =>
        {
            foreach (var bar in bars)
            {
                bar.Destroy();
            }
            if (Handle != IntPtr.Zero)
            {
                ReleaseHandle();
            }
        };
        target.VisibleChanged += (_, _) => Sync();
        target.ParentChanged += (_, _) => Sync();
        if (target is ScrollBar scrollBar)
        {
            scrollBar.ValueChanged += (_, _) => Sync();
        }
        // Covers a control whose handle already exists before Attach is called, since
        // HandleCreated will not fire for it.
        if (target.IsHandleCreated)
        {
            AssignHandle(target.Handle);
            Sync();
        }
    }

    protected override void WndProc(ref Message m)
    {
        const int nclButtonDown = 0xA1, htVScroll = 7, htHScroll = 6, lButtonDown = 0x0201;
        // A non-client press on either bar of a normal control, or any left press on a ScrollBar
        // control, is a candidate. The id of the bar it hit is kept only if the cursor is on that
        // bar's thumb.
        var pressed = m.Msg == nclButtonDown && (int)m.WParam is htVScroll or htHScroll
            ? (int)m.WParam == htVScroll ? ObjIdVScroll : ObjIdHScroll
            : m.Msg == lButtonDown && target is ScrollBar ? ObjIdClient : 0;
        if (pressed != 0 && ThumbHit(pressed))
        {
            // The pressed state is set and drawn before the default handling runs. The finally
            // clears it and redraws once that handling returns, even if it throws.
            pressedBar = pressed;
            Sync();
            try
            {
                base.WndProc(ref m);
            }
            finally
            {
                pressedBar = 0;
                Sync();
            }
            return;
        }
        base.WndProc(ref m);
        // No sync follows the non-client destroy message, since the window is going away.
        if (m.Msg is not WmNcDestroy)
        {
            Sync();
        }
    }

    private bool ThumbHit(int objectId)
    {
        var info = new ScrollBarInfo { Size = Marshal.SizeOf<ScrollBarInfo>() };
        if (!GetScrollBarInfo(Handle, objectId, ref info))
        {
            return false;
        }
        // Both the cursor and the bar rectangle are in screen coordinates, and ThumbTop and
        // ThumbBottom are offsets from the bar's start. With bar top 100, cursor Y 150 and thumb
        // 40 to 80, the position 50 is a hit.
        var point = Cursor.Position;
        var vertical = objectId is ObjIdVScroll || objectId is ObjIdClient && target is VScrollBar;
        var position = vertical ? point.Y - info.Bar.Top : point.X - info.Bar.Left;
        return position >= info.ThumbTop && position < info.ThumbBottom;
    }

    private void Sync()
    {
        if (syncing)
        {
            return;
        }
        syncing = true;
        try
        {
            var parent = target.Parent;
            // An overlay is shown only if there is a palette, a live visible window and a parent
            // whose handle exists. Otherwise every bar reads as invisible and Apply hides it.
            var usable = palette() is not null && Handle != IntPtr.Zero && !target.IsDisposed
                && parent is { IsHandleCreated: true } && IsWindowVisible(Handle);
            var parentHandle = usable ? parent!.Handle : IntPtr.Zero;
            foreach (var bar in bars)
            {
                bar.Read(usable, parentHandle);
            }
            // When both bars show, the vertical overlay is stretched down to the bottom of the
            // horizontal bar so it also covers the corner square between them.
            if (bars.Length == 2 && bars[0].Visible && bars[1].Visible)
            {
                bars[0].Bounds = Rectangle.FromLTRB(bars[0].Bounds.Left, bars[0].Bounds.Top,
                    bars[0].Bounds.Right, bars[1].Bounds.Bottom);
            }
            foreach (var bar in bars)
            {
                bar.Apply(parentHandle, Handle);
            }
        }
        finally
        {
            syncing = false;
        }
    }

    private Color TrackColor(ThemePalette theme)
    {
        // A ScrollBar control's track matches its container. A DataGridView uses its background
        // colour. A partly transparent BackColor falls back to the theme surface.
        var container = target is ScrollBar ? target.Parent : target;
        if (container is DataGridView grid)
        {
            return grid.BackgroundColor;
        }
        return container?.BackColor is { A: 255 } color ? color : theme.Surface;
    }

    /// <summary>
    /// Mirrors the native PAINTSTRUCT filled by BeginPaint.
    /// </summary>
    private struct PaintStruct
    {
        public nint Dc;
        public int Erase;
        public NativeRect Paint;
        public int Restore;
        public int IncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Reserved;
    }

    /// <summary>
    /// Mirrors the native SCROLLBARINFO. As a record struct it compares by value, which Bar.Apply
    /// uses to skip repainting when nothing changed.
    /// </summary>
    internal record struct ScrollBarInfo
    {
        public int Size;
        public NativeRect Bar;
        public int LineButton;
        public int ThumbTop;
        public int ThumbBottom;
        public int Reserved;
        public int State0;
        public int State1;
        public int State2;
        public int State3;
        public int State4;
        public int State5;
    }

    internal struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// A child window of the control's parent that sits over one native bar and only paints it. It
    /// keeps the last read state and the last painted state and where it was placed.
    /// </summary>
    private sealed class Bar(ThemedScrollBars owner, int objectId, bool vertical) : NativeWindow
    {
        private const int WmPaint = 0x000F;
        private const int WmEraseBackground = 0x0014;
        private const int WmNcHitTest = 0x0084;
        private const int HtTransparent = -1;
        private const int WsChild = 0x40000000;
        private const int WsClipSiblings = 0x04000000;
        private const int SwpNoActivate = 0x0010;
        private const int SwpNoZOrder = 0x0004;
        private const int SwpShowWindow = 0x0040;
        private const int SwHide = 0;
        private ScrollBarInfo info;
        private ScrollBarInfo painted;
        private Rectangle placed;
        private bool shown;

        public bool Visible { get; private set; }
        public Rectangle Bounds { get; set; }

        public void Read(bool usable, nint parent)
        {
            // Every early return leaves the bar marked invisible, so Apply hides it.
            Visible = false;
            if (!usable)
            {
                return;
            }
            var readInfo = new ScrollBarInfo { Size = Marshal.SizeOf<ScrollBarInfo>() };
            if (!GetScrollBarInfo(owner.Handle, objectId, ref readInfo))
            {
                return;
            }
            var native = readInfo.Bar;
            if ((readInfo.State0 & StateInvisible) is not 0 || native.Right <= native.Left
                || native.Bottom <= native.Top)
            {
                return;
            }
            // Converts the two corners of the bar from screen coordinates to the parent's client
            // coordinates, where the overlay window lives.
            MapWindowPoints(IntPtr.Zero, parent, ref native, 2);
            if (owner.pressedBar == objectId)
            {
                readInfo.State3 |= StatePressed;
            }
            info = readInfo;
            Bounds = Rectangle.FromLTRB(native.Left, native.Top, native.Right, native.Bottom);
            Visible = true;
        }

        public void Apply(nint parent, nint target)
        {
            if (!Visible)
            {
                if (Handle != IntPtr.Zero && shown)
                {
                    ShowWindow(Handle, SwHide);
                    shown = false;
                }
                return;
            }
            // A child window cannot be reused under a new parent here, so it is destroyed and
            // created again under the current parent.
            if (Handle != IntPtr.Zero && GetParent(Handle) != parent)
            {
                DestroyHandle();
            }
            if (Handle == IntPtr.Zero)
            {
                CreateHandle(new CreateParams { Parent = parent, Style = WsChild | WsClipSiblings });
                shown = false;
            }
            // Command 3 asks for the window just before the target in z-order. Placing the overlay
            // after that window puts it directly above the target, so it covers the native bar.
            var predecessor = GetWindow(target, 3);
            var restack = predecessor != Handle;
            // The window is moved only when its stacking, visibility or bounds changed. Otherwise
            // it is repainted only if the scroll state differs from what was last drawn.
            if (restack || !shown || Bounds != placed)
            {
                SetWindowPos(Handle, predecessor != 0 ? predecessor : IntPtr.Zero,
                    Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height,
                    SwpNoActivate | SwpShowWindow | (restack ? 0 : SwpNoZOrder));
                placed = Bounds;
                shown = true;
                Repaint();
            }
            else if (!info.Equals(painted))
            {
                Repaint();
            }
        }

        public void Repaint()
        {
            if (Handle == IntPtr.Zero)
            {
                return;
            }
            // The whole window is invalidated without erasing, and UpdateWindow then paints it
            // before returning.
            InvalidateRect(Handle, IntPtr.Zero, false);
            UpdateWindow(Handle);
        }

        public void Destroy()
        {
            if (Handle != IntPtr.Zero)
            {
                DestroyHandle();
            }
            shown = false;
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WmNcHitTest:
                    // Transparent hit testing lets mouse input fall through to the control
                    // beneath, so the native bar still scrolls.
                    m.Result = (IntPtr)HtTransparent;
                    break;
                case WmEraseBackground:
                    // Reporting the background as erased avoids a flash, since Paint covers the
                    // whole window.
                    m.Result = (IntPtr)1;
                    break;
                case WmPaint:
                    Paint();
                    m.Result = IntPtr.Zero;
                    break;
                case WmPrintClient:
                    if (m.WParam != IntPtr.Zero)
                    {
                        using var graphics = Graphics.FromHdc(m.WParam);
                        Render(graphics);
                    }
                    m.Result = IntPtr.Zero;
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        private void Paint()
        {
            var ps = new PaintStruct();
            var dc = BeginPaint(Handle, ref ps);
            try
            {
                // EndPaint in the finally runs even on this early return, so every BeginPaint is
                // paired with an EndPaint.
                if (dc == IntPtr.Zero || placed.Width <= 0 || placed.Height <= 0)
                {
                    return;
                }
                using var graphics = Graphics.FromHdc(dc);
                using var buffer = BufferedGraphicsManager.Current.Allocate(graphics, new Rectangle(Point.Empty, placed.Size));
                Render(buffer.Graphics);
                buffer.Render(graphics);
                // Recording what was drawn lets Apply skip repaints until GetScrollBarInfo reports
                // a different state.
                painted = info;
            }
            finally
            {
                EndPaint(Handle, ref ps);
            }
        }

        private const int WmPrintClient = 0x0318;

        private void Render(Graphics graphics)
        {
            var theme = owner.palette();
            if (theme is null)
            {
                // Without a palette the overlay is filled with the system control colour instead
                // of themed drawing.
                graphics.Clear(SystemColors.Control);
                return;
            }
            // The DPI scale comes from the target control, so the edges and arrow strokes grow
            // with the control's DPI. 96 maps to 1.
            RenderBar(graphics, info, vertical, theme, owner.TrackColor(theme), owner.target.DeviceDpi / 96F);
        }
    }
}
