/*
 * Entry point: filters the arguments, applies the language, then checks the licence and the module
 * permission before running the main form.
 */
using RENDAREN.Licensing;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.WinGet;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        ThemeResolver.ApplyLanguage();
        // When the licence is not allowed, only a message box naming this application is shown and
        // the form never opens.
        if (!LicenseRuntime.CheckCurrentComponent().Allowed)
        {
            using var blocked = RendarenApplication.Start();
            ApplicationConfiguration.Initialize();
            RendarenMessageBox.Show(LicenseRuntime.BlockedMessage(AppDomain.CurrentDomain.FriendlyName),
                AppDomain.CurrentDomain.FriendlyName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var presentation = RendarenApplication.Start();
        ApplicationConfiguration.Initialize();
        if (!RendarenPermissions.DemandModule(null, "rendaren.winget", "RENDAREN.WinGet")) return;
        // A single argument is passed to the form as the bundle; no arguments, or more than one,
        // pass null.
        using var form = new MainForm(args is [var bundle] ? bundle : null);
        RendarenApplication.Run(form);
        // Runs after the form has closed and before the presentation scope is disposed.
        PackageAgent.Shutdown();
    }
}
