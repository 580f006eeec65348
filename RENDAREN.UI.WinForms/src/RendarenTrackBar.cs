/*
 * Turns a stock TrackBar into a themed control once a palette is applied: reflected custom-draw
 * notifications are answered by painting the whole client area, in either a classic edge-and-face
 * style or a rounded modern style. Mouse and focus handlers record hot, pressed and keyboard-focus
 * state and invalidate, so the next paint shows that state. All geometry (channel, thumb, tick
 * positions) is read back from the native control with SendMessage, so drawing follows the native
 * layout. Until ApplyPalette is called, every message reaches the base class and the default
 * native drawing is used.
 */
using System.Runtime.InteropServices;
using RENDAREN.Theming;
namespace RENDAREN.UI.WinForms;
/// <summary>Native owner-drawn track bar painted with the current theme palette.</summary>
public class RendarenTrackBar : TrackBar,IPaletteAware
{
    /// <summary>
    /// Win32 values: a notification reflected back to the control, the custom-draw code, the
    /// pre-paint stage, the skip-default return flag, and track bar queries for tick positions,
    /// tick count, thumb and channel rectangles.
    /// </summary>
    private const int WmReflectNotify=0x204E,NmCustomDraw=-12,PrePaint=1,SkipDefault=4,
                        TbmGetTicPos=0x040F,TbmGetNumTics=0x0410,TbmGetThumbRect=0x0419,TbmGetChannelRect=0x041A;
    public void ApplyPalette(ThemePalette value)
    {
        palette=value;
        // Without a handle there is nothing to invalidate; the stored palette is used at the first
        // paint.
        if(IsHandleCreated)
            Invalidate();
    }
    protected override void OnValueChanged(EventArgs e)
    {
        base.OnValueChanged(e);
        Repaint();
    }
    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Repaint();
    }
    private void Repaint()
    {
        // With no palette the native control draws itself and tracks its own states, so no extra
        // invalidation is needed.
        if(palette is not null&&IsHandleCreated)
            Invalidate();
    }
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Focus counts as keyboard focus only when no mouse button is down, so a click does not
        // show the focus ring drawn at the end of Render.
        keyboardFocus=MouseButtons==MouseButtons.None;
        Repaint();
    }
    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        keyboardFocus=false;
        Repaint();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The hot state only changes when the pointer enters or leaves the thumb, so plain
        // movement causes no repaint.
        SetHot(Thumb().Contains(e.Location));
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHot(false);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        keyboardFocus=false;
        // Only the left button gives the pressed look.
        pressed=e.Button==MouseButtons.Left;
        Repaint();
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        pressed=false;
        Repaint();
    }
    private void SetHot(bool value)
    {
        // Skips the repaint when the state has not changed.
        if(hot==value)
            return;
        hot=value;
        Repaint();
    }
    protected override void WndProc(ref Message m)
    {
        // Only the header is read first, to check the notification code before the larger
        // custom-draw struct is read.
        if(m.Msg==WmReflectNotify&&palette is not null&&Marshal.PtrToStructure<NmHeader>(m.LParam).Code==NmCustomDraw)
        {
            NmCustomDrawInfo info=Marshal.PtrToStructure<NmCustomDrawInfo>(m.LParam);

            // Only the pre-paint stage with a device context is handled; the whole client area is
            // painted into a buffer and copied to the DC, and returning skip-default stops the
            // native control from drawing over it.
            if(info.DrawStage==PrePaint&&info.Dc!=0)
            {
                using BufferedGraphics graphics=BufferedGraphicsManager.Current.Allocate(info.Dc,ClientRectangle);

                Render(graphics.Graphics,palette);
                graphics.Render();
                m.Result=(nint)SkipDefault;
                return;
            }
        }
        base.WndProc(ref m);
    }
    private Rectangle Thumb()
    {
        // Mouse events can arrive before a handle exists; an empty rectangle then means the
        // pointer is never over the thumb.
        if(!IsHandleCreated)
            return Rectangle.Empty;
        NativeRect rect=default;
        _=SendMessage(Handle,TbmGetThumbRect,0,ref rect);
        return Rectangle.FromLTRB(rect.Left,rect.Top,rect.Right,rect.Bottom);
    }
    private Rectangle Channel()
    {
        NativeRect rect=default;
        _=SendMessage(Handle,TbmGetChannelRect,0,ref rect);
        // For vertical orientation the native rectangle is transposed, using Top and Bottom as X
        // and Left and Right as Y.
        return Orientation==Orientation.Vertical ? Rectangle.FromLTRB(rect.Top,rect.Left,rect.Bottom,rect.Right) : Rectangle.FromLTRB(rect.Left,rect.Top,rect.Right,rect.Bottom);
    }
    private void Render(Graphics graphics,ThemePalette currentPalette)
    {
        // Clearing with the nearest opaque ancestor color makes the control look transparent over
        // its parent.
        Color background=BackColorOf(this);

        graphics.Clear(background);
        bool vertical=Orientation==Orientation.Vertical;
        Rectangle channel=Channel();
        Rectangle thumb=Thumb();

        if(currentPalette.ClassicRendering)
        {
            // The track is at least 4 pixels; at 144 DPI it is 6, so in a 20-pixel-wide channel it
            // starts 7 pixels in.
            int track=Math.Max(4,this.LogicalToDeviceUnits(4));
            Rectangle trackBounds=
                vertical
                    ? new Rectangle(channel.Left+((channel.Width-track)/2),channel.Top,track,channel.Height)
                    : new Rectangle(channel.Left,channel.Top+((channel.Height-track)/2),channel.Width,track);

            ClassicControlPaint.Edge(graphics,trackBounds,this.DeviceDpi,true);
            Ticks(graphics,currentPalette.Text,channel,thumb,vertical);
            ClassicControlPaint.Face(graphics,thumb,currentPalette,this.DeviceDpi,pressed&&Enabled);
            if(Focused&&ShowFocusCues)
                ClassicControlPaint.Focus(graphics,ClientRectangle,currentPalette.Text,background,this.DeviceDpi);

            return;
        }
        graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode=System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // The accent color comes from the focus border, else the focus background, else the
        // palette accent.
        ColorFill? fill=currentPalette.Focus?.Border??currentPalette.Focus?.Background;
        Color foreground=Solid(fill)??currentPalette.Accent;
        float scale=this.DeviceDpi/96f;
        float trackSize=Math.Max(2,MathF.Round(4*scale));
        // Along the track the center follows the thumb's middle; across the track it follows the
        // channel's middle.
        PointF center=vertical
            ? new PointF(channel.Left+(channel.Width/2f),thumb.Top+(thumb.Height/2f))
            : new PointF(thumb.Left+(thumb.Width/2f),channel.Top+(channel.Height/2f));
        RectangleF rail=vertical
            ? new RectangleF(center.X-(trackSize/2),channel.Top,trackSize,channel.Height)
            : new RectangleF(channel.Left,center.Y-(trackSize/2),channel.Width,trackSize);

        using(SolidBrush brush=new(Enabled
            ? Blend(currentPalette.Border,currentPalette.Text,.25f)
            : Blend(currentPalette.Border,background,.4f)))
        using(var path=ThemePainter.RoundedPath(rail,trackSize/2))
            graphics.FillPath(brush,path);
        // The filled part runs from the start to the thumb center (horizontal) or from the thumb
        // center to the bottom (vertical), and is never shorter than trackSize, so its rounded
        // ends stay whole.
        RectangleF progress=vertical
            ? RectangleF.FromLTRB(rail.Left,Math.Min(rail.Bottom-trackSize,center.Y),rail.Right,rail.Bottom)
            : RectangleF.FromLTRB(rail.Left,rail.Top,Math.Max(rail.Left+trackSize,center.X),rail.Bottom);

        if(Enabled)
            ThemePainter.Background(graphics,progress,trackSize/2,fill,currentPalette.Accent);
        else
        {
            using SolidBrush brush=new(Blend(background,currentPalette.Muted,.45f));
            using var path=ThemePainter.RoundedPath(progress,trackSize/2);

            graphics.FillPath(brush,path);
        }
        Ticks(graphics,currentPalette.Muted,channel,thumb,vertical);
        float canvasSeven=MathF.Round(2.5f*scale);
        float sliderCapacity=vertical ? Width : Height;
        // The knob is 18 scaled pixels but shrinks to leave room for the focus ring. At scale 1,
        // canvasSeven is MathF.Round(2.5) = 2 under banker's rounding; with Height 30 the size is
        // min(18, 30-4-2) = 18.
        float size=Math.Min(MathF.Round(18*scale),sliderCapacity-(2*canvasSeven)-2);
        RectangleF control=new(center.X-(size/2),center.Y-(size/2),size,size);
        using(SolidBrush brush=new(!Enabled
            ? Blend(background,currentPalette.Muted,.12f)
            : pressed
                ? Blend(currentPalette.Raised,currentPalette.Text,.1f)
                : hot
                    ? Blend(currentPalette.Raised,currentPalette.Text,.05f)
                    : currentPalette.Raised))
            graphics.FillEllipse(brush,control);
        // Stroke width is rounded to half pixels: scale 1.5 gives Round(3.6)/2 = 2.
        float stroke=Math.Max(1,MathF.Round(1.2f*scale*2)/2);

        using(Pen pen=new(!Enabled
            ? Blend(currentPalette.Border,background,.4f)
            : hot||pressed||Focused
                ? foreground
                : Blend(currentPalette.Border,currentPalette.Text,.25f),stroke))
            graphics.DrawEllipse(pen,RectangleF.Inflate(control,-stroke/2,-stroke/2));
        // The inner dot shrinks when pressed and grows when hovered.
        float radius=size*(pressed ? .36f : hot ? .56f : .46f);
        RectangleF dot=new(center.X-(radius/2),center.Y-(radius/2),radius,radius);

        if(Enabled)
            ThemePainter.Background(graphics,dot,radius/2,fill,currentPalette.Accent);
        else
        {
            using SolidBrush brush=new(currentPalette.Muted);

            graphics.FillEllipse(brush,dot);
        }
        if(Focused&&keyboardFocus&&Enabled)
        {
            using Pen focusPen=new(Color.FromArgb(150,foreground),Math.Max(1,scale));

            graphics.DrawEllipse(focusPen,RectangleF.Inflate(control,canvasSeven,canvasSeven));
        }
    }
    private void Ticks(Graphics graphics,Color color,Rectangle channel,Rectangle thumb,bool vertical)
    {
        if(TickStyle==System.Windows.Forms.TickStyle.None)
            return;
        // The native count includes the first and last ticks, and only the interior ones can be
        // queried by index, so the two end positions are computed from the channel ends inset by
        // half the thumb.
        int count=(int)SendMessage(Handle,TbmGetNumTics,0,0);

        if(count<2)
            return;
        int inset=vertical ? thumb.Height/2 : thumb.Width/2;
        List<int> positions=[
            (vertical ? channel.Top : channel.Left)+inset,
            (vertical ? channel.Bottom : channel.Right)-inset,
        ];

        for(int index=0;index<count-2;index++)
            positions.Add((int)SendMessage(Handle,TbmGetTicPos,(nint)index,0));
        int gap=this.LogicalToDeviceUnits(3),length=this.LogicalToDeviceUnits(4);

        using Pen pen=new(color,Math.Max(1,this.DeviceDpi/96f));

        foreach(int position in positions)
        {
            // Ticks sit a small gap beyond the thumb edge on the side or sides chosen by
            // TickStyle.
            if(TickStyle is System.Windows.Forms.TickStyle.BottomRight or System.Windows.Forms.TickStyle.Both)
            {
                if(vertical)
                    graphics.DrawLine(pen,thumb.Right+gap,position,thumb.Right+gap+length,position);
                else
                    graphics.DrawLine(pen,position,thumb.Bottom+gap,position,thumb.Bottom+gap+length);
            }
            if(TickStyle is System.Windows.Forms.TickStyle.TopLeft or System.Windows.Forms.TickStyle.Both)
            {
                if(vertical)
                    graphics.DrawLine(pen,thumb.Left-gap-length,position,thumb.Left-gap,position);
                else
                    graphics.DrawLine(pen,position,thumb.Top-gap-length,position,thumb.Top-gap);
            }
        }
    }
    private static Color BackColorOf(Control control)
    {
        // Walks up the parent chain to the first fully opaque BackColor and falls back to
        // SystemColors.Control.
        for(Control? item=control;item is not null;item=item.Parent)
            if(item.BackColor.A==255)
                return item.BackColor;
        return SystemColors.Control;
    }
    private static Color? Solid(ColorFill? fill)
    {
        // Uses the solid color if set, else the middle gradient stop (three stops give index 1),
        // else null.
        return fill?.Solid??(fill?.Stops is {Count:>0} stops ? (Color?)stops[stops.Count/2].Color : null);
    }
    private static Color Blend(Color a,Color b,float amount)
    {
        // Linear blend with alpha forced to 255: a.R 0, b.R 200 and amount .25 give 50.
        return Color.FromArgb(255,(int)(a.R+((b.R-a.R)*amount)),(int)(a.G+((b.G-a.G)*amount)),(int)(a.B+((b.B-a.B)*amount)));
    }
    /// <summary>
    /// Sequential layouts matching the native RECT, NMHDR and NMCUSTOMDRAW structures that are
    /// marshalled from LParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {public int Left;
     public int Top;
     public int Right;
     public int Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct NmHeader
    {public nint From;
     public nint Id;
     public int Code; }
    [StructLayout(LayoutKind.Sequential)]
    private struct NmCustomDrawInfo
    {public NmHeader Header;
     public int DrawStage;
     public nint Dc;
     public NativeRect Bounds;
     public nint ItemSpec;
     public int ItemState;
     public nint ItemParam;}
    /// <summary>
    /// One overload fills a rectangle passed by reference; the other passes plain integer
    /// parameters.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="SendMessage")]
    private static extern nint SendMessage(nint window,int message,nint wParam,ref NativeRect lParam);
    [DllImport("user32.dll",EntryPoint="SendMessage")]
    private static extern nint SendMessage(nint window,int message,nint wParam,nint lParam);
    /// <summary>
    /// Null until ApplyPalette runs; while null, custom drawing and repaints are skipped.
    /// </summary>
    private ThemePalette? palette;
    private bool hot;
    private bool pressed;
    private bool keyboardFocus;
}
