/*
 * Entry point of RENDAREN.Windows. It answers an elevated-helper run first, then a command-line
 * run, and otherwise opens the startup view or the Control Panel browser. Before either window
 * opens, the license check and the module permission must both pass; if either fails, it returns
 * 78.
 */
namespace RENDAREN.Windows;

using RENDAREN.Cli;
using RENDAREN.Licensing;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using RENDAREN.Windows.Startup;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The elevated helper re-runs this executable; it must be answered before anything else starts.
        if (StartupChanges.TryRunElevatedHelper(args)) return Environment.ExitCode;
        // Arguments are filtered before the CLI check, and the pattern matches below see only what
        // remains.
        args = RendarenApplication.FilterArguments(args);
        ThemeResolver.ApplyLanguage();
        if (CliApplication.IsRequested(args)) return WindowsCli.Run(args);

        using var presentation = RendarenApplication.Start();
        ApplicationConfiguration.Initialize();
        // A blocked license shows its message before returning; a refused permission returns
        // without a message here.
        if (!LicenseRuntime.CheckCurrentComponent().Allowed)
        {
            RendarenMessageBox.Show(LicenseRuntime.BlockedMessage("RENDAREN.Windows"), "RENDAREN.Windows", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 78;
        }
        if (!RendarenPermissions.DemandModule(null, "rendaren.windows", "RENDAREN.Windows")) return 78;

        // Exactly one argument "--startup" opens the startup view; exactly one other argument
        // becomes the initial address, and any other count starts at Home.
        if (args is ["--startup"])
        {
            using var form = new RendarenStandaloneForm { Text = "RENDAREN.Windows – " + StartupTexts.ToolName, Width = 1280, Height = 800 };
            form.Controls.Add(new StartupView { Dock = DockStyle.Fill });
            RendarenApplication.Run(form);
            return 0;
        }
        using var panel = new MainForm { InitialAddress = args is [var address] ? address : null };
        RendarenApplication.Run(panel);
        return 0;
    }
}
