/*
 * Repaints the group header bands of a list view in theme colors after the native control has
 * painted. The class subclasses the list's window and follows handle creation and destruction, so
 * it stays attached when the handle is re-created; Dispose unhooks both events. After base
 * processing of two specific message codes, it asks the native list for each group's rectangle and
 * draws a filled band with the group's header text. Colors are read through the delegates on every
 * paint.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RENDAREN.UI.WinForms
{
    internal sealed class ListViewGroupTheme : NativeWindow, IDisposable
    {
        private readonly ListView list;
        private readonly Func<Color> background;
        private readonly Func<Color> foreground;

        internal ListViewGroupTheme(ListView list, Func<Color> background, Func<Color> foreground)
        {
            this.list = list;
            this.background = background;
            this.foreground = foreground;
            list.HandleCreated += Created;
            list.HandleDestroyed += Destroyed;
            // A list whose handle already exists is hooked at once, since HandleCreated will not
            // fire for it.
            if (list.IsHandleCreated)
                AssignHandle(list.Handle);
        }

        private void Created(object sender, EventArgs e) => AssignHandle(list.Handle);
        private void Destroyed(object sender, EventArgs e)
        {
            if (Handle != IntPtr.Zero)
                ReleaseHandle();
        }

        protected override void WndProc(ref Message message)
        {
            // Native painting runs first, so the band is drawn on top of it.
            base.WndProc(ref message);
            if (message.Msg != 0x000F && message.Msg != 0x0318)
                return;
            // When the second message code carries a device context in WParam, drawing goes there;
            // otherwise it goes to the window itself.
            using var graphics = message.Msg == 0x0318 && message.WParam != IntPtr.Zero
                ? Graphics.FromHdc(message.WParam)
                : Graphics.FromHwnd(Handle);
            using var brush = new SolidBrush(background());
            // Group ids come from a non-public property read by reflection. If that property is
            // absent, nothing is drawn.
            var property = typeof(ListViewGroup).GetProperty("ID", BindingFlags.Instance | BindingFlags.NonPublic);
            if (property == null)
                return;
            foreach (ListViewGroup group in list.Groups)
            {
                // Top is preset to 1 before the native call, which fills the rectangle for the
                // given group id.
                var rect = new Rect { Top = 1 };
                int id = Convert.ToInt32(property.GetValue(group));
                // A zero result means there is no rectangle for this group, so it is skipped.
                if (SendMessage(Handle, 0x1062, (IntPtr)id, ref rect) == IntPtr.Zero)
                    continue;
                // The right edge is pulled in by a quarter of the DPI: 24 pixels at 96 DPI, 36 at
                // 144.
                var bounds = Rectangle.FromLTRB(rect.Left, rect.Top,
                    rect.Right - list.DeviceDpi / 4, rect.Bottom);
                bounds.Intersect(list.ClientRectangle);
                if (bounds.Width <= 0 || bounds.Height <= 0)
                    continue;
                graphics.FillRectangle(brush, bounds);
                // Text starts 6 pixels in at 96 DPI, 9 at 144.
                bounds.X += 6 * list.DeviceDpi / 96;
                TextRenderer.DrawText(graphics, group.Header, list.Font, bounds,
                    foreground(), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref Rect rect);

        public void Dispose()
        {
            list.HandleCreated -= Created;
            list.HandleDestroyed -= Destroyed;
            if (Handle != IntPtr.Zero)
                ReleaseHandle();
        }
    }
}
