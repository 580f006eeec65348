using RENDAREN.Licensing;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using System.Diagnostics;

namespace RENDAREN.Display;

/// <summary>Launcher plumbing: the internal worker modes.</summary>
public static class DisplayWorker
{
    /// <summary>Handles the internal `--display-cli` and `--display-guard` modes before the WinForms
    /// bootstrap. Returns false for a normal launch.</summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        // The machine CLI is headless and short-lived, so it sits outside the single-preview guard.
        if (args is { Length: >= 1 } && args[0] == "--display-cli")
        {
            string[] rest = ["--cli", .. args.Skip(1)];
            exitCode = DisplayCli.Run(rest);
            return true;
        }
        if (args is not { Length: 2 } || args[0] != "--display-guard") return false;
        string pipeName = args[1];
        try
        {
            // Only one guarded preview per session exists at a time.
            using Mutex guard = new(false, @"Local\RENDAREN.Display.Preview-" + Process.GetCurrentProcess().SessionId);
            bool held;
            try { held = guard.WaitOne(0); }
            // An abandoned mutex is acquired by this launcher.
            catch (AbandonedMutexException) { held = true; }
            if (!held)
            {
                exitCode = 75; // a preview of this kind is already waiting
                return true;
            }
            try
            {
                exitCode = DisplayGuard.ConnectWorkerAsync(pipeName, Allowed).GetAwaiter().GetResult();
            }
            finally
            {
                guard.ReleaseMutex();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            exitCode = 1;
        }
        return true;
    }

    internal static bool Allowed()
        => LicenseRuntime.CheckCurrentComponent().Allowed
        && LicenseRuntime.HasCapability("display")
        && RendarenPermissions.IsAllowed("module:rendaren.display")
        && RendarenPermissions.IsAllowed("rendaren.display.write");
}
