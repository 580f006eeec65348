/*
 * Decides how the process runs from its arguments: after filtering them and applying the interface
 * language, a command-line request is handed to AdminCli and its result becomes the exit code.
 * Otherwise the license and the module permission are checked before the main window is created
 * and run. An optional "--check <id>" pair is checked against the script catalog and preselects
 * that check.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.Cli;
using RENDAREN.UI.WinForms;
using RENDAREN.Licensing;
using TextForms;
using RENDAREN.Theming;

namespace RENDAREN.Admin;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        ThemeResolver.ApplyLanguage();
        // The command-line path returns before the license check and before any window setup.
        if (CliApplication.IsRequested(args))
        {
            Environment.ExitCode = AdminCli.Run(args);
            return;
        }
        // When the license refuses this component, only a message box is shown, using the
        // application's friendly name as both the text argument and the caption.
        if (!LicenseRuntime.CheckCurrentComponent().Allowed)
    { using RendarenApplication.Presentation presentationBlocked = RendarenApplication.Start(); ApplicationConfiguration.Initialize(); RendarenMessageBox.Show(LicenseRuntime.BlockedMessage(AppDomain.CurrentDomain.FriendlyName), AppDomain.CurrentDomain.FriendlyName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return; }
        using var presentation = RendarenApplication.Start();
        ApplicationConfiguration.Initialize();
        // A refused permission ends Main silently; any message is left to DemandModule.
        if (!RendarenPermissions.DemandModule(null, "rendaren.admin", "RENDAREN.Admin"))
        {
            return;
        }
        using var form = new MainForm();

        // Only exactly two arguments with "--check" first trigger preselection. The id is checked
        // here, so SelectRecipe only ever receives a catalog id. An unknown id lists every known
        // id and exits without opening the window.
        if (args.Length == 2 && args[0] == "--check")
        {
            if (!ScriptCatalog.All.Any(r => r.Id == args[1]))
            {
                RendarenMessageBox.Show(Strings.Program_UnknownCheck + " " + string.Join(", ", ScriptCatalog.All.Select(r => r.Id)), "RENDAREN.Admin");
                return;
            }
            form.SelectRecipe(args[1]);
        }

        RendarenApplication.Run(form);
    }
}
