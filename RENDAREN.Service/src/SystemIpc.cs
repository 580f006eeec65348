using System.Runtime.InteropServices;

namespace RENDAREN.Service;

/// <summary>Who may ask the service over the App's pipe: the user signed in at the console, the one the App runs for.
/// Off Windows the service is a console process of the user whose App started it.</summary>
internal static class SystemIpc
{
    const int WtsUserName = 5;

    public static string? BoundApp()
    {
        if (!OperatingSystem.IsWindows()) return Environment.UserName;
        var session = WTSGetActiveConsoleSessionId();
        if (session == uint.MaxValue || !WTSQuerySessionInformationW(IntPtr.Zero, session, WtsUserName, out var buffer, out _))
            return null;
        try { return Marshal.PtrToStringUni(buffer) is { Length: > 0 } user ? user : null; }
        finally { WTSFreeMemory(buffer); }
    }

    [DllImport("kernel32.dll")]
    static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQuerySessionInformationW(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr memory);
}
