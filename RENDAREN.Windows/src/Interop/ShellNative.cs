/*
 * Platform-guarded wrappers over two Win32 calls. Each public method returns false off Windows
 * before the native entry point is reached, so callers test a bool instead of catching
 * DllNotFoundException.
 */
using System.Runtime.InteropServices;

namespace RENDAREN.Windows.Interop;

internal static class ShellNative
{
    /// <summary>
    /// Field order and Unicode marshalling follow the native SHELLEXECUTEINFOW layout, and callers
    /// set Size to Marshal.SizeOf of this struct before the call, as MainForm.Open does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ShellExecuteInfo
    {
        public uint Size, Mask;
        public nint Window;
        public string? Verb, File, Parameters, Directory;
        public int Show;
        public nint InstanceApp, IdList;
        public string? Class;
        public nint ClassKey;
        public uint HotKey;
        public nint IconOrMonitor, Process;
    }

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")] private static extern bool DestroyIconNative(nint icon);
    [DllImport("shell32.dll", EntryPoint = "ShellExecuteExW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool ShellExecuteExNative(ref ShellExecuteInfo info);

    public static bool DestroyIcon(nint icon) => OperatingSystem.IsWindows() && DestroyIconNative(icon);

    /// <summary>False off Windows, where there is no shell to run the verb.</summary>
    public static bool ShellExecuteEx(ref ShellExecuteInfo info) => OperatingSystem.IsWindows() && ShellExecuteExNative(ref info);
}
