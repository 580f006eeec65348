using System.Runtime.CompilerServices;
using CefSharp.BrowserSubprocess;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// The CEF subprocess entry point: when CEF launches this executable as one of its
/// subprocesses, control is handed to CefSharp's <c>SelfHost</c>.
/// </summary>
public static class CefSubprocess
{
    /// <summary>
    /// Run as a CEF subprocess iff <paramref name="args"/> carries a <c>--type=</c>
    /// argument, blocking until it exits. Returns true when handled, false for a normal
    /// startup. Call before building the UI.
    /// </summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        if (!args.Any(arg => arg.StartsWith("--type=", StringComparison.Ordinal) && arg.Length > "--type=".Length))
        {
            exitCode = -1;
            return false;
        }

        exitCode = Run(args);
        return exitCode >= 0;
    }

    // Own method so the CEF types are only resolved once the condition holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Run(string[] args) => SelfHost.Main(args);
}
