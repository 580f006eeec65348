/*
 * Subclasses the up-down window a single-row tab control uses for its scroll arrows and paints the
 * two arrows itself in palette colours. Attach creates at most one instance per control through a
 * weak table. The instance re-runs Find on layout, resize, selection, handle and paint events,
 * because the arrow window can appear, disappear or be replaced. WndProc takes over painting and
 * tracks hover and press state from mouse messages, yet still forwards them so the native control
 * keeps scrolling. Render reads the up-down's range and position to grey out an arrow that can
 * move no further.
 */
using RENDAREN.Theming;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RENDAREN.UI.WinForms;

/// <summary>Owner-draws Win32 tab scroll arrows.</summary>
public sealed class TabScrollButtons:NativeWindow
{
    private const int WmPaint=0xF;
    private const int WmEraseBackground=0x14;
    private const int WmMouseMove=0x200;
    private const int WmMouseLeave=0x2A3;
    private const int WmPrint=0x317;
    private const int WmPrintClient=0x318;
    private const int WmLButtonDown=0x201;
    private const int WmLButtonUp=0x202;
    private const int WmCaptureChanged=0x215;
    private const int WmNcDestroy=0x82;
    /// <summary>
    /// Up-down messages that read the 32-bit range and position; Render uses them to decide which
    /// arrow is enabled.
    /// </summary>
    private const int UdmGetRange32=0x470;
    private const int UdmGetPos32=0x472;

    /// <summary>
    /// Keyed weakly by control, so each instance lives as long as its TabControl.
    /// </summary>
    private static readonly ConditionalWeakTable<TabControl,TabScrollButtons>
        Attached=new();
    private readonly TabControl tabs;
    /// <summary>
    /// A callback rather than a value, so a palette changed later is read on every render. It may
    /// return null, in which case Render only fills the background.
    /// </summary>
    private readonly Func<ThemePalette?> palette;
    /// <summary>
    /// Hovered arrow: 0 for left, 1 for right, -1 for none.
    /// </summary>
    private int hot=-1;
    private bool pressed;
    private bool tracking;

    /// <summary>
    /// Repeated calls for the same control reuse the first instance and ignore the new callback.
    /// </summary>
    public static void Attach(
        TabControl tabs,
        Func<ThemePalette?> palette)
    {
        Attached.GetValue(
            tabs,
            t=>new TabScrollButtons(t,palette));
    }

    private TabScrollButtons(TabControl tabs,Func<ThemePalette?> palette)
    {
        this.tabs=tabs;
        this.palette=palette;
        tabs.Layout+=(_,_)=>Find();
        tabs.Resize+=(_,_)=>Find();
        tabs.ControlAdded+=(_,_)=>Find();
        tabs.SelectedIndexChanged+=(_,_)=>Find();
        tabs.HandleCreated+=(_,_)=>Find();
        tabs.Paint+=(_,_)=>Find();
        Find();
    }

    /// <summary>
    /// Looks for the first up-down child of the tab control. If it is the window already
    /// subclassed, nothing changes; otherwise the old window is released and the new one, if any,
    /// is subclassed and repainted.
    /// </summary>
    private void Find()
    {
        if(!tabs.IsHandleCreated||!OperatingSystem.IsWindows())return;
        var found=FindWindowEx(
            tabs.Handle,
            0,
            "msctls_updown32",
            null);
        if(found==Handle)return;
        if(Handle!=IntPtr.Zero)ReleaseHandle();
        if(found!=0)
        {
            AssignHandle(found);
            InvalidateRect(found,0,false);
        }
    }

    protected override void WndProc(ref Message m)
    {
        switch(m.Msg)
        {
            // Reported as handled so the native erase doesn't run; Paint fills the whole client
            // area itself.
            case WmEraseBackground:
                m.Result=(IntPtr)1;
                return;
            case WmPaint:
                Paint();
                m.Result=IntPtr.Zero;
                return;
            // Print requests that carry a device context render straight into it, unbuffered.
            // Without a context, or if the client rectangle can't be read, they fall through to
            // the native procedure.
            case WmPrint or WmPrintClient when m.WParam!=IntPtr.Zero:
                if(GetClientRect(Handle,out var printed))
                {
                    using var g=Graphics.FromHdc(m.WParam);
                    Render(
                        g,
                        new(0,0,printed.Right,printed.Bottom));
                    m.Result=IntPtr.Zero;
                    return;
                }
                break;
            case WmMouseMove:
                // The low word of lParam is the client x; casting to short keeps negative
                // coordinates signed.
                var next=PartAt((short)(m.LParam.ToInt64()&0xFFFF));
                if(!tracking)
                {
                    // Leave tracking is requested once per entry, with flag 2 asking for
                    // WmMouseLeave; that case clears tracking so the next move asks again.
                    var track=new TrackMouse
                    {
                        Size=Marshal.SizeOf<TrackMouse>(),
                        Flags=2,
                        Window=Handle
                    };
                    tracking=TrackMouseEvent(ref track);
                }
                if(next!=hot)
                {
                    hot=next;
                    InvalidateRect(Handle,0,false);
                }
                break;
            case WmMouseLeave:
                tracking=false;
                hot=-1;
                InvalidateRect(Handle,0,false);
                break;
            case WmLButtonDown:
                pressed=true;
                InvalidateRect(Handle,0,false);
                break;
            // Losing capture ends the press as well, so the pressed look doesn't persist when the
            // button is released elsewhere.
            case WmLButtonUp or WmCaptureChanged:
                pressed=false;
                InvalidateRect(Handle,0,false);
                break;
        }
        // Every message still reaches the native up-down so scrolling keeps working. After button
        // messages the arrows are invalidated again, since the position, and with it which arrow
        // is enabled, may have changed.
        base.WndProc(ref m);
        if(m.Msg is WmLButtonDown or WmLButtonUp)
            InvalidateRect(Handle,0,false);
        if(m.Msg==WmNcDestroy)hot=-1;
    }

    /// <summary>
    /// The left half of the client area is part 0 and the right half is part 1; x at the midpoint
    /// counts as right, so width 40 with x 20 gives 1. If the client rectangle can't be read, the
    /// result is 0.
    /// </summary>
    private int PartAt(int x)
    {
        var found=GetClientRect(Handle,out var client);
        return found&&x>=(client.Right-client.Left)/2?1:0;
    }

    /// <summary>
    /// BeginPaint and EndPaint always pair up, even on the early return, so the update region is
    /// validated; drawing goes through a buffer copied to the window once.
    /// </summary>
    private void Paint()
    {
        PaintStruct paint=default;
        var hdc=BeginPaint(Handle,ref paint);
        try
        {
            if(hdc==0||
                !GetClientRect(Handle,out var clientRect)||
                clientRect.Right<=0||
                clientRect.Bottom<=0)
                return;
            var client=new Rectangle(
                0,
                0,
                clientRect.Right,
                clientRect.Bottom);
            using var target=Graphics.FromHdc(hdc);
            using var buffer=BufferedGraphicsManager.Current.Allocate(
                target,
                client);
            Render(buffer.Graphics,client);
            buffer.Render(target);
        }
        finally {EndPaint(Handle,ref paint);}
    }

    /// <summary>
    /// The background is the parent's colour when opaque, else the palette surface, else the system
    /// control colour, and nothing more is drawn without a palette. Each half, inset by one pixel,
    /// gets a chevron: left is enabled while pos &gt; min, right while pos &lt; max. Only an
    /// enabled, hovered arrow gets a background, accent while pressed and selection otherwise.
    /// </summary>
    private void Render(Graphics g,Rectangle client)
    {
        var theme=palette();
        var host=tabs.Parent?.BackColor is {A:255} value
            ?value:theme?.Surface??SystemColors.Control;
        g.Clear(host);
        if(theme==null)return;
        g.SmoothingMode=SmoothingMode.AntiAlias;
        g.PixelOffsetMode=PixelOffsetMode.HighQuality;
        var min=0;
        var max=0;
        SendMessage(Handle,UdmGetRange32,ref min,ref max);
        var pos=(int)SendMessage(Handle,UdmGetPos32,0,0);
        var dpiScale=tabs.DeviceDpi/96F;
        // half is the floor of width/2 and the right part takes the remainder, so width 35 gives
        // 17 and 18.
        var half=client.Width/2;
        for(var part=0;part<2;part++)
        {
            var rect=Rectangle.Inflate(
                new(
                    part==0?0:half,
                    0,
                    part==0?half:client.Width-half,
                    client.Height),
                -1,
                -1);
            var enabled=part==0?pos>min:pos<max;
            var active=enabled&&hot==part;
            if(active)
                ThemePainter.Background(
                    g,
                    rect,
                    Math.Min(
                        theme.CornerRadius*dpiScale,
                        rect.Height/2F),
                    null,
                    pressed
                        ?theme.Accent
                        :theme.Selection,
                    pressed?.35F:1);
            // size is 16% of the shorter side and serves as the chevron's half-height. A 24-pixel
            // square gives 3.84, so the arrow is 7.68 tall and 3.84 wide; direction -1 makes part
            // 0 point left.
            var size=Math.Min(rect.Width,rect.Height)*.16F;
            var x=rect.Left+rect.Width/2F;
            var y=rect.Top+rect.Height/2F;
            var direction=part==0?-1:1;
            // Colour is text when hovered, muted when merely enabled and border when disabled;
            // width is 1.5 logical pixels but never under 1.2.
            using var pen=new Pen(
                enabled?active?theme.Text:theme.Muted
                    :theme.Border,
                Math.Max(
                    1.2F,
                    1.5F*dpiScale))
            {
                StartCap=LineCap.Round,
                EndCap=LineCap.Round,
                LineJoin=LineJoin.Round
            };
            g.DrawLines(
                pen,
                new[]
                {
                    new PointF(x-direction*size/2,y-size),
                    new PointF(x+direction*size/2,y),
                    new PointF(x-direction*size/2,y+size)
                });
        }
    }

    /// <summary>
    /// Win32 RECT; GetClientRect reports Left and Top as 0, so Right and Bottom give the client
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect {public int Left,Top,Right,Bottom;}

    [StructLayout(LayoutKind.Sequential)]
    private struct PaintStruct
    {
        public nint Dc;
        public int Erase;
        public NativeRect Paint;
        public int Restore;
        public int IncUpdate;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst=32)]
        public byte[]? Reserved;
    }

    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Auto)]
    private struct TrackMouse
    {
        public int Size,Flags;
        public nint Window;
        public int HoverTime;
    }

    [DllImport("user32.dll",CharSet=CharSet.Unicode)]
    private static extern nint FindWindowEx(
        nint parent,
        nint after,
        string? className,
        string? title);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(
        nint window,
        out NativeRect rect);
    [DllImport("user32.dll")]
    private static extern nint BeginPaint(
        nint window,
        ref PaintStruct paint);
    [DllImport("user32.dll")]
    private static extern bool EndPaint(
        nint window,
        ref PaintStruct paint);
    [DllImport("user32.dll")]
    private static extern bool InvalidateRect(
        nint window,
        nint rect,
        bool erase);
    [DllImport("user32.dll")]
    private static extern bool TrackMouseEvent(ref TrackMouse track);
    [DllImport("user32.dll")]
    private static extern nint SendMessage(
        nint window,
        int message,
        nint wParam,
        nint lParam);
    /// <summary>
    /// Overload passing two ints by reference, used with UdmGetRange32 to receive the minimum and
    /// maximum.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessage(
        nint window,
        int message,
        ref int wParam,
        ref int lParam);
}
