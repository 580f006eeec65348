/*
 * Subclasses a combobox so that, while it is in DropDown style and a palette is available, its
 * background, border and arrow button use palette colors. WndProc swallows background erases and
 * routes WM_PAINT and WM_PRINTCLIENT to Paint. Paint clips out the native item area, draws into an
 * off-screen buffer and copies the result out once. Focus, drop-down and mouse events invalidate
 * the control so the engaged look tracks the user.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENDAREN.ServerManager.Host;

namespace RENDAREN.UI.WinForms
{
    /// <summary>A drop-down combobox keeps its native edit box and drop list; custom paint replaces only
    /// its chrome (background, border and arrow button), using the native part bounds so the edit
    /// area is never moved or resized.</summary>
    public sealed class NativeComboBoxTheme : NativeWindow
    {
        /// <summary>
        /// Holds at most one instance per combobox. Repeated Attach calls are ignored, so the first
        /// palette callback stays.
        /// </summary>
        private static readonly ConditionalWeakTable<ComboBox, NativeComboBoxTheme> Attached = new();
        private readonly ComboBox combo;
        private readonly Func<HostPalette?> palette;

        public static void Attach(ComboBox combo, Func<HostPalette?> palette)
        {
            if (!Attached.TryGetValue(combo, out _))
                Attached.Add(combo, new NativeComboBoxTheme(combo, palette));
        }

        private NativeComboBoxTheme(ComboBox combo, Func<HostPalette?> palette)
        {
            this.combo = combo;
            this.palette = palette;
            // A recreated handle is subclassed again.
            combo.HandleCreated += (_, _) => AssignHandle(combo.Handle);
            combo.HandleDestroyed += (_, _) => { if (Handle != IntPtr.Zero) ReleaseHandle(); };
            combo.GotFocus += (_, _) => combo.Invalidate();
            combo.LostFocus += (_, _) => combo.Invalidate();
            combo.DropDown += (_, _) => combo.Invalidate();
            combo.DropDownClosed += (_, _) => combo.Invalidate();
            combo.MouseEnter += (_, _) => combo.Invalidate();
            combo.MouseLeave += (_, _) => combo.Invalidate();
            if (combo.IsHandleCreated) AssignHandle(combo.Handle);
        }

        protected override void WndProc(ref Message m)
        {
            if (combo.DropDownStyle == ComboBoxStyle.DropDown && palette() is { } theme)
            {
                if (m.Msg == 0x0014) { m.Result = (IntPtr)1; return; }     // keep the custom paint
                // WM_PRINTCLIENT is handled only when wParam carries a device context. WM_PAINT
                // normally carries none, in which case Paint opens its own context with
                // BeginPaint.
                if (m.Msg == 0x000F || (m.Msg == 0x0318 && m.WParam != IntPtr.Zero))
                {
                    Paint(m.WParam, theme);
                    m.Result = IntPtr.Zero;
                    return;
                }
            }
            base.WndProc(ref m);
        }

        [DllImport("user32.dll")] private static extern bool GetComboBoxInfo(IntPtr window, ref ComboInfo info);
        [DllImport("user32.dll")] private static extern IntPtr BeginPaint(IntPtr window, ref PaintStruct paint);
        [DllImport("user32.dll")] private static extern bool EndPaint(IntPtr window, ref PaintStruct paint);
        [DllImport("gdi32.dll")] private static extern int SaveDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool RestoreDC(IntPtr dc, int saved);
        [DllImport("gdi32.dll")] private static extern int ExcludeClipRect(IntPtr dc, int left, int top, int right, int bottom);

        private void Paint(IntPtr target, HostPalette theme)
        {
            PaintStruct paint = new();
            // The finally block ends the paint only when BeginPaint was used, including on the
            // early return below.
            IntPtr dc = target != IntPtr.Zero ? target : BeginPaint(Handle, ref paint);
            if (dc == IntPtr.Zero) return;
            // Saving the DC lets the clip exclusion be undone before the context returns to its
            // owner.
            int saved = SaveDC(dc);
            try
            {
                ComboInfo info = new() { Size = Marshal.SizeOf<ComboInfo>() };
                // A failed query, or a control narrower or shorter than 2 pixels, draws nothing.
                if (!GetComboBoxInfo(Handle, ref info) || combo.Width < 2 || combo.Height < 2) return;
                // Never paint the native edit control or the item strip occupying the edit area.
                ExcludeClipRect(dc, info.ItemRect.Left, info.ItemRect.Top, info.ItemRect.Right, info.ItemRect.Bottom);
                using Graphics target2 = Graphics.FromHdc(dc);
                using BufferedGraphics buffer = BufferedGraphicsManager.Current.Allocate(target2, combo.ClientRectangle);
                // Drawing the whole chrome off-screen and copying it in one step avoids flicker
                // between the fill and the border.
                Graphics g = buffer.Graphics;
                using (SolidBrush chrome = new(theme.Surface)) g.FillRectangle(chrome, combo.ClientRectangle);
                Rectangle button = Rectangle.FromLTRB(info.ButtonRect.Left, info.ButtonRect.Top,
                    info.ButtonRect.Right, info.ButtonRect.Bottom);
                // Focus, an open list or the cursor over the control each count as engaged, which
                // switches the button and border to the selection and accent colors.
                bool engaged = combo.ContainsFocus || combo.DroppedDown
                    || combo.ClientRectangle.Contains(combo.PointToClient(Control.MousePosition));
                using (SolidBrush fill = new(engaged ? theme.Selection : theme.Header)) g.FillRectangle(fill, button);
                using (Pen border = new(engaged ? theme.Accent : theme.Border)) g.DrawRectangle(border, 0, 0, combo.Width - 1, combo.Height - 1);
                int mid = button.Left + button.Width / 2; int center = button.Top + button.Height / 2;
                // At 96 DPI the size is 3, so the arrow runs from center−1 to center+3 and is 6
                // pixels wide; at 120 DPI, 3.75 rounds to 4.
                int size = Math.Max(2, (int)Math.Round(3 * combo.DeviceDpi / 96f));
                using (SolidBrush arrow = new(combo.Enabled ? theme.Text : theme.Muted))
                    g.FillPolygon(arrow, new[] { new Point(mid - size, center - size / 2), new Point(mid + size, center - size / 2), new Point(mid, center + size) });
                buffer.Render(target2);
            }
            finally
            {
                if (saved != 0) RestoreDC(dc, saved);
                if (target == IntPtr.Zero) EndPaint(Handle, ref paint);
            }
        }

        /// <summary>
        /// The layout must match native COMBOBOXINFO, and Size must be set before the call.
        /// </summary>
        private struct ComboInfo
        {
            public int Size;
            public Rect ItemRect;
            public Rect ButtonRect;
            public int State;
            public IntPtr Combo, Item, List;
        }

        /// <summary>
        /// Matches native PAINTSTRUCT, with its 32 reserved bytes stored inline.
        /// </summary>
        private struct PaintStruct
        {
            public IntPtr Dc;
            public int Erase;
            public Rect Bounds;
            public int Restore, Update;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Reserved;
        }

        private struct Rect { public int Left, Top, Right, Bottom; }
    }
}
