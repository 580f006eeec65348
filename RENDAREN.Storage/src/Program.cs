/*
 * Starts the storage tool in one of three modes chosen from the arguments. The first is a
 * command-line run whose result becomes the process exit code. The second is a headless export of
 * a diagnostic snapshot to a file, and the third is the windowed view. In the windowed mode,
 * further argument patterns open a disk page or load a saved snapshot once the form is shown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using RENDAREN.Management;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Storage;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        RENDAREN.Theming.ThemeResolver.ApplyLanguage();
        // The command-line mode returns before any window is created and before this method checks
        // any module permission.
        if (RENDAREN.Cli.CliApplication.IsRequested(args)) { Environment.ExitCode = StorageCli.Run(args); return; }
        // Export is a headless path, not a second unrestricted surface.
        if (args is ["--export", ..] && !RendarenPermissions.IsAllowed(RendarenPermission.Module("rendaren.storage"))) { Environment.ExitCode = 78; return; }
        // Export needs exactly two arguments. With any other count after --export, execution falls
        // through to the windowed mode.
        if (args is [_, _] && args[0] == "--export")
        {
            StorageDiagnostics.Capture().Save(args[1]);
            return;
        }

        using var _ = RendarenApplication.Start();
        ApplicationConfiguration.Initialize();
        if (!RendarenPermissions.DemandModule(null, "rendaren.storage", "RENDAREN.Storage")) return;
        using var form = new RendarenStandaloneForm
        {
            Text = "RENDAREN.Storage – " + StorageTexts.Title,
            Width = 1240, Height = 800, MinimumSize = new System.Drawing.Size(900, 600)
        };
        var view = new StorageView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        // Command-line shortcuts open the view at the requested disk and page.
        if (args is ["--disk", var disk])
            form.Shown += (_, _) => view.NavigateToDisk(disk, "health");
        // Patterns match the whole array: --disk X alone opens the health page, and this
        // four-argument form opens page Y. Both wait for Shown, so navigation happens on a visible
        // view.
        if (args is ["--disk", var routedDisk, "--route", var route])
            form.Shown += (_, _) => view.NavigateToDisk(routedDisk, route);
        // --image opens a disk image (or scans a folder) on the space page.
        if (args is ["--image", var image]) form.Shown += (_, _) => view.Navigate("storage.volume", image, "allocation");
        // A single argument naming an existing file is treated like --import, so a snapshot path
        // can be passed directly.
        var importPath = args switch { ["--import", var p] => p, [var p] when File.Exists(p) => p, _ => null };
        if (importPath is not null) form.Shown += (_, _) =>
        {
            // Load errors of the listed kinds appear in a message box and leave the form open. The
            // title changes only after a successful load.
            try { view.ShowDiagnostics(StorageDiagnostics.Load(importPath), Path.GetFileName(importPath)); form.Text = "RENDAREN.Storage – " + Path.GetFileName(importPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
            { RendarenMessageBox.Show(form, ex.Message, StorageTexts.Title, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        RendarenApplication.Run(form);
    }
}
