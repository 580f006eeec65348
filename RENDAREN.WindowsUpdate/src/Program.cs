using RENDAREN.Cli;
using RENDAREN.Licensing;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.WindowsUpdate;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        ThemeResolver.ApplyLanguage();
        if (CliApplication.IsRequested(args))
        {
            return UpdateCli.Run(args);
        }
        if (!LicenseRuntime.CheckCurrentComponent().Allowed)
        {
            if (args is ["--scheduled-install", ..])
            {
                return 78;
            }
            using var blocked = RendarenApplication.Start();
            ApplicationConfiguration.Initialize();
            RendarenMessageBox.Show(LicenseRuntime.BlockedMessage("RENDAREN.WindowsUpdate"), "RENDAREN.WindowsUpdate", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 78;
        }
        if (args is ["--scheduled-install", var plan, var selection])
        {
            return ScheduledUpdates.RunAsync(plan, selection).GetAwaiter().GetResult();
        }

        using var presentation = RendarenApplication.Start();
        ApplicationConfiguration.Initialize();
        if (!RendarenPermissions.DemandModule(null, "rendaren.windowsupdate", "RENDAREN.WindowsUpdate"))
        {
            return 78;
        }
        using var form = new RendarenStandaloneForm { Text = "RENDAREN.WindowsUpdate", Width = 1100, Height = 780 };
        var view = new UpdateView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.FormClosing += (_, e) => e.Cancel = view.IsInstalling;
        RendarenApplication.Run(form);
        return 0;
    }
}
