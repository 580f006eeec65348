/*
 * Subclasses a combo box's native window and draws the closed field itself whenever the style is
 * DropDown and the palette delegate returns a palette. Attach keeps one instance per combo in a
 * weak table, and the instance follows the native handle as it is created and destroyed. Focus,
 * drop-down and mouse enter/leave events invalidate the combo, so the active look repaints.
 * WndProc swallows background erases and sends WM_PAINT and WM_PRINTCLIENT to Paint, which clips
 * out the edit item rectangle, double-buffers the field, button, border and arrow, and leaves
 * every other message to the native control.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Paints the closed field of an editable drop-down combo box in the current palette: the
/// background, the drop-down button, the border and the arrow glyph. The edit area itself is
/// left to the native control.
/// </summary>
public sealed class NativeComboBoxTheme : NativeWindow
{
    /// <summary>
    /// Ties each painter's lifetime to its combo box and lets Attach detect a combo that already
    /// has a painter.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, NativeComboBoxTheme> Attached = new();

    private readonly ComboBox combo;
    /// <summary>
    /// Called on every message; returning null falls back to native painting.
    /// </summary>
    private readonly Func<ThemePalette?> palette;

    [DllImport("user32.dll")] private static extern bool GetComboBoxInfo(nint window, ref ComboInfo info);
    [DllImport("user32.dll")] private static extern nint BeginPaint(nint window, ref PaintStruct paint);
    [DllImport("user32.dll")] private static extern bool EndPaint(nint window, ref PaintStruct paint);
    [DllImport("gdi32.dll")] private static extern int SaveDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool RestoreDC(nint dc, int saved);
    [DllImport("gdi32.dll")] private static extern int ExcludeClipRect(nint dc, int left, int top, int right, int bottom);

    /// <summary>Attaches the painter to a combo box once; later calls for the same box do nothing.</summary>
    public static void Attach(ComboBox combo, Func<ThemePalette?> palette)
    {
        if (Attached.TryGetValue(combo, out _)) return;
        Attached.Add(combo, new NativeComboBoxTheme(combo, palette));
    }

    private NativeComboBoxTheme(ComboBox combo, Func<ThemePalette?> palette)
    {
        this.combo = combo;
        this.palette = palette;
        // Reassigns on each new handle, so the subclass survives handle recreation.
        combo.HandleCreated += (_, _) => AssignHandle(combo.Handle);
        // Releases only if a handle was assigned.
        combo.HandleDestroyed += (_, _) => { if (Handle != IntPtr.Zero) ReleaseHandle(); };
        combo.GotFocus += (_, _) => combo.Invalidate();
        combo.LostFocus += (_, _) => combo.Invalidate();
        combo.DropDown += (_, _) => combo.Invalidate();
        combo.DropDownClosed += (_, _) => combo.Invalidate();
        combo.MouseEnter += (_, _) => combo.Invalidate();
        combo.MouseLeave += (_, _) => combo.Invalidate();
        // If the handle already exists, HandleCreated will not fire for it, so it is assigned
        // here.
        if (combo.IsHandleCreated)
            AssignHandle(combo.Handle);
    }

    protected override void WndProc(ref Message m)
    {
        // Simple and DropDownList styles are always painted natively.
        if (combo.DropDownStyle == ComboBoxStyle.DropDown)
        {
            var theme = palette();
            if (theme is not null)
            {
                const int WM_ERASEBKGND = 0x14, WM_PAINT = 0xF, WM_PRINTCLIENT = 0x318;
                // Returning 1 reports the background as erased; Paint fills the whole client area
                // anyway.
                if (m.Msg == WM_ERASEBKGND) { m.Result = (nint)1; return; }
                // WM_PRINTCLIENT is handled only when it carries a DC; WM_PAINT may carry one or
                // rely on BeginPaint.
                if (m.Msg == WM_PAINT || m.Msg == WM_PRINTCLIENT && m.WParam != IntPtr.Zero)
                {
                    Paint(m.WParam, theme);
                    m.Result = IntPtr.Zero;
                    return;
                }
            }
        }
        base.WndProc(ref m);
    }

    private void Paint(nint target, ThemePalette theme)
    {
        var paint = new PaintStruct();
        // A DC passed in the message is drawn on directly; otherwise BeginPaint supplies one, and
        // the finally block pairs it with EndPaint.
        nint dc = target != 0 ? target : BeginPaint(Handle, ref paint);
        if (dc == 0) return;
        // SaveDC and RestoreDC undo the clip change below, so it does not stay on the caller's DC.
        int saved = SaveDC(dc);
        try
        {
            var info = new ComboInfo { Size = Marshal.SizeOf<ComboInfo>() };
            // Size must hold the struct size before the call. The early return still runs the
            // finally block, so the DC is restored and EndPaint is called.
            if (!GetComboBoxInfo(Handle, ref info) || combo.Width < 2 || combo.Height < 2) return;
            // Removing the edit item rectangle from the clip keeps the native edit area visible
            // under the buffered render.
            ExcludeClipRect(dc, info.ItemRect.Left, info.ItemRect.Top, info.ItemRect.Right, info.ItemRect.Bottom);
            using var graphics = Graphics.FromHdc(dc);
            // Drawing goes to an off-screen buffer that is copied to the DC once, at the end.
            using var buffer = BufferedGraphicsManager.Current.Allocate(graphics, combo.ClientRectangle);
            var g = buffer.Graphics;
            using (var field = new SolidBrush(theme.Surface))
                g.FillRectangle(field, combo.ClientRectangle);
            var button = Rectangle.FromLTRB(info.ButtonRect.Left, info.ButtonRect.Top, info.ButtonRect.Right, info.ButtonRect.Bottom);
            // The field counts as active when the combo has focus, is dropped down, or has the
            // cursor over its client area.
            bool active = combo.ContainsFocus || combo.DroppedDown || combo.ClientRectangle.Contains(
                combo.PointToClient(Control.MousePosition));
            using (var buttonBrush = new SolidBrush(active ? theme.Selection : theme.Header))
                g.FillRectangle(buttonBrush, button);
            using (var border = new Pen(active ? theme.Accent : theme.Border))
                g.DrawRectangle(border, 0, 0, combo.Width - 1, combo.Height - 1);
            int centerX = button.Left + button.Width / 2;
            int centerY = button.Top + button.Height / 2;
            // The arrow's half-size scales with DPI, with a minimum of 2: 3 pixels at 96 DPI and 6
            // at 192 DPI. The points form a downward triangle 2 × arrow wide.
            int arrow = Math.Max(2, (int)Math.Round(3 * combo.DeviceDpi / 96f));
            using (var glyph = new SolidBrush(combo.Enabled ? theme.Text : theme.Muted))
                g.FillPolygon(glyph, [
                    new Point(centerX - arrow, centerY - arrow / 2),
                    new Point(centerX + arrow, centerY - arrow / 2),
                    new Point(centerX, centerY + arrow)
                ]);
            // Copies the buffer to the DC; the excluded edit rectangle stays untouched.
            buffer.Render(graphics);
        }
        finally
        {
            if (saved != 0) RestoreDC(dc, saved);
            if (target == 0) EndPaint(Handle, ref paint);
        }
    }

    /// <summary>
    /// Mirrors the Win32 COMBOBOXINFO layout that GetComboBoxInfo fills.
    /// </summary>
    private struct ComboInfo
    {
        public int Size;
        public Rect ItemRect;
        public Rect ButtonRect;
        public int State;
        public nint Combo;
        public nint Item;
        public nint List;
    }

    /// <summary>
    /// Mirrors the Win32 PAINTSTRUCT layout, including its 32 reserved bytes.
    /// </summary>
    private struct PaintStruct
    {
        public nint Dc;
        public int Erase;
        public Rect Bounds;
        public int Restore;
        public int Update;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Reserved;
    }

    private struct Rect { public int Left, Top, Right, Bottom; }
}
