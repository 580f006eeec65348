/*
 * Paints a combo box's closed face in the current theme palette, and themes the frame and vertical
 * scrollbar of its drop-down list. When the themed face is on, WndProc takes over painting:
 * PaintFace buffers RenderFace, which draws either a classic bevelled look or a rounded surface,
 * button, chevron and rim, and hands the selected item to OnDrawItem. Theme changes, focus, hover,
 * drop-down and enabled changes repaint the face, and size, font, item-height and DPI messages
 * re-run PlaceEdit, which positions the native edit window inside the frame. PopupFrame subclasses
 * the list window once a handle exists, redraws its border and scrollbar after the system paints
 * them, and runs its own thumb drag by sending scroll messages to the list.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

using WinForms = System.Windows.Forms;

/// <summary>A themed combo box: the closed face, the frame and scrollbar of the drop-down list,
/// and, in an editable combo box, the placement of the text area.</summary>
public class RendarenComboBox : WinForms.ComboBox
{
    // The window messages handled here.
    private const int WmSize = 0x0005, WmSetFont = 0x0030, WmPaint = 0x000F;
    private const int WmEraseBackground = 0x0014, WmPrintClient = 0x0318;
    private const int WmDpiChangedAfterParent = 0x02e3;
    private const int CbSetItemHeight = 0x0153;

    /// <summary>
    /// GetComboBoxInfo supplies the child windows and their rectangles; the other imports map
    /// coordinates, move the edit window and run native begin/end painting.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetComboBoxInfo(IntPtr combo, ref ComboInfo info);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);
    [DllImport("user32.dll")] private static extern int MapWindowPoints(
        IntPtr from, IntPtr to, ref NativeRect points, int count);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(
        IntPtr window, IntPtr after, int x, int y, int width, int height, int flags);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(
        IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern IntPtr GetWindowDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32.dll")] private static extern IntPtr BeginPaint(IntPtr window, ref PaintStruct paint);
    [DllImport("user32.dll")] private static extern bool EndPaint(IntPtr window, ref PaintStruct paint);

    /// <summary>
    /// The theme source; its Changed event stays subscribed while it is set, and is unsubscribed
    /// when it is replaced or the control is disposed.
    /// </summary>
    private ThemeContext context;
    /// <summary>
    /// Subclasses the drop-down list's window; it is created once and reattached whenever a new
    /// handle is created.
    /// </summary>
    private readonly PopupFrame popup;
    /// <summary>
    /// True while the pointer is over the control; in the rounded look it selects Muted for the
    /// button face and rim.
    /// </summary>
    private bool hot;

    /// <summary>
    /// Setting the same context does nothing, so the handler is never added twice; a new context
    /// moves the Changed subscription and applies its palette at once. Setting null unsubscribes
    /// and keeps the current colours, because ApplyTheme returns when there is no palette.
    /// </summary>
    public ThemeContext ThemeContext
    {
        get => context;
        set
        {
            if (context == value)
                return;
            if (context != null)
                context.Changed -= ThemeChanged;
            context = value;
            if (context != null)
                context.Changed += ThemeChanged;
            ApplyTheme();
        }
    }

    /// <summary>
    /// Fixed owner drawing sends both list rows and the closed face's item through OnDrawItem; with
    /// IntegralHeight off, the list can take any height instead of a whole number of rows.
    /// </summary>
    public RendarenComboBox()
    {
        FlatStyle = WinForms.FlatStyle.Flat;
        DrawMode = WinForms.DrawMode.OwnerDrawFixed;
        IntegralHeight = false;
        popup = new PopupFrame(this);
    }

    /// <summary>
    /// For every style except Simple, the preferred height never drops below the current Height: a
    /// control that is 30 pixels tall stays 30 even when the base reports 23, so layout does not
    /// shrink it.
    /// </summary>
    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
    {
        var size = base.GetPreferredSize(proposedSize);
        if (DropDownStyle != WinForms.ComboBoxStyle.Simple)
            size.Height = Math.Max(size.Height, Height);
        return size;
    }

    /// <summary>
    /// Gates all themed face painting and edit placement; it needs a theme context, the style
    /// condition shown, and Windows, since the face relies on user32 calls.
    /// </summary>
    private bool OwnsFace => context != null && DropDownStyle != 0 && OperatingSystem.IsWindows();
    private bool Editable => DropDownStyle == WinForms.ComboBoxStyle.DropDown;

    /// <summary>The control is the target of typing: it is focused, its drop-down list is open,
    /// or, when editable, typing has gone into its text area.</summary>
    private bool Active => Focused || DroppedDown || (Editable && ContainsFocus);

    private void ThemeChanged(object sender, EventArgs e) => ApplyTheme();

    /// <summary>
    /// Copies the palette's input colours into BackColor and ForeColor, which the list scrollbar
    /// and the DrawItemEventArgs reuse, then re-places the edit window and repaints. It does
    /// nothing without a palette or after disposal, and invalidates only once a handle exists.
    /// </summary>
    private void ApplyTheme()
    {
        var palette = context?.Current;
        if (palette == null || IsDisposed)
            return;
        BackColor = PaletteControls.InputBackground(palette, true, true);
        ForeColor = PaletteControls.InputText(palette, true);
        PlaceEdit();
        if (IsHandleCreated)
            Invalidate();
    }

    /// <summary>Sets the editing area of an editable combo box inside the frame, centred between
    /// the top and bottom of the control. The drop-arrow button is left out of the bounds of the
    /// editing area.</summary>
    private void PlaceEdit()
    {
        // Measuring the edit window needs the editable style, a native handle, and a palette for
        // the frame width.
        if (!OwnsFace || !Editable || !IsHandleCreated || context == null)
            return;
        // Size must hold the structure's byte size before the call; GetComboBoxInfo then fills in
        // the edit (Item), button and list rectangles and handles.
        var info = new ComboInfo { Size = Marshal.SizeOf<ComboInfo>() };
        bool ok = GetComboBoxInfo(Handle, ref info);
        NativeRect op;
        // op is the edit window's current bounds, in screen coordinates.
        if (!ok || info.Item == IntPtr.Zero || !GetWindowRect(info.Item, out op))
            return;

        var palette = context.Current;
        int frame = PaletteControls.InputFrameWidth(palette, true, this.DeviceDpi, PaletteControls.InputRoom(this));
        // The edit keeps its own height unless the space inside the frame is smaller, and is
        // centred. With Height 30, frame 2 and a 20-pixel edit, height is min(20, 26) = 20 and top
        // is (30 - 20) / 2 = 5.
        int height = Math.Min(op.Bottom - op.Top, Height - 2 * frame);
        int top = (Height - height) / 2;
        SendMessage(info.Item, 0x00d3, (IntPtr)3, IntPtr.Zero);
        // The left edge uses the same 4-plus-TextPadding inset from the item rectangle as
        // OnDrawItem's text layout, and never enters the frame.
        int left = Math.Max(frame, TextLeft(info.ItemRect.Left));
        int arrow = info.ButtonRect.Right - info.ButtonRect.Left;
        // The right edge stops two logical pixels short of where RenderFace starts the button
        // face, so the edit stays clear of the button.
        int right = (int)ButtonLeft(palette, frame, arrow) - this.LogicalToDeviceUnits(2);
        // If the area is narrower than eight logical pixels or has no height, the edit is left
        // where it is.
        if (right - left < this.LogicalToDeviceUnits(8) || height <= 0)
            return;

        var area = op;
        // Converts the rectangle's two corner points from screen coordinates to the combo box's
        // client coordinates, so they can be compared with the target.
        MapWindowPoints(IntPtr.Zero, Handle, ref area, 2);
        // No move is made when the edit already sits at the target, because every size, font,
        // item-height and DPI message runs this method.
        if (area.Left == left && area.Top == top && area.Right == right &&
            area.Bottom == top + height)
            return;
        SetWindowPos(info.Item, IntPtr.Zero, left, top, right - left, height, 0x0014);
    }

    /// <summary>
    /// TextLeft and OnDrawItem's layout share this inset. TextPadding is a sixth of the font
    /// height, rounded up: a 15-pixel font gives ceil(2.5) = 3, so text starts 7 pixels into the
    /// item.
    /// </summary>
    private int TextLeft(int itemLeft) => itemLeft + 4 + TextPadding;
    private int TextPadding => (int)Math.Ceiling(Font.Height / 6.0);

    /// <summary>
    /// The style's corner radius is given at 96 DPI; it is scaled to the device DPI and capped at
    /// half the height so both arcs fit. A radius of 6 at 144 DPI becomes 9, but a 16-pixel-tall
    /// control caps it at 8.
    /// </summary>
    private float Radius(ThemePalette palette) =>
        Math.Min(PaletteControls.InputStyle(palette, true).CornerRadius * this.DeviceDpi / 96f, Height / 2f);

    /// <summary>
    /// The button's left edge is the arrow width in from the inner frame, moved further left by 30
    /// percent of how far the radius exceeds the frame, so the chevron clears the curved corner.
    /// Width 200, frame 1, radius 9 and arrow 17 give 200 - 1 - 2.4 - 17 = 179.6.
    /// </summary>
    private float ButtonLeft(ThemePalette palette, int frame, int arrowWidth) =>
        Width - frame - Math.Max(0, Radius(palette) - frame) * 0.3f - arrowWidth;

    /// <summary>Repaints the whole closed frame.</summary>
    private void Repaint()
    {
        if (OwnsFace && IsHandleCreated)
            Invalidate();
    }

    /// <summary>
    /// Hover only affects the rounded look, so classic rendering skips the repaint; with no
    /// context, the repaint does nothing because OwnsFace is false.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        hot = true;
        if (context?.Current.ClassicRendering != true)
            Repaint();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        hot = false;
        if (context?.Current.ClassicRendering != true)
            Repaint();
    }

    /// <summary>
    /// Each of these events can flip Focused, DroppedDown, ContainsFocus or Enabled, which choose
    /// the frame width, button face and rim colour, so the face is redrawn.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Repaint(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Repaint(); }
    protected override void OnEnter(EventArgs e) { base.OnEnter(e); Repaint(); }
    protected override void OnLeave(EventArgs e) { base.OnLeave(e); Repaint(); }
    protected override void OnDropDown(EventArgs e) { base.OnDropDown(e); Repaint(); }
    protected override void OnDropDownClosed(EventArgs e) { base.OnDropDownClosed(e); Repaint(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Repaint(); }

    /// <summary>
    /// A new handle brings a new list window, so the popup frame attaches to the list that
    /// GetComboBoxInfo reports, and the edit is placed now that native measurements exist.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var info = new ComboInfo { Size = Marshal.SizeOf<ComboInfo>() };
        if (OperatingSystem.IsWindows() && GetComboBoxInfo(Handle, ref info) && info.List != IntPtr.Zero)
            popup.Attach(info.List);
        PlaceEdit();
    }

    /// <summary>
    /// The list's subclass is released before the base tears the handle down.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        popup.Detach();
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// With the themed face on, erasing is reported as done, since PaintFace covers the whole
    /// client area, and WM_PAINT and WM_PRINTCLIENT with a device context are painted here instead
    /// of by the system. Every other message goes to the base first; afterwards, size, font,
    /// item-height and DPI messages re-place the edit window, because each can move or resize it.
    /// </summary>
    protected override void WndProc(ref WinForms.Message m)
    {
        if (OwnsFace)
        {
            switch (m.Msg)
            {
                case WmEraseBackground:  // The face paints its whole background
                    m.Result = (IntPtr)1;
                    return;
                case WmPaint:            // The themed face replaces the system's
                    // For WM_PAINT the WParam may carry a device context; when it is zero,
                    // PaintFace calls BeginPaint itself.
                    PaintFace(m.WParam);
                    m.Result = IntPtr.Zero;
                    return;
                case WmPrintClient when m.WParam != IntPtr.Zero:   // Printing into the given device context
                    PaintFace(m.WParam);
                    m.Result = IntPtr.Zero;
                    return;
            }
        }
        base.WndProc(ref m);
        if (m.Msg == WmSize || m.Msg == WmSetFont || m.Msg == CbSetItemHeight || m.Msg == WmDpiChangedAfterParent)
            PlaceEdit();
    }

    // ----- Painting: the frame replaces the system face -----

    private void PaintFace(IntPtr targetDc)
    {
        // BeginPaint and EndPaint are paired only when no device context is passed in; a supplied
        // one is drawn into and left to its sender.
        var paint = new PaintStruct();
        IntPtr target = targetDc != IntPtr.Zero ? targetDc : BeginPaint(Handle, ref paint);
        if (target == IntPtr.Zero)
            return;
        try
        {
            // The control is too small to draw a frame; the finally block still closes the paint
            // cycle with EndPaint.
            if (Width < 4 || Height < 4)
                return;
            using var screen = Graphics.FromHdc(target);
            // Drawing into an off-screen buffer the size of the client area and copying it across
            // in one step keeps half-drawn layers off the screen.
            using var buffered = BufferedGraphicsManager.Current.Allocate(screen, ClientRectangle);
            RenderFace(buffered.Graphics);
            buffered.Render(screen);
        }
        finally
        {
            if (targetDc == IntPtr.Zero)
                EndPaint(Handle, ref paint);
        }
    }

    private void RenderFace(Graphics graphics)
    {
        // context is non-null here, because PaintFace runs only when OwnsFace holds.
        var palette = context.Current;
        // Scale factor from 96 DPI, for example 1.5 at 144 DPI.
        float at = this.DeviceDpi / 96f;
        var client = ClientRectangle;
        float radius = Radius(palette);
        var panel = PaletteControls.InputBackground(palette, true, true);
        var rim = PaletteControls.InputBorder(palette, true);
        bool active = Active;

        if (palette.ClassicRendering)
        {
            // Classic rendering: the edge, the drop-down button's face and the focus rectangle
            graphics.Clear(panel);
            ClassicControlPaint.Edge(graphics, client, this.DeviceDpi, true);
            // The inset keeps the button inside the bevelled edge, and is at least 2 pixels even
            // below 100 percent scaling.
            int gap = Math.Max(2, this.LogicalToDeviceUnits(2));
            // The button is as wide as a vertical scrollbar but no narrower than 18 logical
            // pixels; its left edge is clamped to the inset so it still fits a very narrow
            // control.
            int arrowSpan = Math.Max(this.LogicalToDeviceUnits(18), WinForms.SystemInformation.VerticalScrollBarWidth);
            var arrow = Rectangle.FromLTRB(
                Math.Max(gap, Width - gap - arrowSpan), gap, Width - gap, Height - gap);
            ClassicControlPaint.Face(graphics, arrow, palette, this.DeviceDpi, DroppedDown);
            int arrowX = arrow.Left + arrow.Width / 2, arrowY = arrow.Top + arrow.Height / 2;
            // The triangle is centred in the button: with arrowHalf 3, its base runs from x - 3 to
            // x + 3 at y - 1 and its tip sits at y + 3.
            int arrowHalf = Math.Max(2, this.LogicalToDeviceUnits(3));
            using (var arrowInk = new SolidBrush(Enabled ? palette.Text : palette.Muted))
                graphics.FillPolygon(arrowInk, new Point[]
                {
                    new(arrowX - arrowHalf, arrowY - arrowHalf / 2), new(arrowX + arrowHalf, arrowY - arrowHalf / 2),
                    new(arrowX, arrowY + arrowHalf)
                });
            // The text area lies between the edge inset and the button, with its right edge
            // clamped so the width never goes negative; the editable style leaves this area to its
            // edit window.
            var text = Rectangle.FromLTRB(gap + 2, gap, Math.Max(gap + 2, arrow.Left - 2), Height - gap);
            if (!Editable && text.Width > 0 && text.Height > 0)
                OnDrawItem(new WinForms.DrawItemEventArgs(graphics, Font, text,
                    SelectedIndex, WinForms.DrawItemState.ComboBoxEdit |
                    (Enabled ? WinForms.DrawItemState.None : WinForms.DrawItemState.Disabled),
                    ForeColor, BackColor));
            // The focus rectangle is drawn around the text area only while the control has focus
            // and its list is closed.
            if (Focused && !DroppedDown)
                ClassicControlPaint.Focus(graphics, text, palette.Text, panel, this.DeviceDpi);
            return;
        }

        // The control's square field, which only the rounded frame lets show through
        if (radius > 0)
            WinForms.ButtonRenderer.DrawParentBackground(graphics, ClientRectangle, this);
        else
            graphics.Clear(panel);

        // Rounded shapes use antialiasing with a half-pixel offset; item text switches
        // antialiasing off for its own drawing.
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;

        // The surface
        ThemePainter.Background(graphics, client, radius, null, panel, 1f);

        // Native rectangles are used when GetComboBoxInfo succeeds. Otherwise the button width
        // falls back to a scrollbar's width, and the item area is estimated as a 3-pixel inset up
        // to the button.
        var info = new ComboInfo { Size = Marshal.SizeOf<ComboInfo>() };
        bool located = GetComboBoxInfo(Handle, ref info);
        int arrowWidth = located ? info.ButtonRect.Right - info.ButtonRect.Left
                                 : WinForms.SystemInformation.VerticalScrollBarWidth;
        // The frame width comes from the palette and depends on whether the control is active and
        // enabled; fill is the client area inside the frame.
        int frame = PaletteControls.InputFrameWidth(palette, active && Enabled, this.DeviceDpi, PaletteControls.InputRoom(this));
        var fill = Rectangle.Inflate(client, -frame, -frame);
        float buttonLeft = ButtonLeft(palette, frame, arrowWidth);
        var item = located
            ? Rectangle.FromLTRB(info.ItemRect.Left, info.ItemRect.Top, info.ItemRect.Right, info.ItemRect.Bottom)
            : Rectangle.FromLTRB(3, 3, (int)buttonLeft - 1, Height - 3);
        // focus is the theme's focus fill, used only while active and enabled. face picks the
        // button colour: rim when disabled, Accent when active, Muted when hovered, and rim
        // otherwise.
        var focus = active && Enabled ? palette.Focus?.Border : null;
        var face = !Enabled ? rim : active ? palette.Accent : hot ? palette.Muted : rim;

        // The drop-down button's face, clipped to the button
        var clip = graphics.Clip;
        // The whole rounded surface is painted but clipped to the right of buttonLeft, so the
        // button takes the control's right-hand rounded corners; the previous clip is restored
        // afterwards.
        graphics.SetClip(RectangleF.FromLTRB(buttonLeft, 0, Width, Height));
        ThemePainter.Background(graphics, client, radius, focus, face, 1f);
        graphics.Clip = clip;

        // The selected item is drawn here; an editable combo box shows its own edit control.
        if (!Editable && item.Width > 0 && item.Height > 0)
        {
            // Item text is drawn without antialiasing, and the mode is switched back on for the
            // chevron and rim.
            graphics.SmoothingMode = SmoothingMode.None;
            var state = WinForms.DrawItemState.ComboBoxEdit |
                (Enabled ? WinForms.DrawItemState.None : WinForms.DrawItemState.Disabled);
            OnDrawItem(new WinForms.DrawItemEventArgs(graphics, Font, item,
                SelectedIndex, state, ForeColor, BackColor));
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
        }

        // The chevron, in whichever of text and surface colour stands out more against the button's face
        float half = 3.5f * at;
        // The chevron is centred horizontally in the button and vertically in the inner fill, and
        // extends 3.5 logical pixels to each side.
        float x = buttonLeft + arrowWidth / 2f, y = fill.Top + fill.Height / 2f;
        // The chevron takes whichever of the text and surface colours differs more in brightness
        // from the button face. A face of 0.8 with text at 0.1 (difference 0.7) and surface at
        // 0.95 (difference 0.15) picks the text colour; a disabled control uses Muted.
        float faceBrightness = Brightness(focus, face);
        var symbol = PaletteControls.InputText(palette, true);
        using var ink = new Pen(
            !Enabled ? palette.Muted :
            Math.Abs(faceBrightness - Brightness(null, symbol)) >=
            Math.Abs(faceBrightness - Brightness(null, panel)) ? symbol : panel,
            Math.Max(1.2f, 1.6f * at)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        graphics.DrawLines(ink, new[]
        {
            new PointF(x - half, y - half / 2), new PointF(x, y + half / 2), new PointF(x + half, y - half / 2)
        });

        // The rim: the theme's focus line while active
        if (active && Enabled)
            ThemePainter.Frame(graphics, client, radius, palette.Focus?.Border, palette.Accent, frame);
        else
            ThemePainter.Frame(graphics, client, radius, null, Enabled && hot ? palette.Muted : rim, 1f);
    }

    /// <summary>
    /// A gradient counts as the mean brightness of its stops; otherwise its solid colour is used,
    /// or the fallback when the fill is null or has no solid colour.
    /// </summary>
    private static float Brightness(ColorFill fill, Color fallback)
    {
        var stops = fill?.Stops;
        if (stops != null && stops.Count > 0)
            return stops.Average(stop => Brightness(stop.Color));
        return Brightness(fill?.Solid ?? fallback);
    }

    /// <summary>
    /// Draws both list rows and the closed face's item. Colours come from the palette when there is
    /// one, and otherwise from BackColor, ForeColor and system colours.
    /// </summary>
    protected override void OnDrawItem(WinForms.DrawItemEventArgs e)
    {
        var palette = context?.Current;
        var fill = palette != null ? PaletteControls.InputBackground(palette, true, true) : BackColor;
        var text = Enabled
            ? palette != null ? PaletteControls.InputText(palette, true) : ForeColor
            : palette?.Muted ?? SystemColors.GrayText;
        var selectedFill = palette?.Selection ?? SystemColors.Highlight;
        // The selection fill applies only to highlighted list rows, never to the closed face's
        // item, which carries ComboBoxEdit.
        bool selected = (e.State & WinForms.DrawItemState.Selected) != 0 &&
            (e.State & WinForms.DrawItemState.ComboBoxEdit) == 0;

        // Empty bounds draw nothing at all.
        if (e.Bounds.Width <= 0 || e.Bounds.Height <= 0)
            return;
        if (selected && palette != null)
            ThemePainter.Selection(e.Graphics, e.Bounds, palette, fill, true, this.DeviceDpi / 96f);
        else
            using (var brush = new SolidBrush(selected ? selectedFill : fill))
                e.Graphics.FillRectangle(brush, e.Bounds);
        // An index outside the items, such as SelectedIndex -1 when nothing is chosen, leaves only
        // the background.
        if (e.Index < 0 || e.Index >= Items.Count)
            return;

        // Text is inset by 4 plus TextPadding on both sides, matching TextLeft, then vertically
        // centred, cut with an ellipsis, and shown with & characters taken literally.
        var layout = Rectangle.Inflate(e.Bounds, -4 - TextPadding, 0);
        WinForms.TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, layout,
            text, WinForms.TextFormatFlags.EndEllipsis | WinForms.TextFormatFlags.NoPrefix |
            WinForms.TextFormatFlags.VerticalCenter | WinForms.TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Managed teardown unhooks the theme's Changed handler and releases the list subclass before
    /// the base disposes the control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && context != null)
            context.Changed -= ThemeChanged;
        if (disposing)
            popup.Detach();
        base.Dispose(disposing);
    }

    /// <summary>The brightness of a colour, as a figure between 0 and 1.</summary>
    internal static float Brightness(Color c) => (0.299f * c.R + 0.587f * c.G + 0.114f * c.B) / 255f;

    // ----- The frame of the drop-down list -----

    /// <summary>The drop-down list's box, taken over for the theme by subclassing its handle: its
    /// border, drawn in the theme's focus line, and its scrollbar, outlined by hand.</summary>
    private sealed class PopupFrame : WinForms.NativeWindow
    {
        /// <summary>
        /// Source of the theme palette, the DPI and the background colour.
        /// </summary>
        private RendarenComboBox owner;
        private const int WmNcPaint = 0x0085, WmPrint = 0x0317, PrfNonClient = 0x0002;
        private const int WmNcLButtonDown = 0x00a1, WmMouseMove = 0x0200;
        private const int WmLButtonUp = 0x0202;
        private const int WmVScroll = 0x0115, HtVScroll = 7;
        private const int SbThumbPosition = 4, SbThumbTrack = 5, SbEndScroll = 8;
        private const int SbVert = 1;

        /// <summary>
        /// Mirrors the native scroll-info layout: Size must hold its byte size, and Mask selects
        /// which fields GetScrollInfo fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ScrollInfo
        {
            public int Size, Mask, Min, Max;
            public uint Page;
            public int Position, TrackPosition;
        }

        [DllImport("user32.dll")] private static extern bool GetScrollInfo(IntPtr window, int bar, ref ScrollInfo info);
        [DllImport("user32.dll")] private static extern int GetScrollPos(IntPtr window, int bar);
        [DllImport("user32.dll")] private static extern IntPtr GetCapture();
        [DllImport("user32.dll")] private static extern IntPtr SetCapture(IntPtr window);
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(
            IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// True from a press on the thumb until the button is released or a move arrives without
        /// it; while it is true, mouse moves and button-up are consumed here.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// grabOffset is the pointer's distance below the thumb's top at the press, so the thumb
        /// does not jump under the pointer; dragPosition is the last position sent to the list.
        /// </summary>
        private int grabOffset, dragPosition;

        public PopupFrame(RendarenComboBox owner) => this.owner = owner;

        /// <summary>
        /// Attaching the handle already held does nothing; a different handle first releases the
        /// old one, since a NativeWindow holds one handle at a time.
        /// </summary>
        public void Attach(IntPtr list)
        {
            if (Handle == list)
                return;
            Detach();
            AssignHandle(list);
        }

        /// <summary>
        /// Releases only when a handle is held, so repeated calls do nothing.
        /// </summary>
        public void Detach()
        {
            if (Handle != IntPtr.Zero)
                ReleaseHandle();
        }

        protected override void WndProc(ref WinForms.Message m)
        {
            // Pressed on the thumb of the scrollbar, the click continues into a drag of the
            // thumb itself: Windows reads the gesture on its own box, whose thumb is not the one
            // that is painted.
            if (m.Msg == WmNcLButtonDown && m.WParam.ToInt64() == HtVScroll && BeginThumbDrag())
            {
                m.Result = IntPtr.Zero;
                return;
            }
            if (dragging)
            {
                if (m.Msg == WmMouseMove)
                {
                    // A move without the left button ends the drag
                    if ((WinForms.Control.MouseButtons & WinForms.MouseButtons.Left) == 0)
                        EndThumbDrag();
                    else
                        DragThumb();
                    m.Result = IntPtr.Zero;
                    return;
                }
                if (m.Msg == WmLButtonUp)
                {
                    // Releasing the button ends the drag
                    EndThumbDrag();
                    m.Result = IntPtr.Zero;
                    return;
                }
            }

            // All other messages, and any press that BeginThumbDrag rejects, get the list's normal
            // handling first, and the themed drawing is then laid over the result.
            base.WndProc(ref m);

            // After the list's own non-client painting, the themed scrollbar and frame are drawn over it
            if (m.Msg == WmNcPaint)
            {
                DrawScrollBar(IntPtr.Zero);
                DrawFrame(IntPtr.Zero);
            }
            // A print asking for the non-client area is serviced on the target device context
            else if (m.Msg == WmPrint && m.WParam != IntPtr.Zero && (m.LParam.ToInt64() & PrfNonClient) != 0)
            {
                DrawScrollBar(m.WParam);
                DrawFrame(m.WParam);
            }
            // Messages after which the system may have drawn its own scrollbar
            else if (RedrawsScrollBar(m.Msg))
                DrawScrollBar(IntPtr.Zero);
        }

        /// <summary>The message is one after which the system may have repainted the list's
        /// scrollbar: painting, showing, position changes, non-client mouse messages, key presses,
        /// timers, scrolling, mouse moves and the wheel, capture changes, and list box messages.</summary>
        private static bool RedrawsScrollBar(int message) =>
            message switch
            {
                0x000F or 0x0018 or 0x0047 or 0x00a0 or 0x00a1 or 0x00a2 or
                0x0100 or 0x0113 or 0x0115 or 0x0200 or 0x020a or 0x0215 or 0x02a2 => true,
                _ => message >= 0x0180 && message <= 0x01b3,
            };

        /// <summary>Paints the list's vertical scrollbar in the theme, over the system's own.</summary>
        private void DrawScrollBar(IntPtr printDc)
        {
            // Nothing is drawn without a palette or once the handle has been released.
            var palette = owner.context?.Current;
            if (palette == null || Handle == IntPtr.Zero)
                return;
            // The owner's BackColor is used only when it is fully opaque; otherwise the palette's
            // surface colour is used.
            Color panel = owner.BackColor.A == 255 ? owner.BackColor : palette.Surface;
            ThemedScrollBars.PaintNonClientVertical(Handle, palette, panel, owner.DeviceDpi, printDc, dragging);
        }

        /// <summary>Starts a drag when the pointer is on the thumb of the list's scrollbar: the
        /// list then scrolls along with the pointer.</summary>
        private bool BeginThumbDrag()
        {
            // Without a palette or a located scrollbar, the press is left to default handling.
            if (owner.context?.Current == null || !ThemedScrollBars.TryGetVerticalBar(Handle,
                out var rect, out _, out int thumbTop, out int thumbBottom))
                return false;
            int at = WinForms.Cursor.Position.Y;
            // The pointer's Y must fall on the painted thumb, from rect.Top + thumbTop up to but
            // not including rect.Top + thumbBottom, in the same coordinates as rect.
            if (at < rect.Top + thumbTop || at >= rect.Top + thumbBottom)
                return false;
            // With the thumb's top at 120 and the pointer at 131, grabOffset is 11.
            grabOffset = at - (rect.Top + thumbTop);
            // The position the drag starts from
            dragPosition = GetScrollPos(Handle, SbVert);
            dragging = true;
            if (GetCapture() != Handle)
                SetCapture(Handle);         // The rest of the gesture comes to this handle
            // Redraws at once so the bar reflects the drag state.
            DrawScrollBar(IntPtr.Zero);
            return true;
        }

        /// <summary>
        /// Maps the pointer to a scroll position. travel is the bar minus its two arrow buttons,
        /// span is how far the thumb's top can move within it, and maximum is the last position at
        /// which a full page can start. Height 200 with arrows of 17 gives travel 166; a 40-pixel
        /// thumb leaves span 126; Min 0, Max 99 and Page 10 give maximum 90; a grip of 63 then
        /// gives round(63 × 90 / 126) = 45.
        /// </summary>
        private void DragThumb()
        {
            if (!ThemedScrollBars.TryGetVerticalBar(Handle,
                out var rect, out int arrowHeight, out int thumbTop, out int thumbBottom))
                return;
            var info = new ScrollInfo { Size = Marshal.SizeOf<ScrollInfo>(), Mask = 3 };  // Range and page
            if (!GetScrollInfo(Handle, SbVert, ref info))
                return;
            int travel = rect.Height - 2 * arrowHeight;
            int thumbLength = thumbBottom - thumbTop;
            int span = travel - thumbLength;
            int maximum = info.Max - Math.Max((int)info.Page - 1, 0);
            // A thumb that fills the track, or content that fits in one page, leaves nothing to
            // scroll.
            if (span <= 0 || maximum <= info.Min)
                return;
            // grip is the thumb's top relative to the start of the track, clamped so that dragging
            // past either end pins the position at Min or maximum.
            int grip = Math.Clamp(WinForms.Cursor.Position.Y - grabOffset - rect.Top - arrowHeight,
                0, span);
            int position = info.Min + (int)Math.Round((double)grip * (maximum - info.Min) / span);
            // An unchanged position sends nothing, so pointer moves within one step cause no
            // scrolling.
            if (position == dragPosition)
                return;
            dragPosition = position;
            // One thumb-track notification carries the whole position, not a step away from it
            SendMessage(Handle, WmVScroll, (IntPtr)((position << 16) | SbThumbTrack), IntPtr.Zero);
            DrawScrollBar(IntPtr.Zero);
        }

        /// <summary>Ends the drag: the list is set on the last dragged position and told that the
        /// scrolling has ended.</summary>
        private void EndThumbDrag()
        {
            // Either a button-up or a move without the button can end the drag, so this guard lets
            // the final messages go out only once.
            if (!dragging)
                return;
            dragging = false;
            // First commits dragPosition with a thumb-position notification, then sends the
            // end-of-scroll notification.
            SendMessage(Handle, WmVScroll, (IntPtr)((dragPosition << 16) | SbThumbPosition), IntPtr.Zero);
            SendMessage(Handle, WmVScroll, (IntPtr)SbEndScroll, IntPtr.Zero);
            DrawScrollBar(IntPtr.Zero);
        }

        /// <summary>
        /// Draws a square one-pixel frame, in the theme's focus line and Accent, over the whole
        /// window rectangle including the non-client border. The rectangle starts at 0,0 because a
        /// window device context has its origin at the window's top-left corner.
        /// </summary>
        private void DrawFrame(IntPtr printDc)
        {
            var palette = owner.context?.Current;
            if (palette == null || !GetWindowRect(Handle, out var rect))
                return;
            // The print's device context, or otherwise the window's own
            IntPtr dc = printDc != IntPtr.Zero ? printDc : GetWindowDC(Handle);
            if (dc == IntPtr.Zero)
                return;
            try
            {
                using var g = Graphics.FromHdc(dc);
                ThemePainter.Frame(g, new Rectangle(0, 0, rect.Right - rect.Left, rect.Bottom - rect.Top),
                    0, palette.Focus?.Border, palette.Accent, 1f);
            }
            finally
            {
                // Only a device context obtained here is released; a print context belongs to its
                // sender.
                if (printDc == IntPtr.Zero)
                    ReleaseDC(Handle, dc);
            }
        }
    }

    // ----- The combo box's own window, as far as the theme needs it -----

    [StructLayout(LayoutKind.Sequential)]
    private struct ComboInfo
    {
        public int Size;
        /// <summary>
        /// The item and button rectangles are in the combo box's client coordinates, which
        /// RenderFace uses directly.
        /// </summary>
        public NativeRect ItemRect;
        public NativeRect ButtonRect;
        public int ButtonState;
        /// <summary>
        /// Handles of the combo box itself, its edit window, and its drop-down list.
        /// </summary>
        public IntPtr Combo, Item, List;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PaintStruct
    {
        public IntPtr Dc;
        public int Erase;
        public NativeRect Paint;
        public int Restore, IncUpdate;
        /// <summary>
        /// A fixed 32-byte reserved block, so the marshalled size matches the native paint
        /// structure.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Reserved;
    }
}
