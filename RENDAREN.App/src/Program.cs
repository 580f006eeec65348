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
        // RSAT exists on Windows only; elsewhere the component is unsupported.
        if (!OperatingSystem.IsWindows() || RsatInstaller.ComponentFor(toolId) is not { } component) return 50;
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
        form.RegisterModule(new FindingsModule(form.CaptureFindings, form.OpenSupport));
        form.RegisterModule(new InspectorModule(form.ObjectProviders, form.OpenSupport));
        form.RegisterModule(new SupportPackageModule());
        form.RegisterModule(new ManagementConsoleModule());
        var vendor = new VendorHostModule();
        form.RegisterModule(vendor);
        var usb = new UsbModule();
        usb.VendorConfiguration = (vid, pid) => vendor.ConfigurationLabel(vid, pid) is { } label ? (label, VendorHostModule.ToolId) : null;
        form.RegisterModule(usb);
        form.RegisterModule(new MmcModule());
        form.RegisterModule(new AdminModule());
        form.RegisterModule(new BluetoothModule());
        form.RegisterModule(new BootModule());
        form.RegisterModule(new CrashModule());
        form.RegisterModule(new DisplayModule());
        form.RegisterModule(new FirmwareModule());
        form.RegisterModule(new MSInfoModule());
        form.RegisterModule(new NetworkModule());
        form.RegisterModule(new StorageModule());
        form.RegisterModule(new WinGetModule());
        form.RegisterModule(new WindowsModule());
        form.RegisterModule(new WindowsUpdateModule());
    }
}
