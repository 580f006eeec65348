/*
 * Owner-draws a list view's column header in palette colors while sorting, resizing and clicks
 * stay with the native control. The list window is subclassed rather than the header, because the
 * header sends its custom-draw notifications to its parent. WndProc answers the prepaint stage by
 * requesting per-item and post-paint notices, paints each column cell itself, then fills the strip
 * right of the last column. The palette delegate is called on every notification, and a null
 * palette lets native drawing run. Attach keeps one instance per list in a weak table.
 */
using RENDAREN.Theming;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RENDAREN.UI.WinForms
{
    /// <summary>Paints list-view headers with the active theme while preserving native list behavior.</summary>
    public sealed class ListViewHeaderTheme : NativeWindow
    {
        /// <summary>
        /// A second Attach for the same list only invalidates the header. The existing instance and
        /// the palette delegate it was created with stay in place.
        /// </summary>
        private static readonly ConditionalWeakTable<ListView, ListViewHeaderTheme> Attached = new();
        private const int WmNotify = 0x4e;
        private const int NmCustomDraw = -12;
        private const int LvmGetHeader = 0x101F;
        private const int HdmGetItemCount = 0x1200;
        private const int HdmGetItemRect = 0x1207;
        private const int HdmGetItem = 0x120B;
        private const int HdiText = 0x0002;
        private const int HdiFormat = 0x0004;
        private const int HdfRight = 0x0001;
        private const int HdfCenter = 0x0002;
        private const int HdfSortDown = 0x0200;
        private const int HdfSortUp = 0x0400;
        private const int PrePaint = 0x0001;
        private const int PostPaint = 0x0002;
        private const int ItemPrePaint = 0x00010001;
        private const int NotifyItemDraw = 0x0020;
        private const int NotifyPostPaint = 0x0010;
        private const int SkipDefault = 0x0004;
        private const int StateHot = 0x0040;
        private const int StateSelected = 0x0001;

        private readonly ListView list;
        private readonly Func<ThemePalette> palette;

        /// <summary>Attaches a theme painter to the list-view header.</summary>
        public static void Attach(ListView list, Func<ThemePalette> palette)
        {
            if (Attached.TryGetValue(list, out var existing))
            {
                existing.Repaint();
                return;
            }
            Attached.Add(list, new ListViewHeaderTheme(list, palette));
        }

        private ListViewHeaderTheme(ListView list, Func<ThemePalette> palette)
        {
            this.list = list;
            this.palette = palette;
            list.HandleCreated += (_, _) =>
            {
                // Skips assigning when the window already holds a handle.
                if (Handle == IntPtr.Zero)
                    AssignHandle(list.Handle);
            };
            list.HandleDestroyed += (_, _) =>
            {
                if (Handle != IntPtr.Zero)
                    ReleaseHandle();
            };
            // A list whose handle already exists is hooked at once, since HandleCreated will not
            // fire for it.
            if (list.IsHandleCreated)
                AssignHandle(list.Handle);
        }

        /// <summary>
        /// Asks the list for its header window on each use, so a re-created header is found. It
        /// returns zero while the list has no handle.
        /// </summary>
        private IntPtr Header => list.IsHandleCreated ? SendMessage(list.Handle, LvmGetHeader, IntPtr.Zero, IntPtr.Zero) : IntPtr.Zero;

        private void Repaint()
        {
            var header = Header;
            // A null rectangle invalidates the whole header, with erase, so it repaints using the
            // current palette.
            if (header != IntPtr.Zero)
                _ = InvalidateRect(header, IntPtr.Zero, true);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmNotify)
            {
                var current = palette();
                if (current != null && m.LParam != IntPtr.Zero)
                {
                    // Only the leading NmHeader part is read first, to check the code and sender
                    // before the full custom-draw record is read.
                    var header = Marshal.PtrToStructure<NmHeader>(m.LParam);
                    // Comparing From with the header ignores custom-draw notices from other child
                    // windows of the list.
                    if (header.Code == NmCustomDraw && header.From == Header)
                    {
                        var draw = Marshal.PtrToStructure<NmCustomDrawInfo>(m.LParam);
                        switch (draw.DrawStage)
                        {
                            case PrePaint:
                                // Requests an ItemPrePaint notice for each column and a PostPaint
                                // notice at the end.
                                m.Result = (IntPtr)(NotifyItemDraw | NotifyPostPaint);
                                return;
                            case ItemPrePaint:
                                PaintColumn(draw, current);
                                // SkipDefault stops the native header from drawing over the cell
                                // just painted.
                                m.Result = (IntPtr)SkipDefault;
                                return;
                            case PostPaint:
                                PaintRest(draw, current);
                                m.Result = IntPtr.Zero;
                                return;
                        }
                    }
                }
            }
            // Other messages, other draw stages, and every notification while the palette is null
            // go to native processing.
            base.WndProc(ref m);
        }

        private void PaintColumn(NmCustomDrawInfo draw, ThemePalette theme)
        {
            var bounds = Rectangle.FromLTRB(draw.Bounds.Left, draw.Bounds.Top, draw.Bounds.Right, draw.Bounds.Bottom);
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;
            string text = "";
            int format = 0;
            // 520 bytes hold the 260 UTF-16 characters passed as TextMax.
            var pointer = Marshal.AllocHGlobal(520);
            try
            {
                var item = new HeaderItem { Mask = HdiText | HdiFormat, Text = pointer, TextMax = 260 };
                // If the query fails, the cell is painted with empty text and left alignment.
                if (SendMessage(Header, HdmGetItem, (IntPtr)draw.ItemSpec, ref item) != IntPtr.Zero)
                {
                    text = Marshal.PtrToStringUni(item.Text) ?? "";
                    format = item.Format;
                }
            }
            finally
            {
                // The string is copied out before the buffer is freed, and finally frees the
                // buffer on every path.
                Marshal.FreeHGlobal(pointer);
            }
            // Hot and selected cells both use the selection color.
            bool selected = (draw.ItemState & (StateHot | StateSelected)) != 0;
            using var graphics = Graphics.FromHdc(draw.Dc);
            using (var brush = new SolidBrush(selected ? theme.Selection : theme.Header))
                graphics.FillRectangle(brush, bounds);
            // Integer division gives 1 pixel from 96 up to 191 DPI and 2 at 192.
            int pen = Math.Max(1, list.DeviceDpi / 96);
            using (var divider = new Pen(theme.Border, pen))
            {
                // The vertical divider skips a fifth of the height at each end. For a 25-pixel
                // cell it runs from 5 below the top to 5 above the bottom.
                graphics.DrawLine(divider, bounds.Right - pen, bounds.Top + bounds.Height / 5,
                    bounds.Right - pen, bounds.Bottom - bounds.Height / 5);
                // The bottom line sits one pen width above the cell's bottom edge.
                graphics.DrawLine(divider, bounds.Left, bounds.Bottom - pen, bounds.Right, bounds.Bottom - pen);
            }
            // Center alignment wins over right, and neither flag means left.
            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                ((format & HdfCenter) != 0 ? TextFormatFlags.HorizontalCenter : (format & HdfRight) != 0 ? TextFormatFlags.Right : TextFormatFlags.Left);
            // Padding on each side is 6 pixels at 96 DPI and 9 at 144.
            int inset = (int)Math.Round(6 * list.DeviceDpi / 96f);
            TextRenderer.DrawText(graphics, text, list.Font, Rectangle.Inflate(bounds, -inset, 0), theme.Text, flags);
            // Either sort flag draws a chevron centered horizontally near the top of the cell.
            // When both are set, the ascending form is used.
            if ((format & (HdfSortDown | HdfSortUp)) != 0)
            {
                // Half-width of the chevron: 3.5 pixels at 96 DPI, 7 at 192.
                float size = 3.5f * list.DeviceDpi / 96f;
                float x = bounds.Left + bounds.Width / 2f;
                float y = bounds.Top + size + pen;
                bool ascending = (format & HdfSortUp) != 0;
                using var marker = new Pen(theme.Muted, Math.Max(1f, 1.2f * list.DeviceDpi / 96f));
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Ascending puts the middle point above the two ends; descending puts it below.
                graphics.DrawLines(marker, ascending
                    ? [new PointF(x - size, y + size / 2), new PointF(x, y - size / 2), new PointF(x + size, y + size / 2)]
                    : [new PointF(x - size, y - size / 2), new PointF(x, y + size / 2), new PointF(x + size, y - size / 2)]);
            }
        }

        private void PaintRest(NmCustomDrawInfo draw, ThemePalette theme)
        {
            var header = Header;
            if (header == IntPtr.Zero || !GetClientRect(header, out var clientRect))
                return;
            // The largest right edge over all items gives the end of the columns, whatever order
            // the items are in.
            int count = (int)SendMessage(header, HdmGetItemCount, IntPtr.Zero, IntPtr.Zero);
            int right = 0;
            for (int index = 0; index < count; index++)
            {
                NativeRect rect = default;
                if (SendMessage(header, HdmGetItemRect, (IntPtr)index, ref rect) != IntPtr.Zero)
                    right = Math.Max(right, rect.Right);
            }
            // When the columns reach the client edge, there is no empty strip to fill.
            if (right >= clientRect.Right)
                return;
            using var graphics = Graphics.FromHdc(draw.Dc);
            // Example: a 500-pixel-wide header whose columns end at 320 gets a band from 320 to
            // 500.
            var bounds = Rectangle.FromLTRB(right, clientRect.Top, clientRect.Right, clientRect.Bottom);
            using (var brush = new SolidBrush(theme.Header))
                graphics.FillRectangle(brush, bounds);
            int pen = Math.Max(1, list.DeviceDpi / 96);
            using var divider = new Pen(theme.Border, pen);
            graphics.DrawLine(divider, bounds.Left, bounds.Bottom - pen, bounds.Right, bounds.Bottom - pen);
        }

        /// <summary>
        /// Field order and sizes must match the native header item record, because the struct is
        /// marshalled by reference to SendMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct HeaderItem
        {
            public int Mask, Width;
            public IntPtr Text, Bitmap;
            public int TextMax, Format;
            public IntPtr Param;
            public int Image, Order, Type;
            public IntPtr Filter;
            public int State;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NmHeader
        {
            public IntPtr From, Id;
            public int Code;
        }

        /// <summary>
        /// Starts with NmHeader, so the same LParam pointer can be read as either struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NmCustomDrawInfo
        {
            public NmHeader Header;
            public int DrawStage;
            public IntPtr Dc;
            public NativeRect Bounds;
            public IntPtr ItemSpec;
            public int ItemState;
            public IntPtr ItemParam;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The ref overloads let the native call fill the struct in place.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref HeaderItem lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref NativeRect lParam);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool InvalidateRect(IntPtr window, IntPtr rect, bool erase);
    }
}
