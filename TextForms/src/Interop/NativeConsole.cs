/*
 * On Windows, gives a process without a console one: it attaches to the parent's console (process
 * id -1) and allocates a new one only if that fails. s_owned marks an allocated console so
 * DetachIfOwned frees only that one; on other systems both calls return at once.
 */
using System.Runtime.InteropServices;

namespace TextForms.Interop;

/// <summary>Gives a Windows GUI process a console for terminal mode; elsewhere the process already has its terminal.</summary>
internal static class NativeConsole
{
    private static bool s_owned;

    public static void EnsureAttached()
    {
        if (!OperatingSystem.IsWindows() || GetConsoleWindow() != IntPtr.Zero) return;
        if (!AttachConsole(-1)) s_owned = AllocConsole();
    }

    public static void DetachIfOwned()
    {
        if (!OperatingSystem.IsWindows() || !s_owned) return;
        FreeConsole();
        s_owned = false;
    }

    [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll")] private static extern bool AllocConsole();
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();
}
