using System.Diagnostics;
using RENDAREN.Core;
using RENDAREN.Licensing;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>
/// Start of RENDAREN: restart hand-over, settings and language, console forwarding to a running
/// instance, the licence gate, then the main window with every built-in module, the extension
/// modules from Modules/ and the JSON themes from Themes/.
/// </summary>
internal static class Program
{
    internal static string ExecutablePath => Path.Combine(AppContext.BaseDirectory, "RENDAREN.App.exe");

    [STAThread]
    private static void Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        var wait = Array.IndexOf(args, "--wait-for-process");
        if (wait >= 0 && wait + 1 < args.Length && int.TryParse(args[wait + 1], out var pid))
            try { using var previous = Process.GetProcessById(pid); previous.WaitForExit(30_000); }
            catch (ArgumentException) { }
        if (args is ["--component", "install", var component])
        {
            Environment.ExitCode = InstallComponent(component);
            return;
        }
        var settings = UserSettings.Load();
        Localization.Apply(settings.Language);
        var forwarded = ConsoleForwarding.TryParse(args, out var console, out var consoleArguments);
        if (forwarded && ConsoleForwarding.TryForward(console, consoleArguments)) return;

        using var shell = RendarenApplication.Start();
        ApplicationConfiguration.Initialize();
        if (LicenceGate() is { } blocked)
        {
            RendarenMessageBox.Show(blocked, "RENDAREN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var form = new MainForm(settings);
        _ = form.Handle;
        Register(form);
        form.LoadExtensionModules();
        form.LoadJsonThemes();
        ConsoleForwarding.Listen(form, form.OpenConsole);
        var restore = RestartState.FromArguments(args);
        form.Shown += (_, _) =>
        {
            if (forwarded) form.OpenConsole(Path.GetFullPath(console), consoleArguments);
            if (restore is not null) form.RestoreRestartState(restore);
        };
        RendarenApplication.Run(form);
        if (OperatingSystem.IsWindows()) ShutdownHosts();
    }

    // DsacSession holds WPF types: Mono cannot compile a method that touches it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ShutdownHosts() { Hosting.DsacSession.Shutdown(); Hosting.ServerManagerSession.Shutdown(); }

    /// <summary>The elevated half of an RSAT install (started by <see cref="RsatInstaller.StartInfo"/>): a Windows
    /// client adds the capability with DISM, a server the feature; the result is printed as ComponentInstallResult JSON.</summary>
    private static int InstallComponent(string toolId)
    {
        if (RsatInstaller.ComponentFor(toolId) is not { } component) return 50;
        var server = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null) as string is not (null or "WinNT");
        var id = component.Identifier(server);
        var info = server
            ? new ProcessStartInfo("powershell.exe", $"-NoProfile -Command \"if ((Install-WindowsFeature {id}).RestartNeeded -eq 'Yes') {{ exit 3010 }}\"")
            : new ProcessStartInfo("dism.exe", $"/Online /Add-Capability /CapabilityName:{id} /NoRestart /Quiet");
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        using var process = Process.Start(info)!;
        process.WaitForExit();
        var code = process.ExitCode is 0 or 3010 ? process.ExitCode : 1;
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { Protocol = 1, Status = code switch { 0 => "Installed", 3010 => "RestartRequired", _ => "Failed" },
            ErrorCode = code == 1 ? $"0x{process.ExitCode:X8}" : "" }));
        return code;
    }

    /// <summary>The blocked-start message, or null when the distribution lets this program start.</summary>
    internal static string? LicenceGate() =>
        LicenseRuntime.CheckCurrentComponent().Allowed ? null : LicenseRuntime.BlockedMessage("RENDAREN");

    /// <summary>Every built-in module whose part is in the build; a tool part joins with its line here.</summary>
    internal static void Register(MainForm form)
    {
#if !NO_FINDINGS
        form.RegisterModule(new FindingsModule(form.CaptureFindings, form.OpenSupport));
#endif
#if !NO_INSPECTOR
        form.RegisterModule(new InspectorModule(form.ObjectProviders, form.OpenSupport));
#endif
#if !NO_SUPPORTPACKAGE
        form.RegisterModule(new SupportPackageModule());
#endif
#if !NO_MANAGEMENTCONSOLE
        form.RegisterModule(new ManagementConsoleModule());
#endif
#if !NO_VENDORHOST
        var vendor = new VendorHostModule();
        form.RegisterModule(vendor);
#endif
#if !NO_USB
        var usb = new UsbModule();
#if !NO_VENDORHOST
        usb.VendorConfiguration = (vid, pid) => vendor.ConfigurationLabel(vid, pid) is { } label ? (label, VendorHostModule.ToolId) : null;
#endif
        form.RegisterModule(usb);
#endif
#if !NO_MMC
        form.RegisterModule(new MmcModule());
#endif
#if !NO_ADMIN
        form.RegisterModule(new AdminModule());
#endif
#if !NO_BLUETOOTH
        form.RegisterModule(new BluetoothModule());
#endif
#if !NO_BOOT
        form.RegisterModule(new BootModule());
#endif
#if !NO_CRASH
        form.RegisterModule(new CrashModule());
#endif
#if !NO_DISPLAY
        form.RegisterModule(new DisplayModule());
#endif
#if !NO_FIRMWARE
        form.RegisterModule(new FirmwareModule());
#endif
#if !NO_MSINFO
        form.RegisterModule(new MSInfoModule());
#endif
#if !NO_NETWORK
        form.RegisterModule(new NetworkModule());
#endif
#if !NO_STORAGE
        form.RegisterModule(new StorageModule());
#endif
#if !NO_WINGET
        form.RegisterModule(new WinGetModule());
#endif
#if !NO_WINDOWS
        form.RegisterModule(new WindowsModule());
#endif
#if !NO_WINDOWSUPDATE
        form.RegisterModule(new WindowsUpdateModule());
#endif
    }
}
