// Win32 calls the console makes. Off Windows the memory and clipboard-format calls are served in-process
// (HGLOBAL as plain unmanaged memory, formats as a process-wide name table); the rest do nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RENDAREN.MMC.Native
{
    /// <summary>
    /// Every wrapper checks OperatingSystem.IsWindows on each call rather than once, so the native
    /// entry points are bound only when a Windows path actually runs; the GDI and hook imports have
    /// no fallback and are meant to be called on Windows only.
    /// </summary>
    internal static class Win32
    {
        public const uint GMEM_MOVEABLE = 0x0002;
        /// <summary>
        /// Maps each emulated block's address to the byte count the caller asked for, so GlobalSize
        /// reports the requested size and not the one-byte minimum that GlobalAlloc allocates for a
        /// zero-byte request; it is locked on every access because clipboard and snap-in code may
        /// call in from several threads.
        /// </summary>
        private static readonly Dictionary<nint, nuint> Sizes = [];
        /// <summary>
        /// Names compare case-insensitively, so "Foo" and "foo" map to one id, and repeated
        /// registrations return the id stored first.
        /// </summary>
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
            // A request for 0 bytes still allocates one byte, giving a distinct non-zero address,
            // while Sizes records 0 for it.
            nint memory = Marshal.AllocHGlobal((nint)Math.Max(1, (long)bytes));
            lock (Sizes) Sizes[memory] = bytes;
            return memory;
        }

        /// <summary>
        /// Emulated blocks never move, so locking just returns the handle as the data address, and
        /// the matching unlock always reports success.
        /// </summary>
        public static nint GlobalLock(nint memory) => OperatingSystem.IsWindows() ? NativeGlobalLock(memory) : memory;

        public static bool GlobalUnlock(nint memory) => !OperatingSystem.IsWindows() || NativeGlobalUnlock(memory);

        public static nuint GlobalSize(nint memory)
        {
            if (OperatingSystem.IsWindows()) return NativeGlobalSize(memory);
            // A handle that did not come from the emulated GlobalAlloc reports size 0.
            lock (Sizes) return Sizes.TryGetValue(memory, out var size) ? size : 0;
        }

        public static uint RegisterClipboardFormat(string name)
        {
            if (OperatingSystem.IsWindows()) return NativeRegisterClipboardFormat(name);
            // An unseen name gets 0xC000 plus the count of names already stored; Count is read
            // before the new entry is added, so the first name gets 0xC000 and the second 0xC001,
            // matching the range Windows uses for registered formats.
            lock (Formats) return Formats.TryGetValue(name, out var id) ? id : Formats[name] = 0xC000u + (uint)Formats.Count;
        }

        public static void EnsureCommonControlsInitialized()
        {
            if (OperatingSystem.IsWindows()) InitCommonControls();
        }

        // The FX snap-in worker's dialog owner and CBT hook (the FX host runs on Windows only).
        public const int HCBT_DESTROYWND = 4, WS_EX_TOOLWINDOW = 0x80;
        public const uint GW_OWNER = 4;
        /// <summary>
        /// Native code keeps only a function pointer to a delegate passed to SetWindowsHookEx, so
        /// the caller must hold a reference to it until UnhookWindowsHookEx, or the garbage
        /// collector can free it while still hooked.
        /// </summary>
        public delegate nint HookProc(int code, nint wParam, nint lParam);
        [DllImport("user32.dll", SetLastError = true)] public static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint threadId);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
        [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
        [DllImport("user32.dll")] public static extern nint GetWindow(nint window, uint command);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint window);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] public static extern nint SetParent(nint child, nint parent);
        /// <summary>
        /// Kept private and reached only through MoveHidden, which fixes the flags so callers
        /// cannot show or activate the window by accident.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int cx, int cy, uint flags);

        /// <summary>Moves a hidden window onto <paramref name="bounds"/> without showing or activating it.</summary>
        public static void MoveHidden(nint window, System.Drawing.Rectangle bounds) => SetWindowPos(window, 0, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0014);
    }

    /// <summary>A window handle as a WinForms owner.</summary>
    internal sealed class Win32WindowHandle(nint handle) : System.Windows.Forms.IWin32Window
    {
        public nint Handle { get; } = handle;
    }

    /// <summary>The Windows clipboard by registered format name, for the FX snap-ins' Copy/Cut/Paste; empty off Windows.</summary>
    internal static class ClipboardNative
    {
        [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")] private static extern bool OpenClipboard(nint owner);
        [DllImport("user32.dll")] private static extern bool CloseClipboard();
        [DllImport("user32.dll")] private static extern bool EmptyClipboard();
        [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
        [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint memory);

        /// <summary>
        /// Off Windows the number stays 0, so comparing two readings never shows a change.
        /// </summary>
        public static uint SequenceNumber => OperatingSystem.IsWindows() ? GetClipboardSequenceNumber() : 0;

        /// <summary>
        /// Looking up the id through RegisterClipboardFormat returns the same id for a name that is
        /// already registered, so probing does not create duplicates.
        /// </summary>
        public static bool IsAvailable(string format) => OperatingSystem.IsWindows() && IsClipboardFormatAvailable(Win32.RegisterClipboardFormat(format));

        /// <summary>
        /// Returns null when not on Windows, when the clipboard cannot be opened, when the format
        /// is absent, or when its memory cannot be locked.
        /// </summary>
        public static byte[]? TryRead(nint owner, string format)
        {
            // The open happens before the try, so CloseClipboard in the finally runs only after a
            // successful open.
            if (!OperatingSystem.IsWindows() || !OpenClipboard(owner)) return null;
            try
            {
                // The handle is locked only when GetClipboardData returned one; a 0 handle leaves
                // data at 0 and ends the read with null.
                nint memory = GetClipboardData(Win32.RegisterClipboardFormat(format)), data = memory == 0 ? 0 : Win32.GlobalLock(memory);
                if (data == 0) return null;
                // The copy length comes from GlobalSize, which can be larger than the bytes the
                // writer stored, so trailing bytes may follow the payload.
                var bytes = new byte[(int)Win32.GlobalSize(memory)];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                Win32.GlobalUnlock(memory);
                return bytes;
            }
            finally { CloseClipboard(); }
        }

        /// <summary>
        /// Empties the clipboard, then stores each format in a fresh movable block; sequence is set
        /// only when every format was stored, and stays 0 otherwise.
        /// </summary>
        public static bool TryWrite(nint owner, IReadOnlyDictionary<string, byte[]> formats, out uint sequence)
        {
            sequence = 0;
            if (!OperatingSystem.IsWindows() || !OpenClipboard(owner)) return false;
            try
            {
                // EmptyClipboard also makes the opening window the clipboard owner, which it must
                // be before SetClipboardData.
                EmptyClipboard();
                foreach (var (format, bytes) in formats)
                {
                    nint memory = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, (nuint)bytes.Length);
                    Marshal.Copy(bytes, 0, Win32.GlobalLock(memory), bytes.Length);
                    Win32.GlobalUnlock(memory);
                    // After a successful SetClipboardData the clipboard owns the block, so it is
                    // not freed here; a failure returns false with the formats stored so far left
                    // in place.
                    if (SetClipboardData(Win32.RegisterClipboardFormat(format), memory) == 0) return false;
                }
            }
            finally { CloseClipboard(); }
            // Read after CloseClipboard so it reflects this write; a caller can later compare it
            // with SequenceNumber to tell whether the clipboard has changed since.
            sequence = GetClipboardSequenceNumber();
            return true;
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
        /// <summary>
        /// For example, handle 6699 becomes "hwnd=0x1A2B".
        /// </summary>
        public static string Describe(nint handle) => $"hwnd=0x{(long)handle:X}";

        /// <summary>
        /// Known common-control codes map to their names, and any other code prints as its decimal
        /// value, so -4 becomes "-4".
        /// </summary>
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
        /// <summary>
        /// The field order has to follow the native MEMORY_BASIC_INFORMATION because VirtualQuery
        /// fills it by layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORY_BASIC_INFORMATION { public nint BaseAddress, AllocationBase; public uint AllocationProtect; public nint RegionSize; public uint State, Protect, Type; }

        [DllImport("kernel32.dll")] private static extern nuint VirtualQuery(nint address, out MEMORY_BASIC_INFORMATION info, nuint length);

        private const uint MEM_COMMIT = 0x1000, PAGE_GUARD = 0x100;
        /// <summary>
        /// A page passes when its protection value shares at least one bit with the chosen mask.
        /// </summary>
        private const uint Readable = 0x02 | 0x04 | 0x08 | 0x20 | 0x40 | 0x80, Executable = 0x10 | 0x20 | 0x40 | 0x80;

        public static void EnsureReadable(nint pointer, string what) => Ensure(pointer, what, Readable);

        public static void EnsureExecutable(nint pointer, string what) => Ensure(pointer, what, Executable);

        private static void Ensure(nint pointer, string what, uint access)
        {
            // A zero pointer always throws; off Windows any non-zero pointer passes. On Windows it
            // passes only if VirtualQuery succeeds, the region is committed, it is not a guard
            // page, and its protection matches the mask.
            if (pointer != 0 && (!OperatingSystem.IsWindows()
                || VirtualQuery(pointer, out var info, (nuint)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>()) != 0
                    && info.State == MEM_COMMIT && (info.Protect & PAGE_GUARD) == 0 && (info.Protect & access) != 0)) return;
            // 0x80004003 is E_POINTER, so callers across COM see a pointer error and not an access
            // violation.
            throw new COMException($"{what} 0x{(long)pointer:X} does not point to usable memory.", unchecked((int)0x80004003));
        }
    }
}
