/*
 * Takes over painting of a single-row, top-aligned TabControl by subclassing its native window.
 * WndProc intercepts the paint messages, and Paint redraws the whole client area into a buffer,
 * drawing each tab as a chip through DrawChip. Per-page icons live in a static weak table keyed by
 * TabPage, so setting one needs no painter instance. Reserve gives the control a one-image
 * placeholder list so the native control leaves room for an icon. ApplyMetrics derives padding and
 * item height from font and DPI, while the mouse and focus handlers track the hovered tab and
 * repaint only the strip.
 */
using RENDAREN.Theming;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Dispose unhooks the handlers and releases the subclass; until then the painter follows handle
/// recreation through OnHandleDestroyed and OnHandleCreated.
/// </summary>
public sealed class PaletteTabPainter : NativeWindow, IDisposable
{
    private const int TcmFirst = 0x1300;
    /// <summary>
    /// The lParam packs horizontal padding into the low word and vertical padding into the high
    /// word, which is how ApplyMetrics sends it.
    /// </summary>
    private const int TcmSetPadding = TcmFirst + 43;
    /// <summary>
    /// Weak tables keep icon and placeholder data only as long as the page or control lives, and
    /// let the static SetIcon work without a painter.
    /// </summary>
    private static readonly ConditionalWeakTable<TabPage, TabSymbol> Symbols=
        new();
    private static readonly ConditionalWeakTable<TabControl,ImageList>
        Placeholders=new();
    private readonly TabControl tabs;
    private ThemePalette palette;
    /// <summary>
    /// Guards ApplyMetrics against being entered again while it is changing the control's sizes.
    /// </summary>
    private bool applying;
    /// <summary>
    /// Index of the tab under the mouse, or -1 when there is none.
    /// </summary>
    private int hot=-1;

    public PaletteTabPainter(TabControl tabs,ThemePalette palette)
    {
        this.tabs=tabs;
        this.palette=palette;
        tabs.HandleCreated+=OnHandleCreated;
        tabs.HandleDestroyed+=OnHandleDestroyed;
        tabs.MouseMove+=OnMouseMove;
        tabs.MouseLeave+=OnMouseLeave;
        tabs.FontChanged+=OnMetricsChanged;
        tabs.DpiChangedAfterParent+=OnMetricsChanged;
        tabs.GotFocus+=OnFocusChanged;
        tabs.LostFocus+=OnFocusChanged;
        // If the control already has a handle, it is subclassed now; otherwise OnHandleCreated
        // does it later.
        if(tabs.IsHandleCreated)
        {
            AssignHandle(tabs.Handle);
            ApplyMetrics();
        }
        // The lambda reads the field on each call, so the arrows pick up a palette set later
        // through SetPalette.
        TabScrollButtons.Attach(tabs,()=>this.palette);
        tabs.Invalidate();
    }

    /// <summary>
    /// Records the icon id and fallback for a page, replacing any earlier entry. If the page
    /// already sits on a tab control, the placeholder list is installed so the tab leaves room for
    /// the icon, and the strip repaints. A page added later gets its placeholder index the next
    /// time ApplyMetrics runs.
    /// </summary>
    public static void SetIcon(
        TabPage page,
        string id,
        LineIcon fallback)
    {
        ArgumentNullException.ThrowIfNull(page);
        Symbols.AddOrUpdate(page,new(id,fallback));
        if(page.Parent is TabControl tabs)
        {
            Reserve(tabs);
            tabs.Invalidate();
        }
    }

    /// <summary>
    /// Key under which RendarenIcons is asked for a tab icon; for example, the id "home" yields
    /// "tab.home".
    /// </summary>
    public static string IconKey(string id)=>"tab."+id;

    /// <summary>
    /// Assigns the icon only when the page has none yet: no recorded symbol, no image index and no
    /// image key, so a caller's own choice is left in place.
    /// </summary>
    internal static void SetDefaultIcon(
        TabPage page,
        string id,
        LineIcon icon)
    {
        if(Symbols.TryGetValue(page,out _)||
            page.ImageIndex>=0||page.ImageKey.Length>0)
            return;
        SetIcon(page,id,icon);
    }

    /// <summary>
    /// Never replaces an image list the caller set; it only installs or refreshes the painter's own
    /// placeholder list. That list holds one blank bitmap of 16 logical pixels, so the native
    /// control reserves icon room while DrawChip paints the real icon. At 144 DPI the size is
    /// round(16*144/96) = 24.
    /// </summary>
    private static void Reserve(TabControl tabs)
    {
        Placeholders.TryGetValue(tabs,out var own);
        if(tabs.ImageList!=null&&tabs.ImageList!=own)
            return;
        var size=(int)Math.Round(16*tabs.DeviceDpi/96F);
        if(own==null)
        {
            own=new ImageList{ColorDepth=ColorDepth.Depth32Bit};
            Placeholders.Add(tabs,own);
            // Disposes the placeholder list together with the control that uses it.
            tabs.Disposed+=(_,_)=>own.Dispose();
        }
        // Rebuilds the bitmap when the list is empty or a DPI change altered the wanted size.
        if(own.Images.Count==0||own.ImageSize.Width!=size)
        {
            own.Images.Clear();
            own.ImageSize=new(size,size);
            own.Images.Add(new Bitmap(size,size));
        }
        if(tabs.ImageList!=own)
            tabs.ImageList=own;
        // Pages without a symbol keep their own index; the check against 0 skips assignments that
        // would change nothing.
        foreach(TabPage page in tabs.TabPages)
            if(Symbols.TryGetValue(page,out _)&&page.ImageIndex!=0)
                page.ImageIndex=0;
    }

    /// <summary>
    /// The new palette takes effect on the next paint, which Invalidate requests; the scroll arrows
    /// read the same field through their callback.
    /// </summary>
    public void SetPalette(ThemePalette value)
    {
        palette=value;
        tabs.Invalidate();
    }

    /// <summary>
    /// Removes every handler added in the constructor and returns the window to its own procedure,
    /// then repaints so the native look returns.
    /// </summary>
    public void Dispose()
    {
        tabs.HandleCreated-=OnHandleCreated;
        tabs.HandleDestroyed-=OnHandleDestroyed;
        tabs.MouseMove-=OnMouseMove;
        tabs.MouseLeave-=OnMouseLeave;
        tabs.FontChanged-=OnMetricsChanged;
        tabs.DpiChangedAfterParent-=OnMetricsChanged;
        tabs.GotFocus-=OnFocusChanged;
        tabs.LostFocus-=OnFocusChanged;
        // Handle is zero when the control never had one or when OnHandleDestroyed has already
        // released it.
        if(Handle!=IntPtr.Zero) ReleaseHandle();
        if(!tabs.IsDisposed) tabs.Invalidate();
    }

    private void OnHandleCreated(object sender,EventArgs e)
    {
        AssignHandle(tabs.Handle);
        ApplyMetrics();
    }

    private void OnHandleDestroyed(object sender,EventArgs e)
    {
        // Releasing here lets OnHandleCreated subclass the new handle when the control recreates
        // it.
        ReleaseHandle();
    }

    private void OnMetricsChanged(object sender,EventArgs e)
    {
        ApplyMetrics();
    }

    private void OnFocusChanged(object sender,EventArgs e)
    {
        tabs.Invalidate(StripBounds());
    }

    /// <summary>
    /// Converts 96-DPI logical pixels to device pixels; for example, 14 at 120 DPI gives 17.5,
    /// which rounds to 18.
    /// </summary>
    private int Scale(int value)=>
        (int)Math.Round(value*tabs.DeviceDpi/96F);

    /// <summary>
    /// Only single-row, top-aligned strips are restyled, the same condition WndProc checks; other
    /// layouts keep native metrics and painting.
    /// </summary>
    private void ApplyMetrics()
    {
        if(applying||!tabs.IsHandleCreated||
            tabs.Alignment!=TabAlignment.Top||tabs.Multiline)
            return;
        applying=true;
        try
        {
            // Sets padding of 14 by 4 logical pixels: the horizontal value is masked to the low
            // word and the vertical value is shifted into the high word.
            SendMessage(
                tabs.Handle,
                TcmSetPadding,
                0,
                Scale(14)&0xFFFF|Scale(4)<<16);
            // Height is the font height plus 18 logical pixels, so a 15-pixel font at 96 DPI gives
            // 33. Fixed size mode keeps its width and never goes below the current item height;
            // otherwise width is 0.
            var height=tabs.Font.Height+Scale(18);
            var width=tabs.SizeMode==TabSizeMode.Fixed?tabs.ItemSize.Width:0;
            height=tabs.SizeMode==TabSizeMode.Fixed
                ?Math.Max(height,tabs.ItemSize.Height)
                :height;
            // Assigning a different size first makes the final assignment always a change from the
            // current value, even when the computed size equals it.
            tabs.ItemSize=new(width,height+1);
            tabs.ItemSize=new(width,height);
            // Placeholders are refreshed only when some page carries a symbol, which also resizes
            // the blank image after a DPI change.
            if(tabs.TabPages.Cast<TabPage>().Any(p=>Symbols.TryGetValue(p,out _)))
                Reserve(tabs);
        }
        finally {applying=false;}
    }

    /// <summary>
    /// Hit-tests every tab rectangle to find the hovered index and repaints only when that index
    /// changes; classic rendering skips the repaint because DrawChip draws no hover there.
    /// </summary>
    private void OnMouseMove(object sender,MouseEventArgs e)
    {
        var value=-1;
        for(var i=0;i<tabs.TabCount;i++)
            if(tabs.GetTabRect(i).Contains(e.Location)) {value=i;break;}
        if(value==hot) return;
        hot=value;
        if(!palette.ClassicRendering)
            tabs.Invalidate(StripBounds());
    }

    private void OnMouseLeave(object sender,EventArgs e)
    {
        if(hot==-1) return;
        hot=-1;
        if(!palette.ClassicRendering)
            tabs.Invalidate(StripBounds());
    }

    protected override void WndProc(ref Message m)
    {
        // For the restyled layout, erase (0x14) is reported as handled because Paint covers the
        // whole client area itself. Paint (0xF) draws between BeginPaint and EndPaint so the
        // update region is validated, and print-client (0x318) draws into the device context it
        // supplies. These values match the named constants in TabScrollButtons.
        if(tabs.Alignment==TabAlignment.Top&&!tabs.Multiline&&OperatingSystem.IsWindows())
        {
            if(m.Msg==0x14){m.Result=(IntPtr)1;return;}
            if(m.Msg==0xF)
            {
                PaintStruct paint=default;
                var hdc=BeginPaint(m.HWnd,ref paint);
                try
                {
                    using var g=Graphics.FromHdc(hdc);
                    Paint(g);
                }
                finally {EndPaint(m.HWnd,ref paint);}
                m.Result=IntPtr.Zero;
                return;
            }
            if(m.Msg==0x318)
            {
                using var g=Graphics.FromHdc(m.WParam);
                Paint(g);
                m.Result=IntPtr.Zero;
                return;
            }
        }
        // Other layouts and all other messages go to the native procedure.
        base.WndProc(ref m);
    }

    /// <summary>
    /// Area from the control's top to 4 logical pixels below the first tab, used to repaint hover
    /// and focus changes; it is empty when there are no tabs.
    /// </summary>
    private Rectangle StripBounds()
    {
        if(tabs.TabCount==0)
            return Rectangle.Empty;
        return new(0,0,tabs.Width,tabs.GetTabRect(0).Bottom+Scale(4));
    }

    /// <summary>
    /// Draws into a buffer and copies it to the target once. top and bottom bound all tab
    /// rectangles, forming the band that holds the chips; below it, after a 2-pixel gap, the
    /// selected page's colour fills the rest of the control.
    /// </summary>
    private void Paint(Graphics target)
    {
        var client=tabs.ClientRectangle;
        if(client.Width<=0||client.Height<=0) return;
        using var buffer=BufferedGraphicsManager.Current.Allocate(target,client);
        var g=buffer.Graphics;
        var selected=tabs.SelectedIndex;
        var top=int.MaxValue;
        var bottom=0;
        for(var i=0;i<tabs.TabCount;i++)
        {
            var value=tabs.GetTabRect(i);
            top=Math.Min(top,value.Top);
            bottom=Math.Max(bottom,value.Bottom);
        }
        // With no tabs, top is still int.MaxValue, so it falls back to 0.
        if(top==int.MaxValue) top=0;
        // Only fully opaque parent and page colours are used; anything else falls back to the
        // palette surface.
        var parent=tabs.Parent?.BackColor;
        var host=parent is {A:255}?parent.Value:palette.Surface;
        var panel=selected>=0&&selected<tabs.TabCount&&
            tabs.TabPages[selected].BackColor.A==255
            ?tabs.TabPages[selected].BackColor
            :palette.Surface;
        g.Clear(host);
        using(var page=new SolidBrush(panel))
            g.FillRectangle(
                page,
                0,
                bottom+Scale(2),
                client.Width,
                client.Height-bottom-Scale(2));
        g.SmoothingMode=SmoothingMode.AntiAlias;
        // Corner radius scaled by DPI, later capped at half the chip height so a chip rounds at
        // most into a pill.
        var radius=palette.CornerRadius*tabs.DeviceDpi/96F;
        var left=Scale(3);
        var gap=Scale(3);
        for(var i=0;i<tabs.TabCount;i++)
        {
            var raw=tabs.GetTabRect(i);
            // Tabs scrolled entirely outside the client area are skipped.
            if(raw.Right<0||raw.Left>client.Width) continue;
            // Each chip is inset 3 logical pixels from the tab's sides and from the band's top and
            // bottom. At 96 DPI, a tab spanning 10..90 in a band of 2..32 gives a chip of 13..87
            // by 5..29.
            var chip=Rectangle.FromLTRB(
                raw.Left+left,
                top+gap,
                raw.Right-left,
                bottom-gap);
            if(chip.Width<=0||chip.Height<=0) continue;
            DrawChip(
                g,
                tabs.TabPages[i],
                chip,
                i==selected,
                i==hot,
                Math.Min(radius,chip.Height/2F));
        }
        buffer.Render(target);
    }

    /// <summary>
    /// Classic palettes hand the face and focus mark to ClassicControlPaint. Otherwise a rounded
    /// chip is filled and outlined: the selected tab uses the surface colour with an accent border,
    /// and a hovered tab uses the selection colour. Icon and text are then laid out as one group
    /// centred in the chip.
    /// </summary>
    private void DrawChip(
        Graphics g,
        TabPage page,
        Rectangle chip,
        bool chosen,
        bool isHot,
        float radius)
    {
        if(palette.ClassicRendering)
        {
            ClassicControlPaint.Face(g,chip,palette,tabs.DeviceDpi,!chosen);
            if(chosen&&tabs.Focused)
                ClassicControlPaint.Focus(
                    g,
                    chip,
                    palette.Text,
                    palette.Raised,
                    tabs.DeviceDpi);
        }
        else
        {
            // The half-pixel inset keeps a 1-pixel antialiased outline on pixel boundaries inside
            // the chip.
            var bounds=new RectangleF(
                chip.X+.5F,
                chip.Y+.5F,
                chip.Width-1,
                chip.Height-1);
            ThemePainter.Background(
                g,
                bounds,
                radius,
                null,
                chosen?palette.Surface
                    :isHot?palette.Selection:palette.Raised,
                1);
            ThemePainter.Outline(
                g,
                bounds,
                radius,
                null,
                chosen?palette.Accent:palette.Border,
                chosen?Math.Max(1.5F,tabs.DeviceDpi/64F):1);
            // Focus ring: a faint accent outline 3 logical pixels inside the border, with its
            // radius reduced by the same amount but never below zero.
            if(chosen&&tabs.Focused)
                ThemePainter.Outline(
                    g,
                    RectangleF.Inflate(bounds,-Scale(3),-Scale(3)),
                    Math.Max(0,radius-Scale(3)),
                    null,
                    Color.FromArgb(90,palette.Accent),
                    1);
        }
        var hasIcon=Symbols.TryGetValue(page,out var symbol);
        var icon=Scale(16);
        var gap=Scale(6);
        var pad=Scale(8);
        var textWidth=TextRenderer.MeasureText(
            g,
            page.Text,
            tabs.Font,
            Size.Empty,
            TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|
            TextFormatFlags.NoPadding).Width;
        // At 96 DPI, text 60 wide plus a 16-pixel icon and a 6-pixel gap gives 82; in a chip 120
        // wide, x is left+19. A group wider than the chip starts at left+8.
        var width=textWidth+(hasIcon?icon+gap:0);
        var x=Math.Max(chip.Left+pad,chip.Left+(chip.Width-width)/2);
        if(hasIcon)
        {
            var symbolRect=new RectangleF(
                x,
                chip.Y+(chip.Height-icon)/2F,
                icon,
                icon);
            // The named icon is tried first, passed no tint when selected and the muted colour
            // otherwise; only if it can't be drawn is the LineIcon fallback used.
            if(!RendarenIcons.TryDraw(
                g,
                IconKey(symbol!.Id),
                symbolRect,
                chosen?null:palette.Muted))
            {
                if(chosen&&!palette.ClassicRendering)
                    LineIcons.DrawAccent(
                        g,
                        symbol.Fallback,
                        symbolRect,
                        palette.Accent,
                        palette.IsDark);
                else
                    LineIcons.Draw(
                        g,
                        symbol.Fallback,
                        symbolRect,
                        palette.Muted);
            }
            x+=icon+gap;
        }
        // The text box is at most the measured width plus one pixel and stops 4 logical pixels
        // before the chip's right edge, so long titles end in an ellipsis; its width is zero when
        // the icon already fills the chip.
        TextRenderer.DrawText(
            g,
            page.Text,
            tabs.Font,
            new Rectangle(
                x,
                chip.Y,
                Math.Max(0,Math.Min(textWidth+Scale(1),chip.Right-Scale(4)-x)),
                chip.Height),
            chosen&&!palette.ClassicRendering
                ?palette.Accent:palette.Text,
            TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|
            TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|
            TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Icon id looked up through IconKey, and the LineIcon drawn when that lookup fails.
    /// </summary>
    private sealed record TabSymbol(string Id,LineIcon Fallback);

    /// <summary>
    /// Mirrors the Win32 PAINTSTRUCT used by BeginPaint and EndPaint: device context, erase flag,
    /// paint rectangle, two reserved flags and 32 reserved bytes.
    /// </summary>
    private struct PaintStruct
    {
        public nint Hdc;
        public int Erase,
            Left,
            Top,
            Right,
            Bottom,
            Restore,
            IncUpdate;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst=32)]
        public byte[]? Reserved;
    }

    [DllImport("user32.dll")]
    private static extern nint BeginPaint(nint hwnd,ref PaintStruct paint);
    [DllImport("user32.dll")]
    private static extern bool EndPaint(nint hwnd,ref PaintStruct paint);
    [DllImport("user32.dll")]
    private static extern nint SendMessage(
        nint hwnd,
        int message,
        nint wParam,
        nint lParam);
}
