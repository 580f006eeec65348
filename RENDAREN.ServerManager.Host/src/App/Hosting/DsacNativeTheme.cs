/*
 * Themes the native windows under a root handle with a HostPalette. Apply keeps one solid brush in
 * the palette's surface colour, lets NativeChildTheme restyle list, tree, header and scroll bar
 * children, then walks the root and its descendants. Dialog-like windows are hooked by a Page that
 * paints their background and answers colour requests with the shared brush and palette, and edit
 * and button windows get the dark or normal Explorer theme. Pages drop themselves from the shared
 * dictionary when their window goes away. Dispose releases every remaining hook and deletes the
 * brush, after which Apply does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using RENDAREN.ServerManager.Host;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App.Hosting
{
    /// <summary>
    /// Owns one GDI brush and the Page hooks; call Dispose to free the brush and unhook the pages.
    /// </summary>
    internal sealed class DsacNativeTheme : IDisposable
    {
        /// <summary>
        /// Hooks one window through NativeWindow and reads palette and brush from owner each time a
        /// message arrives, so a later Apply with a new palette takes effect without hooking the
        /// window again.
        /// </summary>
        private sealed class Page : NativeWindow
        {
            private readonly DsacNativeTheme owner;

            internal Page(DsacNativeTheme owner, IntPtr window)
            {
                this.owner = owner;
                AssignHandle(window);
            }

            protected override void WndProc(ref Message message)
            {
                if (message.Msg == 0x82)
                {
                    // Handle is saved before base processing because the dictionary entry must be
                    // removed afterwards by this key, and base may leave the NativeWindow without
                    // a handle.
                    IntPtr window = Handle;
                    base.WndProc(ref message);
                    owner.pages.Remove(window);
                    return;
                }
                // Fills the whole client area with the owner's brush through the device context in
                // WParam and returns 1 so the background counts as done; skipped while no brush
                // exists.
                if (message.Msg == 0x14 && owner.brush != IntPtr.Zero)
                {
                    Rect bounds;
                    GetClientRect(Handle, out bounds);
                    FillRect(message.WParam, ref bounds, owner.brush);
                    message.Result = (IntPtr)1;
                    return;
                }
                // Other messages get default handling first, so the colour reply below overwrites
                // whatever result base set.
                base.WndProc(ref message);
                // In this message range WParam is the device context and LParam the control being
                // drawn; the reply handed back is the owner's brush.
                if (message.Msg >= 0x0132 && message.Msg <= 0x0138 && owner.brush != IntPtr.Zero)
                {
                    int textColor = GetTextColor(message.WParam);
                    int red = textColor & 0xFF;
                    int green = (textColor >> 8) & 0xFF;
                    int blue = (textColor >> 16) & 0xFF;
                    // Text whose channels differ by less than 20 counts as grey and is replaced.
                    // For example, 0x808080 has a spread of 0 and is recoloured, while 0xFF0000
                    // (blue in this byte order) has a spread of 255 and keeps its colour.
                    bool grayscale = Math.Max(red, Math.Max(green, blue))
                        - Math.Min(red, Math.Min(green, blue))
                        < 20;
                    if (grayscale)
                    {
                        // Enabled controls get palette.Text and disabled ones get palette.Muted.
                        SetTextColor(message.WParam, ColorTranslator.ToWin32(IsWindowEnabled(message.LParam)
                            ? owner.palette.Text : owner.palette.Muted));
                    }
                    // The text background is set to the brush colour so text cells match the
                    // filled surface.
                    SetBkColor(message.WParam, ColorTranslator.ToWin32(owner.palette.Surface));
                    message.Result = owner.brush;
                }
            }
        }

        private struct Rect
        {
            public Int32 Left;
            public Int32 Top;
            public Int32 Right;
            public Int32 Bottom;
        }

        private delegate Boolean EnumCallback(IntPtr window, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern Boolean EnumChildWindows(IntPtr parent,
            EnumCallback callback, IntPtr parameter);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 GetClassName(IntPtr window, StringBuilder name, Int32 capacity);

        [DllImport("user32.dll")]
        private static extern UInt32 GetWindowThreadProcessId(IntPtr window, out UInt32 process);

        [DllImport("kernel32.dll")]
        private static extern UInt32 GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr window, UInt32 command);

        [DllImport("user32.dll")]
        private static extern Boolean IsWindowEnabled(IntPtr window);

        [DllImport("user32.dll")]
        private static extern Boolean GetClientRect(IntPtr window, out Rect bounds);

        [DllImport("user32.dll")]
        private static extern Int32 FillRect(IntPtr dc, ref Rect bounds, IntPtr brush);

        [DllImport("user32.dll")]
        private static extern Boolean InvalidateRect(IntPtr window, IntPtr rect, Boolean erase);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateSolidBrush(Int32 color);

        [DllImport("gdi32.dll")]
        private static extern Boolean DeleteObject(IntPtr value);

        [DllImport("gdi32.dll")]
        private static extern Int32 GetTextColor(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern Int32 SetTextColor(IntPtr dc, Int32 color);

        [DllImport("gdi32.dll")]
        private static extern Int32 SetBkColor(IntPtr dc, Int32 color);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 SetWindowTheme(IntPtr window, String application, String id);

        /// <summary>
        /// Maps each hooked handle to its Page, so a handle never gets a second Page and Dispose
        /// can release them all.
        /// </summary>
        private readonly Dictionary<IntPtr, Page> pages = new Dictionary<IntPtr, Page>();
        private HostPalette palette;
        /// <summary>
        /// Solid brush in palette.Surface, owned here; it is zero until the first Apply and again
        /// after Dispose.
        /// </summary>
        private IntPtr brush;
        private Boolean disposed;

        internal void Apply(IntPtr root, HostPalette next)
        {
            if (root == IntPtr.Zero || disposed)
            {
                return;
            }
            // The brush is rebuilt only on first use or when the palette differs by Object.Equals;
            // the old brush is deleted first, so at most one exists.
            if (brush == IntPtr.Zero || !Object.Equals(palette, next))
            {
                if (brush != IntPtr.Zero)
                {
                    DeleteObject(brush);
                }
                palette = next;
                brush = CreateSolidBrush(ColorTranslator.ToWin32(next.Surface));
            }
            NativeChildTheme.Apply(root, next);
            Action<IntPtr> visit = delegate(IntPtr window)
            {
                UInt32 process;
                // Windows owned by other threads are skipped, so only windows of the calling
                // thread are hooked or restyled.
                if (GetWindowThreadProcessId(window, out process) != GetCurrentThreadId())
                {
                    return;
                }
                StringBuilder builder = new StringBuilder(128);
                GetClassName(window, builder, builder.Capacity);
                String name = builder.ToString();
                // Static windows count as pages only when GetWindow with command 5 returns a
                // window.
                if (name == "#32770" || name == "CHECKLIST_ACLUI"
                    || (name == "Static" && GetWindow(window, 5) != IntPtr.Zero))
                {
                    if (!pages.ContainsKey(window))
                    {
                        pages.Add(window, new Page(this, window));
                    }
                    // A repaint is requested on every Apply, including for windows that are
                    // already hooked, so a palette change shows at once.
                    InvalidateRect(window, IntPtr.Zero, true);
                }
                if (name == "Edit" || name == "Button")
                {
                    SetWindowTheme(window, next.IsDark ? "DarkMode_Explorer" : "Explorer", null);
                }
            };
            // The root is visited separately because EnumChildWindows reports only descendants.
            visit(root);
            EnumChildWindows(root, delegate(IntPtr window, IntPtr a)
            {
                visit(window);
                return true;
            }, IntPtr.Zero);
        }

        public void Dispose()
        {
            disposed = true;
            // Keys are copied first so the dictionary is not enumerated while the pages are being
            // released.
            IntPtr[] windows = pages.Keys.ToArray();
            foreach (IntPtr window in windows)
            {
                pages[window].ReleaseHandle();
            }
            pages.Clear();
            if (brush != IntPtr.Zero)
            {
                DeleteObject(brush);
                brush = IntPtr.Zero;
            }
        }
    }
}
