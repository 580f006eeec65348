// Win32 calls the console makes. Off Windows the memory and clipboard-format calls are served in-process
// (HGLOBAL as plain unmanaged memory, formats as a process-wide name table); the rest do nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RENDAREN.MMC.Native
{
    internal static class Win32
    {
        public const uint GMEM_MOVEABLE = 0x0002;
        private static readonly Dictionary<nint, nuint> Sizes = [];
        private static readonly Dictionary<string, uint> Formats = new(StringComparer.OrdinalIgnoreCase);

        [DllImport("kernel32.dll", EntryPoint = "GlobalAlloc")] private static extern nint NativeGlobalAlloc(uint flags, nuint bytes);
        [DllImport("kernel32.dll", EntryPoint = "GlobalLock")] private static extern nint NativeGlobalLock(nint memory);
        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")] private static extern bool NativeGlobalUnlock(nint memory);
        [DllImport("kernel32.dll", EntryPoint = "GlobalSize")] private static extern nuint NativeGlobalSize(nint memory);
        [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode)] private static extern uint NativeRegisterClipboardFormat(string name);
        [DllImport("comctl32.dll")] private static extern void InitCommonControls();

        // GDI calls for the bitmaps and icons native snap-ins hand over (only reached with their handles, on Windows).
        public const uint BI_RGB = 0;
        [StructLayout(LayoutKind.Sequential)] public struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }
        [StructLayout(LayoutKind.Sequential)] public struct BITMAPINFOHEADER { public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount; public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant; }
        [DllImport("user32.dll")] public static extern bool DestroyIcon(nint icon);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint handle);
        [DllImport("gdi32.dll", EntryPoint = "GetObjectW")] public static extern int GetObject(nint handle, int size, ref BITMAP bitmap);
        [DllImport("user32.dll")] public static extern nint GetDC(nint window);
        [DllImport("user32.dll")] public static extern int ReleaseDC(nint window, nint dc);
        [DllImport("gdi32.dll")] public static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);

        public static nint GlobalAlloc(uint flags, nuint bytes)
        {
            if (OperatingSystem.IsWindows()) return NativeGlobalAlloc(flags, bytes);
            nint memory = Marshal.AllocHGlobal((nint)Math.Max(1, (long)bytes));
            lock (Sizes) Sizes[memory] = bytes;
            return memory;
        }

        public static nint GlobalLock(nint memory) => OperatingSystem.IsWindows() ? NativeGlobalLock(memory) : memory;

        public static bool GlobalUnlock(nint memory) => !OperatingSystem.IsWindows() || NativeGlobalUnlock(memory);

        public static nuint GlobalSize(nint memory)
        {
            if (OperatingSystem.IsWindows()) return NativeGlobalSize(memory);
            lock (Sizes) return Sizes.TryGetValue(memory, out var size) ? size : 0;
        }

        public static uint RegisterClipboardFormat(string name)
        {
            if (OperatingSystem.IsWindows()) return NativeRegisterClipboardFormat(name);
            lock (Formats) return Formats.TryGetValue(name, out var id) ? id : Formats[name] = 0xC000u + (uint)Formats.Count;
        }

        public static void EnsureCommonControlsInitialized()
        {
            if (OperatingSystem.IsWindows()) InitCommonControls();
        }
    }

    /// <summary>The console's own log lines, into the snap-in trace.</summary>
    internal static class Diagnostics
    {
        public static void Log(string message) => RENDAREN.MMC.Hosting.SnapInDiagnostics.Trace(message);
    }

    /// <summary>Readable names for the window messages and notify codes a hosted ActiveX control sends.</summary>
    internal static class OcxWindowInterop
    {
        public static string Describe(nint handle) => $"hwnd=0x{(long)handle:X}";

        public static string DescribeNotifyCode(int code) => code switch
        {
            -2 => "NM_CLICK", -3 => "NM_DBLCLK", -5 => "NM_RCLICK", -7 => "NM_SETFOCUS", -8 => "NM_KILLFOCUS", -12 => "NM_CUSTOMDRAW",
            _ => code.ToString(),
        };

        // Custom draw and hover arrive for every repaint and mouse move.
        public static bool IsNoisyNotifyCode(int code) => code is -12 or -13;
    }

    /// <summary>The MFC compatibility hook for native snap-ins; only Windows loads MFC snap-ins.</summary>
    internal static class MfcCompatibilityShim
    {
        public static void Install()
        {
        }
    }

    /// <summary>Checks a pointer a native snap-in hands over before it is read or called, so that a wild one fails as a COM error.</summary>
    internal static class NativePointerGuard
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORY_BASIC_INFORMATION { public nint BaseAddress, AllocationBase; public uint AllocationProtect; public nint RegionSize; public uint State, Protect, Type; }

        [DllImport("kernel32.dll")] private static extern nuint VirtualQuery(nint address, out MEMORY_BASIC_INFORMATION info, nuint length);

        private const uint MEM_COMMIT = 0x1000, PAGE_GUARD = 0x100;
        private const uint Readable = 0x02 | 0x04 | 0x08 | 0x20 | 0x40 | 0x80, Executable = 0x10 | 0x20 | 0x40 | 0x80;

        public static void EnsureReadable(nint pointer, string what) => Ensure(pointer, what, Readable);

        public static void EnsureExecutable(nint pointer, string what) => Ensure(pointer, what, Executable);

        private static void Ensure(nint pointer, string what, uint access)
        {
            if (pointer != 0 && (!OperatingSystem.IsWindows()
                || VirtualQuery(pointer, out var info, (nuint)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>()) != 0
                    && info.State == MEM_COMMIT && (info.Protect & PAGE_GUARD) == 0 && (info.Protect & access) != 0)) return;
            throw new COMException($"{what} 0x{(long)pointer:X} does not point to usable memory.", unchecked((int)0x80004003));
        }
    }
}
