/*
 * Program entry point that chooses one run mode, in a fixed order. The command-line interface runs
 * first with no window and no license check. Next comes the license gate, then the module
 * permission gate for --export, then a headless export. Only after all of these does the windowed
 * mode start. The window can restart itself elevated, refuses to close while the view is busy, and
 * can load a report passed on the command line.
 */
using RENDAREN.Cli;
using RENDAREN.Licensing;
using RENDAREN.UI.WinForms;
using System.Diagnostics;

namespace RENDAREN.Usb;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        // Erste Bewertung: gespeicherte Spracheinstellung auf die aktuelle Kultur anwenden.
        Theming.ThemeResolver.ApplyLanguage();
        // Die CLI-Schnittstelle: die Ansicht wird nie erzeugt – CI/Skripte/die Gegenstelle importieren,
        // exportieren oder lassen einen Report erzeugen, ohne über eine Oberfläche gehen zu müssen.
        if (CliApplication.IsRequested(args))
        {
            Environment.ExitCode = UsbCli.Run(args);
            return;
        }

        // --export verlässt den Prozess, bevor das Anwendungsmodell auch nur angerührt wird – das ist die
        // reine Aufnahmebefehlszeile. Ohne Lizenz darf sie die Ausgabe genauso wenig erzeugen wie die Ansicht …
        if (!LicenseRuntime.CheckCurrentComponent().Allowed)
        {
            // The pattern matches whenever the first argument is --export, whatever the argument
            // count, so a blocked export never opens a window.
            if (args is [var a0, ..] && a0 == "--export")
            {
                Console.Error.WriteLine(LicenseRuntime.BlockedMessage(AppDomain.CurrentDomain.FriendlyName));
                Environment.ExitCode = 78; // EX_CONFIG – keine halbe Arbeit an die Gegenstelle
                return;
            }

            using var blockedShell = RendarenApplication.Start(presenters: UsbTerminalPresenters.Register);
            ApplicationConfiguration.Initialize();
            RendarenMessageBox.Show(LicenseRuntime.BlockedMessage(AppDomain.CurrentDomain.FriendlyName),
                AppDomain.CurrentDomain.FriendlyName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // --export wird ohne Ansicht ausgeführt – dafür muss das Modul bereits freigegeben sein: Sonst stünde
        // ein Server und wartete auf eine Anmeldung, die er nicht zeigen kann.
        if (args is [var a2, ..] && a2 == "--export" && !RendarenPermissions.IsAllowed(RENDAREN.Management.RendarenPermission.Module("rendaren.usb")))
        {
            // The process ends here with a message on stderr, a nonzero exit code and no window.
            Console.Error.WriteLine("Module rendaren.usb is not permitted; export skipped.");
            Environment.ExitCode = 78; // EX_CONFIG, as for a blocked licence
            return;
        }

        // Export needs exactly two arguments. --export with no path, or with extra arguments,
        // falls through to the windowed path.
        if (args is [var a1, var exportPath] && a1 == "--export")
        {
            // Takes a fresh topology snapshot, captures it as diagnostics and writes it to the
            // given path. Failures are not caught here.
            UsbDiagnostics.Capture(UsbTopology.ReadSnapshot()).Save(exportPath);
            return;
        }

        using var shell = RendarenApplication.Start(presenters: UsbTerminalPresenters.Register);
        ApplicationConfiguration.Initialize();
        // If the module is refused, the method returns and the using statement disposes the shell.
        if (!RendarenPermissions.DemandModule(null, "rendaren.usb", typeof(Program).Assembly.GetName().Name!)) { return; }
        // The form is created before the try block so that the finally block always disposes it.
        var form = new RendarenStandaloneForm { Text = "RENDAREN.Usb – " + Strings.Title, Width = 1200, Height = 780 };
        try
        {
            var view = new UsbView { Dock = DockStyle.Fill };
            // Erneut als Administrator starten: Windows fragt zur Bestätigung (ausgelöst werden die Aktionen
            // vom Hauptthread aus), dann wird diese Instanz beendet. Wird der Dialog abgelehnt, bleibt alles
            // wie es ist – der Portstatus zeigt dann, warum ein Zurücksetzen nicht ging.
            view.RestartElevated = () =>
            {
                try
                {
                    // Verb runas only takes effect with UseShellExecute set to true.
                    var info = new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" };
                    using var proc = Process.Start(info);
                    // Process.Start can return null. The form is closed only when a process was
                    // actually obtained, which ends RendarenApplication.Run and this instance.
                    if (proc is null) { return false; }
                    form.Close();
                    return true;
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // Abbruch in der UAC-Abfrage
                {
                    return false;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // Any other launch failure is shown with the admin-rights message, and the
                    // current instance keeps running.
                    RendarenErrorDialog.Show(form, Strings.Title, Strings.PortReset_NeedsAdmin, ex);
                    return false;
                }
            };
            // Ein Hintergrundvorgang (Verbindungsprüfung, Berichtsverteilung) gehört zur Sitzung dieser Ansicht –
            // beendet sich die Ansicht, bricht er sonst auf seinem Kanal gegen ein bereits verworfenes Fenster ab.
            form.FormClosing += (_, e) => { if (!view.CanClose) { e.Cancel = true; } };
            form.Controls.Add(view);
            // For example, ["--import", "r.json"] gives "r.json", and ["r.json"] gives "r.json"
            // only if that file exists. Any other argument list gives null.
            var importRequest = args switch
            {
                [var a, var f] when a == "--import" => f,
                [var a] when File.Exists(a) => a,
                _ => null,
                // Alles andere startet die Ansicht normal.
            };
            if (importRequest is not null)
            {
                // Erst mit dem Fenster öffnen, damit Fehlermeldungen einen Eigentümer haben und die Titelzeile
                // den geladenen Bericht nennt.
                form.Shown += (_, _) =>
                {
                    try
                    {
                        // Only the file name, not the full path, is shown in the view and the
                        // title bar.
                        view.ShowDiagnostics(UsbDiagnostics.Load(importRequest), Path.GetFileName(importRequest));
                        form.Text = "RENDAREN.Usb – " + Path.GetFileName(importRequest);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                        System.Text.Json.JsonException or InvalidDataException or FormatException)
                    {
                        // Only these read and parse failures are reported in a message box. Any
                        // other exception propagates.
                        RendarenMessageBox.Show(form, ex.Message, Strings.Diagnostics_OpenTitle);
                    }
                };
            }
            // Blocks until the form closes.
            RendarenApplication.Run(form);
        }
        finally
        {
            form.Dispose();
        }
    }
}
