using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RENDAREN.WinGet;

/// <summary>
/// Makes WinGet usable on an x64 Windows whose App Installer is present but not registered for this user:
/// registers it by its package family, then checks the COM API answers.
/// </summary>
internal static class WinGetSetup
{
    internal static string SourceText => Strings.Setup_Source;

    internal static async Task InstallAsync(IProgress<OperationProgress> progress, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows() || RuntimeInformation.OSArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException(Strings.Setup_X64Only);
        progress.Report(new OperationProgress(Strings.Stage_Registration, 50));
        using var process = Process.Start(new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -Command Add-AppxPackage -RegisterByFamilyName -MainPackage Microsoft.DesktopAppInstaller_8wekyb3d8bbwe")
        { UseShellExecute = false, CreateNoWindow = true })!;
        await Task.Run(process.WaitForExit, token);
        if (process.ExitCode != 0)
            throw new InvalidOperationException(process.ExitCode == 5 ? Strings.Setup_AccessDenied : string.Format(Strings.Setup_InstallFailed, process.ExitCode));
        PackageAgent.Refresh();
        if (!(await PackageAgent.GetStatusAsync()).Available) throw new InvalidOperationException(Strings.Setup_NotUsable);
        progress.Report(new OperationProgress(Strings.Stage_Done, 100));
    }
}
