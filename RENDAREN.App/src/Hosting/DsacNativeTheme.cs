using System.Runtime.InteropServices;
using System.Text;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App.Hosting;

/// <summary>Themes the native pages ADAC hosts (dialog, ACL and static pages) under a root window: one brush in the
/// palette's surface colour answers their background and colour requests, edits and buttons get the light or dark
/// Explorer theme, and NativeChildTheme restyles lists, trees, headers and scroll bars. Windows only.</summary>
internal sealed class DsacNativeTheme : IDisposable
{
    private readonly Dictionary<nint, Page> pages = new();
    private ThemePalette palette = ThemePalette.Light;
    private nint brush;
    private bool disposed;

    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumCallback callback, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder name, int capacity);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(nint window);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out Rect bounds);
    [DllImport("user32.dll")] private static extern int FillRect(nint dc, ref Rect bounds, nint brush);
    [DllImport("user32.dll")] private static extern bool InvalidateRect(nint window, nint rect, bool erase);
    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(int color);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);
    [DllImport("gdi32.dll")] private static extern int GetTextColor(nint dc);
    [DllImport("gdi32.dll")] private static extern int SetTextColor(nint dc, int color);
    [DllImport("gdi32.dll")] private static extern int SetBkColor(nint dc, int color);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] private static extern int SetWindowTheme(nint window, string application, string? id);

    private delegate bool EnumCallback(nint window, nint parameter);
    private struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>The text colour a page's control is drawn with: grey text (channels less than 20 apart) takes the
    /// palette's text colour, or its muted colour when the control is disabled; coloured text keeps its own.</summary>
    internal static int TextColor(int current, bool enabled, ThemePalette palette)
    {
        int red = current & 0xFF, green = (current >> 8) & 0xFF, blue = (current >> 16) & 0xFF;
        bool grey = Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue)) < 20;
        return grey ? ColorTranslator.ToWin32(enabled ? palette.Text : palette.Muted) : current;
    }

    internal void Apply(nint root, ThemePalette next)
    {
        if (root == 0 || disposed) return;
        if (brush == 0 || !Equals(palette, next))
        {
            if (brush != 0) DeleteObject(brush);
            palette = next;
            brush = CreateSolidBrush(ColorTranslator.ToWin32(next.Surface));
        }
        NativeChildTheme.Apply(root, next);
        void Visit(nint window)
        {
            if (GetWindowThreadProcessId(window, out _) != GetCurrentThreadId()) return;
            var name = new StringBuilder(128);
            GetClassName(window, name, name.Capacity);
            if (name.ToString() is "#32770" or "CHECKLIST_ACLUI" || (name.ToString() == "Static" && GetWindow(window, 5) != 0))
            {
                if (!pages.ContainsKey(window)) pages.Add(window, new Page(this, window));
                InvalidateRect(window, 0, true);
            }
            if (name.ToString() is "Edit" or "Button") SetWindowTheme(window, next.IsDark ? "DarkMode_Explorer" : "Explorer", null);
        }
        Visit(root);
        EnumChildWindows(root, (window, _) => { Visit(window); return true; }, 0);
    }

    public void Dispose()
    {
        disposed = true;
        foreach (var page in pages.Values.ToArray()) page.ReleaseHandle();
        pages.Clear();
        if (brush != 0) DeleteObject(brush);
        brush = 0;
    }

    /// <summary>One hooked page; it reads the owner's brush and palette on every message, so a new palette needs no new hook.</summary>
    private sealed class Page : NativeWindow
    {
        private readonly DsacNativeTheme owner;

        internal Page(DsacNativeTheme owner, nint window)
        {
            this.owner = owner;
            AssignHandle(window);
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x82) // WM_NCDESTROY
            {
                nint window = Handle;
                base.WndProc(ref message);
                owner.pages.Remove(window);
                return;
            }
            if (message.Msg == 0x14 && owner.brush != 0) // WM_ERASEBKGND
            {
                GetClientRect(Handle, out var bounds);
                FillRect(message.WParam, ref bounds, owner.brush);
                message.Result = (nint)1;
                return;
            }
            base.WndProc(ref message);
            if (message.Msg is >= 0x132 and <= 0x138 && owner.brush != 0) // WM_CTLCOLOR*
            {
                SetTextColor(message.WParam, TextColor(GetTextColor(message.WParam), IsWindowEnabled(message.LParam), owner.palette));
                SetBkColor(message.WParam, ColorTranslator.ToWin32(owner.palette.Surface));
                message.Result = owner.brush;
            }
        }
    }
}
