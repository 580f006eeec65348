/*
 * Entry point that selects one of several exit paths from the command-line arguments. A deployment
 * check queries WMI for the operating system and returns 0 or 1. A CLI request is handed to the
 * CLI runner after the language is applied. Otherwise a license check either shows a blocking
 * message and returns 1, or continues to a module permission demand. A denied demand returns 78.
 * When the demand passes, the main form opens and the first argument naming an existing file is
 * loaded once the form appears.
 */
using System;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using RENDAREN.Cli;
using RENDAREN.UI.WinForms;
using RENDAREN.Theming;
using RENDAREN.Licensing;
using TextForms;

namespace RENDAREN.MSInfo;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        // This check comes before the language, CLI and license steps, so it runs without any
        // window. Any exception is printed to standard error and becomes exit code 1.
        if (args.Contains("--verify-deployment",
            StringComparer.OrdinalIgnoreCase))
        {
            try { return VerifyDeployment(); }
            catch (Exception exception)
            { Console.Error.WriteLine(exception); return 1; }
        }
        ThemeResolver.ApplyLanguage();
        if (CliApplication.IsRequested(args))
            return MsInfoCli.Run(args);
        var component = LicenseRuntime.CheckCurrentComponent();
        if (!component.Allowed)
        {
            // The blocked path still starts the application and initializes configuration before
            // showing its message, then exits with 1 without creating the main form.
            using var cliContext = RendarenApplication.Start(
                presenters: MsInfoTerminalPresenters.Register);
            ApplicationConfiguration.Initialize();
            RendarenMessageBox.Show(LicenseRuntime.BlockedMessage(
                AppDomain.CurrentDomain.FriendlyName),
                AppDomain.CurrentDomain.FriendlyName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
        using var application = RendarenApplication.Start(
            presenters: MsInfoTerminalPresenters.Register);
        ApplicationConfiguration.Initialize();
        // A denied module permission ends with exit code 78 before any window is built.
        if (!RendarenPermissions.DemandModule(null, "rendaren.msinfo",
            "RENDAREN.MSInfo"))
            return 78;
        using var form = new MainForm();
        form.UseStandaloneChrome();
        // A saved report (.cpsinfo or .nfo) given on the command line opens in the view.
        if (args.FirstOrDefault(System.IO.File.Exists) is { } report)
            form.Shown += (_, _) => form.LoadReport(report);
        RendarenApplication.Run(form);
        return 0;
    }

    static int VerifyDeployment()
    {
        using var searcher = new ManagementObjectSearcher(
            @"root\cimv2",
            "SELECT Caption FROM Win32_OperatingSystem");
        using var collection = searcher.Get();
        // A successful query that returns no operating-system row still counts as a failed check,
        // and the thrown exception becomes exit code 1 in Main.
        if (collection.Count == 0)
            throw new InvalidOperationException(
                "Win32_OperatingSystem returned no WMI rows.");
        Console.WriteLine("PASS: standalone System.Management loads" +
            " and reads Windows WMI.");
        return 0;
    }
}
