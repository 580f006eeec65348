/*
 * Themes native Win32 child windows by class name and dumps a window tree as indented text. Apply
 * enumerates every descendant of root and gives list views, tree views, headers and scrollbars a
 * dark or light Explorer theme; list views also get explicit background and text colours. Dump
 * walks the tree recursively, listing each window's handle, class and size.
 */
using System.Runtime.InteropServices;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Applies the native Windows visual style to standard list view, tree view, header and scrollbar
/// controls in a window's child tree: "DarkMode_Explorer" for dark palettes, "Explorer" otherwise.
/// List views also get the palette's background and text colours (system colours in high contrast).
/// </summary>
public static class NativeChildTheme
{
    private const int LVM_SETBKCOLOR = 0x1001;
    private const int LVM_SETTEXTCOLOR = 0x1024;
    private const int LVM_SETTEXTBKCOLOR = 0x1026;

    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, System.Text.StringBuilder name, int capacity);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern nint GetParent(nint window);
    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool InvalidateRect(nint window, nint rect, bool erase);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] private static extern int SetWindowTheme(nint window, string subAppName, string? subIdList);

    public static void Apply(nint root, ThemePalette palette)
    {
        if (root == 0) return;
        // The dark theme is used only when the palette is dark and high contrast is off; high
        // contrast always gets "Explorer".
        bool dark = palette.IsDark && !SystemInformation.HighContrast;
        EnumChildWindows(root, (window, _) =>
        {
            var className = new System.Text.StringBuilder(256);
            // A window whose class name cannot be read is skipped, and enumeration continues.
            if (GetClassName(window, className, className.Capacity) == 0) return true;
            switch (className.ToString())
            {
                case "SysListView32":
                    SetWindowTheme(window, dark ? "DarkMode_Explorer" : "Explorer", null);
                    // Colours are converted to Win32 COLORREF values; high contrast uses the
                    // system window colours in place of the palette.
                    int background = ColorTranslator.ToWin32(SystemInformation.HighContrast ? SystemColors.Window : palette.Surface);
                    int text = ColorTranslator.ToWin32(SystemInformation.HighContrast ? SystemColors.WindowText : palette.Text);
                    SendMessage(window, LVM_SETBKCOLOR, 0, background);
                    // The text background is set to the same colour as the control background, so
                    // item text cells match the list.
                    SendMessage(window, LVM_SETTEXTBKCOLOR, 0, background);
                    SendMessage(window, LVM_SETTEXTCOLOR, 0, text);
                    // Forces a repaint with the new colours.
                    InvalidateRect(window, 0, true);
                    break;
                case "SysTreeView32":
                case "SysHeader32":
                case "ScrollBar":
                    SetWindowTheme(window, dark ? "DarkMode_Explorer" : "Explorer", null);
                    break;
            }
            // Returning true keeps EnumChildWindows going through the remaining windows.
            return true;
        }, 0);
    }

    public static string Dump(nint root)
    {
        var lines = new List<string>();
        AppendWindow(lines, root, 0);
        return string.Join(Environment.NewLine, lines);
    }

    private static void AppendWindow(List<string> lines, nint window, int depth)
    {
        var className = new System.Text.StringBuilder(256);
        GetClassName(window, className, className.Capacity);
        GetWindowRect(window, out var r);
        // Each line is indented two spaces per depth, then shows the handle in hex, the class name
        // and the window size in pixels.
        lines.Add($"{new string(' ', depth * 2)}0x{window:X} {className} [{r.Right - r.Left}x{r.Bottom - r.Top}]");
        EnumChildWindows(window, (child, parameter) =>
        {
            // EnumChildWindows also visits grandchildren, so the GetParent check keeps only direct
            // children and lists each window once at its own depth.
            if (GetParent(child) == window) AppendWindow(lines, child, depth + 1);
            return true;
        }, 0);
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    /// <summary>
    /// Matches the Win32 RECT layout that GetWindowRect fills.
    /// </summary>
    private struct Rect { public int Left, Top, Right, Bottom; }
}
