/*
 * Prefixes each message and passes it to the snap-in diagnostics trace, but only while tracing is
 * on.
 */
using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting;

public static class PowerShellTrace
{
    public static bool Enabled => SnapInDiagnostics.IsTracing;

    public static void Write(string message)
    {
        if (SnapInDiagnostics.IsTracing)
        {
            SnapInDiagnostics.Trace("PowerShell: " + message);
        }
    }
}
