using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using RENDAREN.Core;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>
/// Icon of a card's own target, resolved the way the shell would open it — so the tile card, the
/// start menu entry and the tool window always show the same thing. Icons are fixed per tool.
/// </summary>
internal static class ToolIcons
{
    /// <summary>
    /// Modules bring their own artwork, keyed by tool id; rasterised once and served through the
    /// normal Get() path, so every size works.
    /// </summary>
    private static readonly Dictionary<(string Tool, int Size), Bitmap?> Cache = [];
    private static readonly Dictionary<string, Bitmap> ModuleIcons = [];

    public static void Register(string toolId, byte[] png)
    {
        var bitmap = FromPng(png);
        if (bitmap is null) return;
        ModuleIcons[toolId] = bitmap;
        foreach (var key in Cache.Keys.Where(key => key.Tool == toolId).ToArray()) Cache.Remove(key);
    }

    public static void Unregister(string toolId)
    {
        ModuleIcons.Remove(toolId);
        foreach (var key in Cache.Keys.Where(key => key.Tool == toolId).ToArray()) Cache.Remove(key);
    }

    /// <summary>Decodes artwork that was registered instead of shipped as a file.</summary>
    internal static Bitmap? FromPng(byte[] png)
    {
        try
        {
            using var stream = new MemoryStream(png);
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public static Bitmap? Get(ToolEntry tool, int size = 32)
    {
        if (ThemeIcons.Get(ThemeIcons.Tool(tool.Id), size) is { } theme) return theme;
        if (Cache.TryGetValue((tool.Id, size), out var cached)) return cached;
        if (ModuleIcons.TryGetValue(tool.Id, out var module)) return Cache[(tool.Id, size)] = Scaled(module, size);
        if (tool.Id == "display") return Cache[(tool.Id, size)] = LineIcons.Render(LineIcon.DisplaySettings, size, Color.FromArgb(0x46, 0x9B, 0xE1));
        Bitmap? result = null;
        if (!OperatingSystem.IsWindows()) return Cache[(tool.Id, size)] = result;
        try
        {
            var resolved = tool.Kind is ToolKind.Executable or ToolKind.MmcSnapIn or ToolKind.ControlPanel or ToolKind.Folder
                ? ToolAvailability.ResolvePath(tool)
                : tool.Kind == ToolKind.Command ? tool.Target : null;
            // Settings URIs have no file of their own; their page artwork lives in a matching system program.
            var binary = tool.Kind == ToolKind.SettingsUri ? SettingsIconFile(tool.Target)
                : tool.Kind == ToolKind.Folder ? resolved
                : null;
            if (binary is not null && File.Exists(binary)) result = FromResource(binary, size);
            else if (resolved is not null && (tool.Kind == ToolKind.Command || File.Exists(resolved)))
                result = FromShellItem(resolved, size) ?? (tool.Kind == ToolKind.Command ? FromShellAddress(resolved) : FromPath(resolved));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or COMException or InvalidCastException) { /* no icon */ }
        return Cache[(tool.Id, size)] = result;
    }

    /// <summary>
    /// The icon Windows itself shows on a Settings page lives inside a matching system program.
    /// </summary>
    private static string? SettingsIconFile(string uri) => (uri.ToLowerInvariant() switch
    {
        "ms-settings:bluetooth" => "fsquirt.exe",
        "ms-settings:printers" => "printui.exe",
        "ms-settings:appsfeatures" or "ms-settings:defaultapps" => "appwiz.cpl",
        "ms-settings:startupapps" => "Taskmgr.exe",
        "ms-settings:network-status" => "ncpa.cpl",
        _ => null
    }) is { } file ? Path.Combine(Environment.SystemDirectory, file) : null;

    /// <summary>Icon shipped inside a system file — better quality than the generic shell association.</summary>
    private static Bitmap? FromResource(string file, int size)
    {
        var handles = new nint[1];
        var ids = new int[1];
        if (PrivateExtractIconsW(file, 0, size, size, handles, ids, 1, 0) < 1 || handles[0] == IntPtr.Zero) return null;
        return TakeIcon(handles[0]);
    }

    /// <summary>
    /// Shell's IShellItemImageFactory renders each tool from its own binary at real resolution —
    /// SHGetFileInfo alone only yields the OS's fixed 32x32 bitmaps.
    /// </summary>
    private static Bitmap? FromShellItem(string parsingName, int size)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        if (SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out var factory) != 0 || factory is null) return null;
        try
        {
            if (factory.GetImage(new SIZE { cx = size, cy = size }, SIIGBF_BIGGERSIZEOK | SIIGBF_ICONONLY, out var hbitmap) != 0
                || hbitmap == IntPtr.Zero) return null;
            try { return WithAlpha(hbitmap); }
            finally { DeleteObject(hbitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    /// <summary>
    /// FromHbitmap drops the alpha channel of a 32-bit bitmap; its raw pixels are read again as
    /// premultiplied ARGB so the transparency survives. Other formats are copied as they are.
    /// </summary>
    private static Bitmap WithAlpha(nint hbitmap)
    {
        using var raw = Image.FromHbitmap(hbitmap);
        var full = new Rectangle(0, 0, raw.Width, raw.Height);
        var bits = raw.LockBits(full, ImageLockMode.ReadOnly, raw.PixelFormat);
        try
        {
            if (Image.GetPixelFormatSize(raw.PixelFormat) != 32) return new Bitmap(raw);
            using var view = new Bitmap(bits.Width, bits.Height, bits.Stride, PixelFormat.Format32bppPArgb, bits.Scan0);
            return new Bitmap(view);
        }
        finally { raw.UnlockBits(bits); }
    }

    public static Bitmap Scaled(Bitmap source, int size) => RendarenIcons.Scale(source, size);

    private static Bitmap? FromPath(string path)
    {
        if (!File.Exists(path)) return null;
        var info = new SHFILEINFO();
        if (SHGetFileInfoW(path, 0, ref info, Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON) == 0) return null;
        return TakeIcon(info.hIcon);
    }

    /// <summary>
    /// Shell addresses carrying arguments (e.g. "shell:::{80F3F1D5-…} mscustomizablelibrary …")
    /// have no file of their own; the parser's icon is the shell object itself.
    /// </summary>
    private static Bitmap? FromShellAddress(string address)
    {
        if (SHParseDisplayName(address, IntPtr.Zero, out var pidl, 0, out _) != 0 || pidl == IntPtr.Zero) return null;
        try
        {
            var info = new SHFILEINFO();
            return SHGetFileInfoW(pidl, 0, ref info, Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON | SHGFI_PIDL) == 0
                ? null : TakeIcon(info.hIcon);
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    private static Bitmap? TakeIcon(nint handle)
    {
        if (handle == IntPtr.Zero) return null;
        try { using var icon = Icon.FromHandle(handle); return icon.ToBitmap(); }
        finally { DestroyIcon(handle); }
    }

    private const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0, SHGFI_PIDL = 0x8;
    private const int SIIGBF_BIGGERSIZEOK = 0x1, SIIGBF_ICONONLY = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, int flags, out nint hbitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? factory);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int PrivateExtractIconsW(string file, int index, int cx, int cy, nint[] icons, int[] ids, int count, int flags);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfoW(string path, uint attributes, ref SHFILEINFO info, int size, uint flags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfoW(nint pidl, uint attributes, ref SHFILEINFO info, int size, uint flags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, nint bindContext, out nint pidl, uint sfgaoIn, out uint sfgaoOut);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
