/*
 * Starts the crash analyser. Command-line requests run without a window through CrashCli;
 * otherwise the windowed shell starts. A license or permission refusal ends the program with exit
 * code 78 before the main form opens. Dumps named in the arguments are added once the form is
 * shown, and closing is refused while the view reports a running analysis.
 */
using RENDAREN.Cli;
using RENDAREN.Licensing;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Crash;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        Theming.ThemeResolver.ApplyLanguage();
        if (CliApplication.IsRequested(args)) return CrashCli.Run(args);

        using var shell = RendarenApplication.Start(presenters: CrashTerminalPresenters.Register);
        ApplicationConfiguration.Initialize();
        if (!LicenseRuntime.CheckCurrentComponent().Allowed)
        {
            RendarenMessageBox.Show(LicenseRuntime.BlockedMessage("RENDAREN.Crash"), "RENDAREN.Crash", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 78;
        }
        if (!RendarenPermissions.DemandModule(null, "rendaren.crash", "RENDAREN.Crash")) return 78;

        using var form = new RendarenStandaloneForm { Text = "RENDAREN.Crash", Width = 1200, Height = 780 };
        var view = new CrashView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.FormClosing += (_, e) => e.Cancel = view.IsRunning;
        form.Shown += (_, _) => { foreach (var dump in args.Where(File.Exists)) view.AddDump(dump); };
        RendarenApplication.Run(form);
        return 0;
    }
}
