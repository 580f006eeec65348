/*
 * Decides whether the WinGet COM API can run on this machine. UnsupportedReason yields a localized
 * reason or null, and DemandSupported turns a non-null reason into a
 * PlatformNotSupportedException.
 */
using Microsoft.Win32;

namespace RENDAREN.WinGet;

/// <summary>Whether this Windows can host the WinGet COM API (Windows 10 1809 or later, not Server Core).</summary>
internal static class WinGetPlatform
{
    internal static string? UnsupportedReason
    {
        get
        {
            // The result is null off Windows, so only an older Windows build or Server Core
            // produces a reason and other platforms pass the check.
            if (!OperatingSystem.IsWindows()) return null;
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return Strings.Agent_UnsupportedWindows;
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", null) as string == "Server Core"
                ? Strings.Agent_ServerCoreUnsupported : null;
        }
    }

    internal static void DemandSupported()
    {
        if (UnsupportedReason is string reason) throw new PlatformNotSupportedException(reason);
    }
}
