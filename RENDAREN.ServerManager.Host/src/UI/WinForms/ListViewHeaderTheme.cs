/*
 * Paints a WinForms ListView's column header with palette colors by subclassing the list itself,
 * because the header reports custom-draw to its parent through WM_NOTIFY. Attach keeps one
 * instance per list, and that instance follows the list's window handle as it is created and
 * destroyed. On each header paint, WndProc requests item and post-paint stages. PaintColumn draws
 * every column, and PaintRest then fills the strip right of the last column. When the palette
 * callback returns null, messages pass through and the native look remains.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENDAREN.ServerManager.Host;

namespace RENDAREN.UI.WinForms
{
    /// <summary>Owns only the native ListView header subclass and its custom-draw lifecycle.</summary>
    public sealed class ListViewHeaderTheme : NativeWindow
    {
        private const int WmNotify = 0x004E, NmCustomDraw = -12, LvmGetHeader = 0x101F;
        private const int HdmGetItemCount = 0x1200, HdmGetItemRect = 0x1207, HdmGetItem = 0x120B;
        private const int HdiText = 0x0002, HdiFormat = 0x0004;
        private const int HdfRight = 0x0001, HdfCenter = 0x0002, HdfSortDown = 0x0200, HdfSortUp = 0x0400;
        private const int PrePaint = 0x00000001, PostPaint = 0x00000002, ItemPrePaint = 0x00010001;
        private const int NotifyItemDraw = 0x20, NotifyPostPaint = 0x10, SkipDefault = 0x4;
        private const int StateHot = 0x0040, StateSelected = 0x0001;

        /// <summary>
        /// Weak keys keep one subclass per list and let the entry disappear with its list.
        /// </summary>
        private static readonly ConditionalWeakTable<ListView, ListViewHeaderTheme> Attached = new();
        private readonly ListView list;
        private readonly Func<HostPalette?> palette;

        public static void Attach(ListView list, Func<HostPalette?> palette)
        {
            // A repeated Attach keeps the first palette callback and only redraws the header, for
            // example after a theme change.
            if (Attached.TryGetValue(list, out ListViewHeaderTheme? existing)) { existing.Repaint(); return; }
            Attached.Add(list, new ListViewHeaderTheme(list, palette));
        }

        private ListViewHeaderTheme(ListView list, Func<HostPalette?> palette)
        {
            this.list = list;
            this.palette = palette;
            // Recreating the list's handle yields a new window that must be subclassed again. The
            // check avoids assigning twice.
            list.HandleCreated += (_, _) => { if (Handle == IntPtr.Zero) AssignHandle(list.Handle); };
            list.HandleDestroyed += (_, _) => { if (Handle != IntPtr.Zero) ReleaseHandle(); };
            if (list.IsHandleCreated) AssignHandle(list.Handle);
        }

        /// <summary>
        /// This is zero until the list has a handle, and callers treat zero as no header.
        /// </summary>
        private IntPtr Header => list.IsHandleCreated ? SendMessage(list.Handle, LvmGetHeader, IntPtr.Zero, IntPtr.Zero) : IntPtr.Zero;

        private void Repaint()
        {
            IntPtr header = Header;
            if (header != IntPtr.Zero) InvalidateRect(header, IntPtr.Zero, true);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmNotify && palette() is { } theme && m.LParam != IntPtr.Zero)
            {
                NmHeader header = Marshal.PtrToStructure<NmHeader>(m.LParam);
                // The From check ignores custom-draw notifications from the list's other children.
                if (header.Code == NmCustomDraw && header.From == Header)
                {
                    NmCustomDrawInfo draw = Marshal.PtrToStructure<NmCustomDrawInfo>(m.LParam);
                    switch (draw.DrawStage)
                    {
                        // Prepaint returns NotifyItemDraw | NotifyPostPaint (0x30) so the item and
                        // post-paint stages follow. The item stage returns SkipDefault so native
                        // column drawing is suppressed. Post-paint returns zero, and other stages
                        // fall through to the base.
                        case 0x00000001: m.Result = (IntPtr)0x30; return;
                        case 0x00010001: PaintColumn(draw, theme); m.Result = (IntPtr)4; return;
                        case 0x00000002: PaintRest(draw, theme); m.Result = IntPtr.Zero; return;
                    }
                }
            }
            base.WndProc(ref m);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref HeaderItem lParam);
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref NativeRect lParam);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out NativeRect rect);
        [DllImport("user32.dll")] private static extern bool InvalidateRect(IntPtr window, IntPtr rect, bool erase);

        /// <summary>
        /// Reads the column's text and format flags with HDM_GETITEM into a 260-character unmanaged
        /// buffer, which is freed in finally. It then fills the cell and draws a divider, a bottom
        /// line, the aligned caption and, when a sort flag is set, a chevron. If the query fails,
        /// the caption is empty and left-aligned.
        /// </summary>
        private void PaintColumn(NmCustomDrawInfo draw, HostPalette theme)
        {
            Rectangle bounds = Rectangle.FromLTRB(draw.Bounds.Left, draw.Bounds.Top, draw.Bounds.Right, draw.Bounds.Bottom);
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            string text = ""; int flags = 0;
            IntPtr buffer = Marshal.AllocHGlobal(260 * 2);
            try
            {
                HeaderItem item = new() { Mask = 0x0002 | 0x0004, Text = buffer, TextMax = 260 };
                if (SendMessage(Header, HdmGetItem, (IntPtr)(long)draw.ItemSpec, ref item) != IntPtr.Zero)
                {
                    text = Marshal.PtrToStringUni(item.Text) ?? ""; flags = item.Format;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            // Hot cells use the selection color too, which gives hover feedback.
            bool pressed = (draw.ItemState & (StateSelected | StateHot)) != 0;
            using Graphics g = Graphics.FromHdc(draw.Dc);
            using (SolidBrush fill = new(pressed ? theme.Selection : theme.Header))
                g.FillRectangle(fill, bounds);
            // Integer division gives 1 pixel at 96 and 144 DPI, and 2 pixels at 192 DPI.
            int line = Math.Max(1, list.DeviceDpi / 96);
            using (Pen divider = new(theme.Border, line))
            {
                // The vertical divider spans the middle three fifths of the cell; in a 25-pixel
                // cell it runs from 5 to 20 below the top.
                g.DrawLine(divider, bounds.Right - line, bounds.Top + bounds.Height / 5, bounds.Right - line, bounds.Bottom - bounds.Height / 5);
                g.DrawLine(divider, bounds.Left, bounds.Bottom - line, bounds.Right, bounds.Bottom - line);
            }
            TextFormatFlags format = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                ((flags & 0x0002) != 0 ? TextFormatFlags.HorizontalCenter : (flags & 0x0001) != 0 ? TextFormatFlags.Right : TextFormatFlags.Left);
            // At 144 DPI the padding is 6 × 1.5 = 9 pixels on each side.
            int pad = (int)Math.Round(6 * list.DeviceDpi / 96f);
            TextRenderer.DrawText(g, text, list.Font, Rectangle.Inflate(bounds, -pad, 0), theme.Text, format);
            if ((flags & (HdfSortUp | HdfSortDown)) != 0)
            {
                // At 96 DPI the chevron is 7 pixels wide and 3.5 tall, centered horizontally near
                // the top of the cell.
                float marker = 3.5f * list.DeviceDpi / 96f;
                float center = bounds.Left + bounds.Width / 2f, middle = bounds.Top + marker + line;
                bool sortUp = (flags & HdfSortUp) != 0;
                using Pen stroke = new(theme.Muted, Math.Max(1f, 1.2f * list.DeviceDpi / 96f));
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Sort up draws a peak pointing up, and sort down draws the reverse.
                g.DrawLines(stroke, sortUp
                    ? new[] { new PointF(center - marker, middle + marker / 2), new PointF(center, middle - marker / 2), new PointF(center + marker, middle + marker / 2) }
                    : new[] { new PointF(center - marker, middle - marker / 2), new PointF(center, middle + marker / 2), new PointF(center + marker, middle - marker / 2) });
            }
        }

        /// <summary>
        /// Takes the largest right edge among the header items and fills the client area to its
        /// right with the header color and bottom line, so the blank space matches the columns.
        /// Nothing is drawn when the columns reach the client edge.
        /// </summary>
        private void PaintRest(NmCustomDrawInfo draw, HostPalette theme)
        {
            IntPtr header = Header;
            if (header == IntPtr.Zero || !GetClientRect(header, out NativeRect client)) return;
            // Holds the item count returned by HDM_GETITEMCOUNT, which bounds the loop.
            int rightEdge = (int)(long)SendMessage(header, HdmGetItemCount, IntPtr.Zero, IntPtr.Zero);
            int used = 0;
            for (int index = 0; index < rightEdge; index++)
            {
                NativeRect rect = new();
                if (SendMessage(header, HdmGetItemRect, (IntPtr)index, ref rect) != IntPtr.Zero)
                    used = Math.Max(used, rect.Right);
            }
            if (used >= client.Right) return;
            using Graphics g = Graphics.FromHdc(draw.Dc);
            Rectangle remainder = Rectangle.FromLTRB(used, client.Top, client.Right, client.Bottom);
            using (SolidBrush fill = new(theme.Header)) g.FillRectangle(fill, remainder);
            int line = Math.Max(1, list.DeviceDpi / 96);
            using Pen divider = new(theme.Border, line);
            g.DrawLine(divider, remainder.Left, remainder.Bottom - line, remainder.Right, remainder.Bottom - line);
        }

        /// <summary>
        /// Field order and sizes must match the native HDITEM, RECT, NMHDR and NMCUSTOMDRAW
        /// layouts, because these structures are marshalled straight from message pointers.
        /// </summary>
        private struct HeaderItem { public int Mask, Width; public IntPtr Text, Bitmap; public int TextMax, Format; public IntPtr Param; public int Image, Order, Type; public IntPtr Filter; public int State; }
        private struct NativeRect { public int Left, Top, Right, Bottom; }
        private struct NmHeader { public IntPtr From; public IntPtr Id; public int Code; }
        private struct NmCustomDrawInfo { public NmHeader Header; public int DrawStage; public IntPtr Dc; public NativeRect Bounds; public IntPtr ItemSpec; public int ItemState; public IntPtr ItemParam; }
    }
}
