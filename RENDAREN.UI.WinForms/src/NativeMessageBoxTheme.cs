/*
 * Installs a per-thread CBT hook that, while at least one palette provider is attached, watches
 * standard dialog windows being activated and adopts those shaped like simple message boxes. An
 * adopted dialog gets DWM caption colors, then its window procedure is subclassed so its body is
 * filled with the palette surface and its static children take palette colors, while each push
 * button is subclassed and painted entirely by hand. AttachCurrentThread returns a lease;
 * providers stack so the most recently attached one wins, and disposing the last lease unhooks the
 * thread and releases every adopted dialog. All state is thread-static, so each thread keeps its
 * own hook and provider stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using RENDAREN.Theming;
using Drawing = System.Drawing;

namespace RENDAREN.UI.WinForms
{
    /// <summary>
    /// Themes native message boxes shown on the current thread. DWM attributes color the caption; this subclasses
    /// only same-thread dialogs made of static text and command buttons and repaints their body and buttons.
    /// </summary>
    public static class NativeMessageBoxTheme
    {
        /// <summary>
        /// Win32 hook, message, button-state, style and DWM attribute values used by the interop
        /// calls below; IdOk through IdContinue bound the standard command ids a message box button
        /// can carry.
        /// </summary>
        private const int WhCbt = 5;
        private const int HcbtActivate = 5;
        private const int IdOk = 1;
        private const int IdContinue = 11;
        private const int WmSetFocus = 0x0007;
        private const int WmKillFocus = 0x0008;
        private const int WmPaint = 0x000f;
        private const int WmEraseBackground = 0x0014;
        private const int WmGetFont = 0x0031;
        private const int WmNcDestroy = 0x0082;
        private const int BmGetState = 0x00f2;
        private const int BmSetState = 0x00f3;
        private const int WmLeftButtonDown = 0x0201;
        private const int WmLeftButtonUp = 0x0202;
        private const int WmPrintClient = 0x0318;
        private const int BstPushed = 4;
        private const int GwlStyle = -16;
        private const int BsTypeMask = 0xf;
        private const int BsDefaultButton = 1;
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmCaptionColor = 35;
        private const int DwmTextColor = 36;

        /// <summary>
        /// Owns one thread's CBT hook, the stack of attached palette providers and the dialogs
        /// adopted so far; it lives from the first AttachCurrentThread on a thread until the last
        /// lease is disposed.
        /// </summary>
        private sealed class ThreadScope : IDisposable
        {
            /// <summary>
            /// Kept in a field so the delegate handed to native code stays reachable while the hook
            /// is installed; a collected delegate would leave the hook calling freed code.
            /// </summary>
            private readonly HookCallback callback;
            private readonly nint hook;
            /// <summary>
            /// The last-attached provider wins and is invoked on every read, so a theme change
            /// shows on the next paint; reading with an empty list throws, so callers check Count
            /// first.
            /// </summary>
            internal ThemePalette Palette => Palettes[^1]();
            internal readonly List<Func<ThemePalette>> Palettes = new();
            internal readonly Dictionary<nint, DialogWindow> Dialogs = new();

            internal ThreadScope()
            {
                callback = OnHook;
                // Hooks only the calling thread, so no module handle is needed and dialogs on
                // other threads are never seen.
                if (OperatingSystem.IsWindows()) hook = SetWindowsHookEx(WhCbt, callback, IntPtr.Zero, GetCurrentThreadId());
            }

            private nint OnHook(int code, nint window, nint parameter)
            {
                try
                {
                    // Acts only on activation, with a palette attached, high contrast off, the
                    // standard dialog class, and a window not yet adopted, so a second activation
                    // does not subclass it twice.
                    if (code == HcbtActivate && Palettes.Count > 0 && !SystemInformation.HighContrast && ClassName(window) == "#32770" && !Dialogs.ContainsKey(window))
                    {
                        var children = new List<nint>();
                        // Collects every descendant window before deciding, since the test below
                        // needs the whole set.
                        EnumChildWindows(window, (child, _) => { children.Add(child); return true; }, IntPtr.Zero);
                        // A message box is recognised by shape: at least one static with the
                        // unnamed-static id (-1, or 0xffff in 16-bit form), nothing but statics
                        // and buttons, and at least one button with a standard command id; dialogs
                        // with edits, lists or other controls keep the default look.
                        if (children.Any(child => ClassName(child) == "Static" && GetDlgCtrlID(child) is -1 or 0xffff) &&
                            children.All(child => ClassName(child) is "Static" or "Button") &&
                            children.Any(child => ClassName(child) == "Button" && GetDlgCtrlID(child) is >= IdOk and <= IdContinue))
                            Dialogs.Add(window, new DialogWindow(this, window, children));
                    }
                }
                catch (Exception)
                {
                    // Never let styling abort the native prompt. Windows simply uses its default dialog appearance.
                }
                // The event is always passed on, whether styling ran, was skipped or threw, so
                // other hooks and the activation itself proceed.
                return CallNextHookEx(hook, code, window, parameter);
            }

            /// <summary>
            /// Unhooks first so no new dialog is adopted, then releases each adopted dialog from a
            /// copy of the values; the native dialogs stay open.
            /// </summary>
            public void Dispose()
            {
                if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
                foreach (var dialog in Dialogs.Values.ToArray()) dialog.Dispose();
                Dialogs.Clear();
            }
        }

        /// <summary>
        /// One scope per thread, matching the thread-local hook; null while no lease on this thread
        /// is alive.
        /// </summary>
        [ThreadStatic]
        private static ThreadScope? current;

        /// <summary>
        /// Null when the thread has no scope or an empty provider stack, so callers can fall back
        /// to default colors.
        /// </summary>
        internal static ThemePalette? CurrentPalette => current?.Palettes.Count > 0 ? current.Palette : null;

        /// <summary>
        /// Ties one provider to its scope; the disposed flag makes Dispose idempotent, and the last
        /// lease out tears the scope down.
        /// </summary>
        private sealed class Lease : IDisposable
        {
            private readonly ThreadScope scope;
            private readonly Func<ThemePalette> palette;
            private bool disposed;

            public Lease(ThreadScope scope, Func<ThemePalette> palette)
            {
                this.scope = scope;
                this.palette = palette;
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                // The last equal delegate is removed, so a provider attached twice leaves
                // the stack only after both leases are disposed.
                var index = scope.Palettes.LastIndexOf(palette);
                if (index >= 0) scope.Palettes.RemoveAt(index);
                if (scope.Palettes.Count != 0) return;
                scope.Dispose();
                // Clears the thread slot only if it still holds this scope, so an older lease
                // cannot drop a newer scope.
                if (ReferenceEquals(current, scope)) current = null;
            }
        }

        /// <summary>
        /// Creates the scope and hook on first use and pushes the provider: attaching A then B
        /// makes B current, and disposing B's lease returns to A.
        /// </summary>
        public static IDisposable AttachCurrentThread(Func<ThemePalette> palette)
        {
            if (palette is null) throw new ArgumentNullException(nameof(palette));
            current ??= new ThreadScope();
            current.Palettes.Add(palette);
            return new Lease(current, palette);
        }

        /// <summary>
        /// Reads at most 127 characters plus the terminator, enough for the short class names
        /// compared here.
        /// </summary>
        private static string ClassName(nint window)
        {
            var name = new StringBuilder(128);
            GetClassName(window, name, name.Capacity);
            return name.ToString();
        }

        private delegate nint HookCallback(int code, nint window, nint parameter);
        private delegate bool EnumCallback(nint window, nint parameter);

        /// <summary>
        /// Native RECT and PAINTSTRUCT layouts for BeginPaint and EndPaint; the 32 reserved bytes
        /// complete the native structure size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        private struct PaintStruct
        {
            public nint Dc;
            public int Erase;
            public Rect Paint;
            public int Restore;
            public int IncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Reserved;
        }
        /// <summary>
        /// Subclasses one adopted message box: colors its caption through DWM, fills its client
        /// area with the palette surface and supplies colors to its static children.
        /// </summary>
        private sealed class DialogWindow : NativeWindow, IDisposable
        {
            private readonly ThreadScope owner;
            internal ThemePalette Palette => owner.Palette;
            private readonly List<ButtonWindow> buttons = new();
            private nint brush;
            private Drawing.Color background;

            internal DialogWindow(ThreadScope owner, nint window, IEnumerable<nint> children)
            {
                this.owner = owner;
                AssignHandle(window);
                // Dark mode is set before the caption and text colors, which are passed as Win32
                // COLORREF values; return codes are ignored, so a refused attribute just leaves
                // that part of the frame as it was.
                int dark = Palette.IsDark ? 1 : 0;
                DwmSetWindowAttribute(window, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
                int caption = Drawing.ColorTranslator.ToWin32(Palette.Surface), text = Drawing.ColorTranslator.ToWin32(Palette.Text);
                DwmSetWindowAttribute(window, DwmCaptionColor, ref caption, sizeof(int));
                DwmSetWindowAttribute(window, DwmTextColor, ref text, sizeof(int));
                // Only buttons are subclassed; statics are themed through the control-color
                // messages the dialog answers.
                foreach (var child in children) if (ClassName(child) == "Button") buttons.Add(new ButtonWindow(this, child));
                // Invalidates with erase so the already drawn dialog picks up the new colors at
                // once.
                InvalidateRect(window, IntPtr.Zero, true);
            }

            /// <summary>
            /// Caches one GDI brush for the current surface color and rebuilds it only when that
            /// color changes, deleting the old one first: switching from a light to a dark palette
            /// makes the next call delete the light brush and return a new dark one.
            /// </summary>
            private nint BackgroundBrush()
            {
                if (brush != IntPtr.Zero && background == Palette.Surface) return brush;
                if (brush != IntPtr.Zero) DeleteObject(brush);
                background = Palette.Surface;
                return brush = CreateSolidBrush(Drawing.ColorTranslator.ToWin32(background));
            }

            protected override void WndProc(ref Message message)
            {
                // Paint is handled fully here and the native handler is skipped; EndPaint runs in
                // finally so the region is validated even if filling throws.
                if (message.Msg == WmPaint)
                {
                    PaintStruct paint;
                    var deviceContext = BeginPaint(Handle, out paint);
                    try { PaintBackground(deviceContext); }
                    finally { EndPaint(Handle, ref paint); }
                    return;
                }
                // Handle is captured before the base call, then the dialog is dropped from the
                // scope and its button subclasses and brush are released.
                if (message.Msg == WmNcDestroy)
                {
                    var destroying = Handle;
                    base.WndProc(ref message);
                    owner.Dialogs.Remove(destroying);
                    Dispose();
                    return;
                }
                // Erase and print-client fill the DC passed in WParam and return 1 to report the
                // background as drawn, without calling the native procedure.
                if (message.Msg is WmEraseBackground or WmPrintClient)
                {
                    PaintBackground(message.WParam);
                    message.Result = (IntPtr)1;
                    return;
                }
                base.WndProc(ref message);
                switch ((int)message.Msg)
                {
                    // Supplying the control colors makes the dialog's static text and other children blend with the themed background.
                    case >= 0x0132 and <= 0x0138:
                        // The child's DC in WParam gets the palette text and surface colors, and
                        // the returned brush fills the rest of the control; the brush stays owned
                        // and cached by this dialog.
                        SetTextColor(message.WParam, Drawing.ColorTranslator.ToWin32(Palette.Text));
                        SetBkColor(message.WParam, Drawing.ColorTranslator.ToWin32(Palette.Surface));
                        message.Result = BackgroundBrush();
                        break;
                }
            }

            /// <summary>
            /// A zero DC paints nothing; otherwise the whole client rectangle gets the surface
            /// brush.
            /// </summary>
            private void PaintBackground(nint dc)
            {
                if (dc == IntPtr.Zero) return;
                GetClientRect(Handle, out var rect);
                FillRect(dc, ref rect, BackgroundBrush());
            }

            /// <summary>
            /// Returns each button and then the dialog to its previous window procedure and frees
            /// the cached brush; DWM caption attributes already set are not undone.
            /// </summary>
            public void Dispose()
            {
                foreach (var button in buttons) button.ReleaseHandle();
                buttons.Clear();
                if (brush != IntPtr.Zero) { DeleteObject(brush); brush = IntPtr.Zero; }
                ReleaseHandle();
            }
        }

        /// <summary>
        /// Paints one message-box button with palette colors, reading its text, font, style, pushed
        /// state, enabled state and focus from the native control on each paint.
        /// </summary>
        private sealed class ButtonWindow : NativeWindow
        {
            private readonly DialogWindow owner;

            internal ButtonWindow(DialogWindow owner, nint handle)
            {
                this.owner = owner;
                AssignHandle(handle);
            }

            protected override void WndProc(ref Message message)
            {
                if (message.Msg == WmPaint)
                {
                    PaintStruct paint;
                    var deviceContext = BeginPaint(Handle, out paint);
                    try { Paint(deviceContext); }
                    finally { EndPaint(Handle, ref paint); }
                    return;
                }
                if (message.Msg == WmPrintClient) { Paint(message.WParam); return; }
                // State-changing messages run natively first, then the button is invalidated
                // without erase so the next paint shows the new focus or press state.
                base.WndProc(ref message);
                if (message.Msg is WmSetFocus or WmKillFocus or BmSetState or WmLeftButtonDown or WmLeftButtonUp)
                    InvalidateRect(Handle, IntPtr.Zero, false);
            }

            private void Paint(nint dc)
            {
                if (dc == IntPtr.Zero) return;
                var palette = owner.Palette;
                GetClientRect(Handle, out var client);
                var bounds = Drawing.Rectangle.FromLTRB(client.Left, client.Top, client.Right, client.Bottom);
                using var graphics = Drawing.Graphics.FromHdc(dc);
                // The BM_GETSTATE pushed bit picks the selection color; otherwise the raised color
                // fills the button.
                var pressed = (long)SendMessage(Handle, BmGetState, IntPtr.Zero, IntPtr.Zero) is var state && (state & BstPushed) != 0;
                using (var brush = new Drawing.SolidBrush(pressed ? palette.Selection : palette.Raised)) graphics.FillRectangle(brush, bounds);
                // The low four style bits hold the button type; only the default push button gets
                // a 2-pixel accent border, others a 1-pixel border.
                var isDefault = (GetWindowLong(Handle, GwlStyle) & BsTypeMask) == BsDefaultButton;
                // Drawn at 1,1 and shrunk by 3 to stay inside the client area: a 75x23 button gets
                // a 72x20 border, and Math.Max keeps tiny buttons from negative sizes.
                using (var border = new Drawing.Pen(isDefault ? palette.Accent : palette.Border, isDefault ? 2 : 1))
                    graphics.DrawRectangle(border, 1, 1, Math.Max(0, bounds.Width - 3), Math.Max(0, bounds.Height - 3));
                // Capacity is the text length plus one for the terminator.
                var text = new StringBuilder(GetWindowTextLength(Handle) + 1);
                GetWindowText(Handle, text, text.Capacity);
                var font = SendMessage(Handle, WmGetFont, IntPtr.Zero, IntPtr.Zero);
                // Uses the font the dialog gave the button; without one it clones the message-box
                // or default font so disposing it never touches a shared instance.
                using var themedFont = font == IntPtr.Zero ? (Drawing.Font)(Drawing.SystemFonts.MessageBoxFont ?? Control.DefaultFont).Clone() : Drawing.Font.FromHfont(font);
                TextRenderer.DrawText(graphics, text.ToString(), themedFont, bounds, IsWindowEnabled(Handle) ? palette.Text : palette.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // A focus rectangle inset 5 pixels is drawn only when this button holds keyboard
                // focus.
                if (GetFocus() == Handle) ControlPaint.DrawFocusRectangle(graphics, Drawing.Rectangle.Inflate(bounds, -5, -5), palette.Text, pressed ? palette.Selection : palette.Raised);
            }
        }
        /// <summary>
        /// Win32 imports; GetWindowLong binds the wide entry point explicitly.
        /// </summary>
        [DllImport("user32.dll")] private static extern nint SetWindowsHookEx(int id, HookCallback callback, nint module, uint thread);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
        [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint window, nint parameter);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumCallback callback, nint parameter);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder name, int size);
        [DllImport("user32.dll")] private static extern nint GetDlgItem(nint window, int id);
        [DllImport("user32.dll")] private static extern int GetDlgCtrlID(nint window);
        [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out Rect rect);
        [DllImport("user32.dll")] private static extern int FillRect(nint dc, ref Rect rect, nint brush);
        [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(int color);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);
        [DllImport("gdi32.dll")] private static extern int SetTextColor(nint dc, int color);
        [DllImport("gdi32.dll")] private static extern int SetBkColor(nint dc, int color);
        [DllImport("user32.dll")] private static extern bool InvalidateRect(nint window, nint rect, bool erase);
        [DllImport("user32.dll")] private static extern nint BeginPaint(nint window, out PaintStruct paint);
        [DllImport("user32.dll")] private static extern bool EndPaint(nint window, ref PaintStruct paint);
        [DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, nint first, nint second);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int size);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint window);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint window, int index);
        [DllImport("user32.dll")] private static extern nint GetFocus();
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(nint window);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    }
}
