/*
 * Themes Win32 message-box dialogs and two kinds of WinForms controls using colours that are read
 * again at each paint. AttachCurrentThread installs a hook for the calling thread on first use and
 * pushes a palette source. The hook wraps each qualifying dialog in a DialogWindow, which sets the
 * title-bar colours, fills the background and answers control-colour requests. The DialogWindow
 * also subclasses every button with a ButtonWindow that draws the button entirely by hand.
 * DisabledButtonTheme redraws the text of disabled flat buttons, and ListViewGroupTheme paints
 * over group headers after the list view has drawn them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using RENDAREN.ServerManager.Host;

namespace RENDAREN.UI.WinForms
{
    public static class NativeMessageBoxTheme
    {
        /// <summary>
        /// One scope per thread, so each UI thread has its own hook and its own palette stack; it
        /// stays null until the first AttachCurrentThread call on that thread.
        /// </summary>
        [ThreadStatic]
        private static ThreadScope current;

        private delegate IntPtr HookCallback(int code, IntPtr window, IntPtr parameter);
        private delegate bool EnumCallback(IntPtr window, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int id, HookCallback callback, IntPtr module, uint thread);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr window, IntPtr parameter);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumCallback callback, IntPtr parameter);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int size);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDlgItem(IntPtr window, int id);
        [DllImport("user32.dll")]
        private static extern int GetDlgCtrlID(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")]
        private static extern int FillRect(IntPtr dc, ref Rect rect, IntPtr brush);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateSolidBrush(int color);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr value);
        [DllImport("gdi32.dll")]
        private static extern int SetTextColor(IntPtr dc, int color);
        [DllImport("gdi32.dll")]
        private static extern int SetBkColor(IntPtr dc, int color);
        [DllImport("user32.dll")]
        private static extern bool InvalidateRect(IntPtr window, IntPtr rect, bool erase);
        [DllImport("user32.dll")]
        private static extern IntPtr BeginPaint(IntPtr window, out PaintStruct paint);
        [DllImport("user32.dll")]
        private static extern bool EndPaint(IntPtr window, ref PaintStruct paint);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr first, IntPtr second);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int size);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr window);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr window);
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct PaintStruct
        {
            public IntPtr Dc;
            public int Erase;
            public Rect Paint;
            public int Restore;
            public int IncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Reserved;
        }

        internal static HostPalette CurrentPalette
        {
            get
            {
                var scope = current;
                // Returns null when the thread never attached or when every lease has been
                // disposed, so callers must handle a missing palette.
                return scope == null || scope.Palettes.Count == 0 ? null : scope.Palette;
            }
        }

        /// <summary>
        /// Palette sources form a stack: the most recently attached one wins until its lease is
        /// disposed, and then the previous one applies again. The function is called at each use,
        /// so a theme switch shows up on the next paint.
        /// </summary>
        public static IDisposable AttachCurrentThread(Func<HostPalette> palette)
        {
            if (palette == null) { throw new ArgumentNullException("palette"); }
            // The hook is installed only when the first palette is attached on this thread; later
            // calls just push onto the existing scope.
            var scope = current ?? (current = new ThreadScope());
            scope.Palettes.Add(palette);
            return new Lease(scope, palette);
        }

        /// <summary>
        /// Class names longer than the 128-character buffer come back truncated, which is enough
        /// for the short names compared here.
        /// </summary>
        private static string ClassName(IntPtr window)
        {
            var name = new StringBuilder(128);
            GetClassName(window, name, name.Capacity);
            return name.ToString();
        }

        /// <summary>
        /// Pairs one palette source with its scope, so disposing the lease removes exactly that
        /// source; a second Dispose does nothing.
        /// </summary>
        private sealed class Lease : IDisposable
        {
            private readonly ThreadScope scope;
            private readonly Func<HostPalette> palette;
            private bool disposed;

            public Lease(ThreadScope scope, Func<HostPalette> palette)
            {
                this.scope = scope;
                this.palette = palette;
            }

            public void Dispose()
            {
                if (disposed) { return; }
                disposed = true;
                // The last equal delegate is removed, so a source attached twice needs two
                // leases disposed before it is gone.
                var index = scope.Palettes.LastIndexOf(palette);
                if (index >= 0) { scope.Palettes.RemoveAt(index); }
                // The hook and the wrapped dialogs survive while any other lease on the scope is
                // still alive.
                if (scope.Palettes.Count != 0) { return; }
                scope.Dispose();
                if (current == scope) { current = null; }
            }
        }

        private sealed class ThreadScope : IDisposable
        {
            /// <summary>
            /// Kept in a field so the delegate given to native code stays reachable for as long as
            /// the hook is installed.
            /// </summary>
            private readonly HookCallback callback;
            private readonly IntPtr hook;
            internal HostPalette Palette { get { return Palettes[Palettes.Count - 1](); } }
            internal readonly List<Func<HostPalette>> Palettes = new List<Func<HostPalette>>();
            internal readonly Dictionary<IntPtr, DialogWindow> Dialogs = new Dictionary<IntPtr, DialogWindow>();

            internal ThreadScope()
            {
                callback = OnHook;
                // The hook is limited to the current thread's id, so only dialogs created on this
                // thread reach OnHook.
                hook = SetWindowsHookEx(5, callback, IntPtr.Zero, GetCurrentThreadId());
            }

            /// <summary>
            /// Swallows every exception and always passes the call on with CallNextHookEx, so a
            /// theming failure never blocks the dialog from opening.
            /// </summary>
            private IntPtr OnHook(int code, IntPtr window, IntPtr parameter)
            {
                try
                {
                    // Acts only on hook code 5 for windows of the standard dialog class "#32770"
                    // that are not already wrapped. It also skips work when no palette is attached
                    // or when the system is in high-contrast mode.
                    if (code == 5 && Palettes.Count > 0 && !SystemInformation.HighContrast && ClassName(window) == "#32770" && !Dialogs.ContainsKey(window))
                    {
                        var children = new List<IntPtr>();
                        EnumChildWindows(window, delegate(IntPtr child, IntPtr unused) { children.Add(child); return true; }, IntPtr.Zero);
                        // The dialog qualifies only if every child is a Static or a Button and at
                        // least one Static has id -1 or 0xFFFF. For example, an icon Static, a
                        // text Static with id 0xFFFF and buttons with ids 1 and 2 pass; a dialog
                        // with an Edit child fails.
                        if (children.Any(child => ClassName(child) == "Static" && (GetDlgCtrlID(child) == -1 || GetDlgCtrlID(child) == 0xFFFF)) && children.All(child => ClassName(child) == "Static" || ClassName(child) == "Button"))
                        {
                            // At least one button must carry an id from 1 to 11; otherwise the
                            // dialog is left alone.
                            if (children.Any(child => ClassName(child) == "Button" && GetDlgCtrlID(child) >= 1 && GetDlgCtrlID(child) <= 11))
                            {
                                Dialogs.Add(window, new DialogWindow(this, window, children));
                            }
                        }
                    }
                }
                catch (Exception) { }
                return CallNextHookEx(hook, code, window, parameter);
            }

            /// <summary>
            /// Unhooks first so no new dialogs are wrapped, then disposes a copy of the values,
            /// because each DialogWindow may remove itself from Dialogs while being disposed.
            /// </summary>
            public void Dispose()
            {
                if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); }
                foreach (var dialog in Dialogs.Values.ToArray()) { dialog.Dispose(); }
                Dialogs.Clear();
            }
        }

        /// <summary>
        /// Subclasses one dialog handle. Palette is resolved through the owning scope on every
        /// access, so colours follow the current top of the palette stack.
        /// </summary>
        private sealed class DialogWindow : NativeWindow, IDisposable
        {
            private readonly ThreadScope owner;
            private IntPtr brush;
            private Color background;
            internal HostPalette Palette { get { return owner.Palette; } }
            private readonly List<ButtonWindow> buttons = new List<ButtonWindow>();

            internal DialogWindow(ThreadScope owner, IntPtr window, IEnumerable<IntPtr> children)
            {
                this.owner = owner;
                AssignHandle(window);
                // The dark flag and the caption and caption-text colours are set through DWM as
                // 4-byte ints; Palette colours are converted to Win32 COLORREF order first.
                int dark = Palette.IsDark ? 1 : 0;
                DwmSetWindowAttribute(window, 20, ref dark, 4);
                int caption = ColorTranslator.ToWin32(Palette.Surface);
                int text = ColorTranslator.ToWin32(Palette.Text);
                DwmSetWindowAttribute(window, 35, ref caption, 4);
                DwmSetWindowAttribute(window, 36, ref text, 4);
                foreach (var child in children)
                {
                    if (ClassName(child) == "Button") { buttons.Add(new ButtonWindow(this, child)); }
                }
                // Invalidates with erase so the already visible dialog is redrawn in the new
                // colours at once.
                InvalidateRect(window, IntPtr.Zero, true);
            }

            /// <summary>
            /// Caches one GDI brush and rebuilds it only when Surface has changed. For example, a
            /// switch from a dark to a light Surface deletes the old brush before creating the new
            /// one, so each dialog holds at most one brush.
            /// </summary>
            private IntPtr BackgroundBrush()
            {
                if (brush != IntPtr.Zero && background == Palette.Surface) { return brush; }
                if (brush != IntPtr.Zero) { DeleteObject(brush); }
                background = Palette.Surface;
                return brush = CreateSolidBrush(ColorTranslator.ToWin32(background));
            }

            protected override void WndProc(ref Message message)
            {
                // The paint message is handled completely: the client area is filled and nothing
                // else is drawn by the dialog itself.
                if (message.Msg == 0x000F)
                {
                    var paint = BeginPaint(Handle, out PaintStruct paintStruct);
                    try { PaintBackground(paint); }
                    finally { EndPaint(Handle, ref paintStruct); }
                    return;
                }
                if (message.Msg == 0x0082)
                {
                    // Handle is read before the base call so the dictionary entry is still removed
                    // by the dialog's own handle.
                    var window = Handle;
                    base.WndProc(ref message);
                    owner.Dialogs.Remove(window);
                    Dispose();
                    return;
                }
                // Both messages carry a device context in WParam. Returning 1 reports the
                // background as already drawn.
                if (message.Msg == 0x0014 || message.Msg == 0x0318)
                {
                    PaintBackground(message.WParam);
                    message.Result = (IntPtr)1;
                    return;
                }
                base.WndProc(ref message);
                // The base handler runs first, then the text colour, text background and returned
                // brush are replaced for this control-colour range.
                if (message.Msg >= 0x0132 && message.Msg <= 0x0138)
                {
                    SetTextColor(message.WParam, ColorTranslator.ToWin32(Palette.Text));
                    SetBkColor(message.WParam, ColorTranslator.ToWin32(Palette.Surface));
                    message.Result = BackgroundBrush();
                }
            }

            /// <summary>
            /// A zero DC is ignored, because a message can arrive without a usable context.
            /// </summary>
            private void PaintBackground(IntPtr dc)
            {
                if (dc == IntPtr.Zero) { return; }
                GetClientRect(Handle, out Rect rectangle);
                FillRect(dc, ref rectangle, BackgroundBrush());
            }

            /// <summary>
            /// Button subclasses are released before the dialog's own handle, and the brush is
            /// freed once and its field cleared so a repeat call cannot delete it twice.
            /// </summary>
            public void Dispose()
            {
                foreach (var button in buttons) { button.ReleaseHandle(); }
                buttons.Clear();
                if (brush != IntPtr.Zero) { DeleteObject(brush); brush = IntPtr.Zero; }
                ReleaseHandle();
            }
        }

        /// <summary>
        /// Replaces the system drawing of a dialog button; the owner dialog supplies the palette on
        /// each paint.
        /// </summary>
        private sealed class ButtonWindow : NativeWindow
        {
            private readonly DialogWindow owner;
            internal ButtonWindow(DialogWindow owner, IntPtr handle) { this.owner = owner; AssignHandle(handle); }
            protected override void WndProc(ref Message message)
            {
                if (message.Msg == 0x000F)
                {
                    var paint = BeginPaint(Handle, out PaintStruct paintStruct);
                    try { Paint(paint); }
                    finally { EndPaint(Handle, ref paintStruct); }
                    return;
                }
                if (message.Msg == 0x0318)
                {
                    Paint(message.WParam);
                    return;
                }
                base.WndProc(ref message);
                // After these messages the whole button is invalidated without erase, so the next
                // paint redraws fill, border, text and focus state.
                if ((message.Msg >= 0x0007 && message.Msg <= 0x0008) || message.Msg == 0x00F3 || (message.Msg >= 0x0201 && message.Msg <= 0x0202))
                {
                    InvalidateRect(Handle, IntPtr.Zero, false);
                }
            }
            private void Paint(IntPtr dc)
            {
                if (dc == IntPtr.Zero) { return; }
                var palette = owner.Palette;
                GetClientRect(Handle, out Rect clientRectangle);
                var rectangle = Rectangle.FromLTRB(clientRectangle.Left, clientRectangle.Top, clientRectangle.Right, clientRectangle.Bottom);
                using (var graphics = Graphics.FromHdc(dc))
                {
                    // Bit 0x0004 of the button state chooses the Selection fill; otherwise the
                    // Raised fill is used.
                    var state = SendMessage(Handle, 0x00F2, IntPtr.Zero, IntPtr.Zero).ToInt64();
                    var fill = (state & 0x0004) != 0 ? palette.Selection : palette.Raised;
                    using (var brush = new SolidBrush(fill))
                    {
                        graphics.FillRectangle(brush, rectangle);
                    }
                    // A low style nibble of 1 marks the default button, which gets a 2-pixel
                    // Accent border instead of a 1-pixel Border line.
                    var defaultButton = (GetWindowLong(Handle, -16) & 0x000F) == 0x0001;
                    using (var pen = new Pen(defaultButton ? palette.Accent : palette.Border, defaultButton ? 2 : 1))
                    {
                        // The outline is inset by one pixel and shrunk by 3; Math.Max keeps the
                        // size non-negative for tiny buttons. For a 75×23 button the rectangle is
                        // 1,1 with size 72×20.
                        graphics.DrawRectangle(pen, 1, 1, Math.Max(0, rectangle.Width - 3), Math.Max(0, rectangle.Height - 3));
                    }
                    // The +1 leaves room for the terminating null, so GetWindowText returns the
                    // full caption.
                    var stringBuilder = new StringBuilder(GetWindowTextLength(Handle) + 1);
                    GetWindowText(Handle, stringBuilder, stringBuilder.Capacity);
                    var handle = SendMessage(Handle, 0x0031, IntPtr.Zero, IntPtr.Zero);
                    // The font handle comes from the button itself. The fallback font is cloned so
                    // the using block disposes only a copy and never the shared default font.
                    using (var font = handle == IntPtr.Zero ? (Font)(SystemFonts.MessageBoxFont ?? Control.DefaultFont).Clone() : Font.FromHfont(handle))
                    {
                        TextRenderer.DrawText(graphics, stringBuilder.ToString(), font, rectangle, IsWindowEnabled(Handle) ? palette.Text : palette.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                    if (GetFocus() == Handle)
                    {
                        // The focus rectangle is inset 5 pixels inside the fill and drawn only
                        // while this button holds keyboard focus.
                        ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(rectangle, -5, -5), palette.Text, fill);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Redraws the caption of disabled flat buttons in a muted colour that is read from the
    /// callback at each paint.
    /// </summary>
    internal static class DisabledButtonTheme
    {
        /// <summary>
        /// Uses a weak table so attaching a button does not keep it alive after the form lets it
        /// go.
        /// </summary>
        private static readonly ConditionalWeakTable<Button, object> Attached = new ConditionalWeakTable<Button, object>();

        internal static void Attach(Button button, Func<Color> muted)
        {
            object ignored;
            // A repeated Attach on the same button is ignored, so the first muted callback stays
            // in use.
            if (Attached.TryGetValue(button, out ignored)) { return; }
            Attached.Add(button, new object());
            button.Paint += delegate(object sender, PaintEventArgs e)
            {
                // Runs after the button's own paint and acts only for disabled flat buttons
                // without an image; every other case keeps the system drawing.
                if (button.Enabled || button.Image != null || button.FlatStyle != FlatStyle.Flat) { return; }
                var rectangle = button.ClientRectangle;
                // The inset is the larger of 2 and BorderSize+1, so the border survives while the
                // greyed text inside is covered. For example, BorderSize 1 gives an inset of 2 and
                // BorderSize 3 gives 4.
                rectangle.Inflate(-Math.Max(2, button.FlatAppearance.BorderSize + 1), -Math.Max(2, button.FlatAppearance.BorderSize + 1));
                using (var brush = new SolidBrush(button.BackColor))
                {
                    e.Graphics.FillRectangle(brush, rectangle);
                }
                TextFormatFlags flags = TextFormatFlags.WordBreak;
                // TopLeft has no case because the default flags already place text at the top
                // left.
                switch (button.TextAlign)
                {
                    case ContentAlignment.TopCenter: flags |= TextFormatFlags.HorizontalCenter; break;
                    case ContentAlignment.TopRight: flags |= TextFormatFlags.Right; break;
                    case ContentAlignment.MiddleLeft: flags |= TextFormatFlags.VerticalCenter; break;
                    case ContentAlignment.MiddleCenter: flags |= TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter; break;
                    case ContentAlignment.MiddleRight: flags |= TextFormatFlags.Right | TextFormatFlags.VerticalCenter; break;
                    case ContentAlignment.BottomLeft: flags |= TextFormatFlags.Bottom; break;
                    case ContentAlignment.BottomCenter: flags |= TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter; break;
                    case ContentAlignment.BottomRight: flags |= TextFormatFlags.Bottom | TextFormatFlags.Right; break;
                }
                if (!button.UseMnemonic) { flags |= TextFormatFlags.NoPrefix; }
                TextRenderer.DrawText(e.Graphics, button.Text, button.Font, rectangle, muted(), flags);
            };
        }
    }

    /// <summary>
    /// Subclasses a list view and, after each normal paint, paints over every group header with the
    /// given background and foreground colours.
    /// </summary>
    internal sealed class ListViewGroupTheme : NativeWindow, IDisposable
    {
        private readonly ListView list;
        private readonly Func<Color> background;
        private readonly Func<Color> foreground;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref Rect rect);
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        internal ListViewGroupTheme(ListView list, Func<Color> background, Func<Color> foreground)
        {
            this.list = list;
            this.background = background;
            this.foreground = foreground;
            // The handle events keep the subclass attached when the list view recreates its
            // window.
            list.HandleCreated += Created;
            list.HandleDestroyed += Destroyed;
            if (list.IsHandleCreated) { AssignHandle(list.Handle); }
        }
        private void Created(object sender, EventArgs e) { AssignHandle(list.Handle); }
        private void Destroyed(object sender, EventArgs e) { if (Handle != IntPtr.Zero) ReleaseHandle(); }
        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            // Only the paint and print-client messages are acted on, after the base handler has
            // drawn the list.
            if (message.Msg != 0x000F && message.Msg != 0x0318) { return; }
            // A print-client message with a DC is drawn into that DC; otherwise a fresh Graphics
            // for the window is used.
            using (var graphics = message.Msg == 0x0318 && message.WParam != IntPtr.Zero ? Graphics.FromHdc(message.WParam) : Graphics.FromHwnd(Handle))
            using (var brush = new SolidBrush(background()))
            {
                // Group ids come from a non-public ListViewGroup property found by reflection; if
                // it cannot be found, headers are left as the system drew them.
                var property = typeof(ListViewGroup).GetProperty("ID", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (property == null) { return; }
                foreach (ListViewGroup group in list.Groups)
                {
                    // Top is preset to 1 as input to the 0x1062 query; the rectangle is only used
                    // when the query returns non-zero.
                    var bounds = new Rect { Top = 1 };
                    var id = Convert.ToInt32(property.GetValue(group));
                    if (SendMessage(Handle, 0x1062, new IntPtr(id), ref bounds) == IntPtr.Zero) { continue; }
                    // The right edge is pulled in by DeviceDpi/4 pixels, which is 24 at 96 DPI and
                    // 36 at 144 DPI, and the result is clipped to the client area.
                    var rectangle = Rectangle.FromLTRB(bounds.Left, bounds.Top, bounds.Right - (list.DeviceDpi / 4), bounds.Bottom);
                    rectangle.Intersect(list.ClientRectangle);
                    if (rectangle.Width <= 0 || rectangle.Height <= 0) { continue; }
                    graphics.FillRectangle(brush, rectangle);
                    // The header text is indented 6 pixels at 96 DPI, scaled with DPI, for example
                    // 9 at 144 DPI.
                    rectangle.X += 6 * list.DeviceDpi / 96;
                    TextRenderer.DrawText(graphics, group.Header, list.Font, rectangle, foreground(), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
            }
        }
        /// <summary>
        /// Unsubscribes the handle events before releasing the handle, so a later handle creation
        /// does not attach the subclass again.
        /// </summary>
        public void Dispose()
        {
            list.HandleCreated -= Created;
            list.HandleDestroyed -= Destroyed;
            if (Handle != IntPtr.Zero) { ReleaseHandle(); }
        }
    }
}
