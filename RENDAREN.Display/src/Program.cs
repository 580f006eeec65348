using RENDAREN.Cli;
using RENDAREN.Licensing;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using TextForms;

namespace RENDAREN.Display;

/// <summary>Display is a RENDAREN Suite component and links Licensing for component access.</summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        ThemeResolver.ApplyLanguage();
        if (CliApplication.IsRequested(args)) return DisplayCli.Run(args);
        if (!LicenseRuntime.CheckCurrentComponent().Allowed) return 78;
        // The elevated preview worker is the security-relevant singleton however it is reached.
        if (DisplayWorker.TryRun(args, out int workerExit)) return workerExit;
        if (args is ["--verify-deployment"])
        {
            _ = typeof(NativeDisplay).Assembly.GetName();  // core assembly included
            _ = typeof(RendarenMonitorLayout).Assembly.GetName();  // suite assembly included
            _ = DisplayTexts.ToolName;
            return 0;
        }
        if (args is ["--export", { } path])
        {
            if (!RendarenPermissions.IsAllowed("module:rendaren.display")) return 78;
            DisplayProfiles.Save(path, DisplayProfiles.Capture(LocalDisplay.Create().Read(), null), false);
            return 0;
        }
        if (args.Length != 0) return 64;

        // A standalone utility: the full platform permission gate, then the RENDAREN pane inside a form.
        using IDisposable application = RendarenApplication.Start();
        ApplicationConfiguration.Initialize();
        if (!RendarenPermissions.DemandModule(null, "rendaren.display", DisplayTexts.ToolName)) return 78;
        RendarenStandaloneForm window = new() { Text = DisplayTexts.ToolName, ClientSize = new Size(1000, 760), MinimumSize = new Size(620, 480) };
        try
        {
            DisplayView view = new() { Dock = DockStyle.Fill };
            window.Controls.Add(view);
            // Closing silently would drop an unsaved, possibly applied, topology.
            window.FormClosing += (_, e) => e.Cancel = !view.CanClose();
            RendarenApplication.Run(window);
            return 0;
        }
        finally { window.Dispose(); }
    }
}
