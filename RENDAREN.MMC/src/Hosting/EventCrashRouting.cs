using System.Diagnostics;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Where the console's links and crash files go: a host (the App) that handles <see cref="FileRequested"/> opens
/// them itself; otherwise they are handed to the system.
/// </summary>
public static class EventCrashRouting
{
    public static event Action<string>? FileRequested;

    /// <summary>Stands in for Process.Start(string); null when the host took the file or nothing could open it.</summary>
    public static Process? OpenLink(string target)
    {
        if (FileRequested is { } handler) { handler(target); return null; }
        try { return Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            SnapInDiagnostics.Trace($"EventCrashRouting.OpenLink('{target}'): {e.Message}");
            return null;
        }
    }
}
