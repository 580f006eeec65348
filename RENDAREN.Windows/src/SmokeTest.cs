/*
 * Runs a scripted check of the shell-browsing components and writes a PASS/INFO/FAIL report to
 * outputPath. A MainForm supplies the window handle that every ShellFolder.Open and the
 * ClassicCplModule receive. The checks run in a fixed order: address classification, repeated
 * folder enumeration, nested binding, rejection of an invalid namespace and reading main.cpl.
 * After that, a NativeNamespaceView is navigated to several addresses while window messages are
 * pumped. A failure at one of those addresses is recorded and the loop moves on, but a failure in
 * any earlier step ends the run through the outer catch. Either way, Environment.ExitCode becomes
 * 1.
 */
namespace RENDAREN.Windows;

using System.Windows.Forms;

internal static class SmokeTest
{
    internal static void Run(string outputPath)
    {
        var report = new System.Text.StringBuilder();
        try
        {
            using var form = new MainForm();
            // Reading Handle forces the form's window to be created, so a real HWND exists to pass
            // as the owner in the shell calls below.
            var handle = form.Handle;
            report.AppendLine("PASS: WinForms-Konstruktion und HWND");
            // Both control panel spellings and the second GUID must count as the home page. A path
            // with an extra applet segment, and the computer folder, must not. Any mismatch
            // throws.
            if (!NativeNamespaceView.IsControlPanelHome("shell:::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0") ||
                !NativeNamespaceView.IsControlPanelHome("::{26EE0668-A00A-44D7-9371-BEB064C98683}") ||
                !NativeNamespaceView.IsControlPanelHome("::{21EC2020-3AEA-1069-A2DD-08002B30309D}") ||
                NativeNamespaceView.IsControlPanelHome("shell:::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0\\::{025A5937-A6BE-4686-A844-36FE4BEC8B6D}") ||
                NativeNamespaceView.IsControlPanelHome("shell:MyComputerFolder")) throw new System.InvalidOperationException("Systemsteuerungs-Startseite falsch erkannt.");
            report.AppendLine("PASS: Startseite erkannt; Applet-Unterpfade bleiben native Navigation");
            // The same folder is opened and disposed three times. Each pass requires a non-empty
            // list in which every entry has a non-blank name. Only the first pass lists the
            // entries in the report.
            for (var run = 0; run < 3; run++)
            {
                using var controlPanel = ShellFolder.Open("shell:::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0", handle);
                if (controlPanel.Entries.Count == 0) throw new System.InvalidOperationException("Systemsteuerung ist leer.");
                if (controlPanel.Entries.Any(static item => string.IsNullOrWhiteSpace(item.Name))) throw new System.InvalidOperationException("Eintrag ohne Anzeigenamen.");
                report.AppendLine($"PASS: Systemsteuerung, Durchlauf {run + 1}, {controlPanel.Entries.Count} Einträge");
                if (run == 0)
                    foreach (var item in controlPanel.Entries)
                        report.AppendLine($"  {item.Name} | Folder={item.IsFolder} | Icon={item.Image is not null} | {item.ParsingName}");
            }
            using (var computer = ShellFolder.Open("shell:MyComputerFolder", handle))
            {
                if (computer.Entries.Count == 0) throw new System.InvalidOperationException("Dieser PC ist leer.");
                report.AppendLine($"PASS: zusätzlicher Namespace, {computer.Entries.Count} Einträge");
                // If no entry is a folder, the nested binding check is skipped without failing.
                var child = computer.Entries.FirstOrDefault(static item => item.IsFolder);
                if (child is not null)
                {
                    using var nested = ShellFolder.Open(child, handle);
                    report.AppendLine($"PASS: Bindung über absolute PIDL: {nested.Name}");
                }
            }
            // The InvalidOperationException thrown here is not a COMException, so it escapes to
            // the outer catch and fails the whole run. Only a COMException raised by Open counts
            // as a pass.
            try { using var invalid = ShellFolder.Open("shell:::{00000000-0000-0000-0000-000000000001}", handle); throw new System.InvalidOperationException("Ungültiger Namespace wurde akzeptiert."); }
            catch (System.Runtime.InteropServices.COMException) { report.AppendLine("PASS: Fehlerbehandlung ungültiger Namespace"); }
            using (var cplModule = new ClassicCplModule(System.IO.Path.Combine(Environment.SystemDirectory, "main.cpl"), handle))
            {
                if (cplModule.Entries.Count == 0) throw new System.InvalidOperationException("main.cpl ist leer.");
                foreach (var entry in cplModule.Entries) report.AppendLine($"PASS: natives CPL #{entry.Index}: {entry.Name}");
            }
            report.AppendLine("PASS: CPL_STOP/CPL_EXIT und Freigabe; keine Applets invokiert.");
            // This is an intermediate write, so the file already holds these results while the
            // view tests run. The write at the end overwrites it with the full report.
            System.IO.File.WriteAllText(outputPath, report.ToString());
            using var explorer = new NativeNamespaceView { Size = new System.Drawing.Size(900, 600) };
            form.Controls.Add(explorer);
            string[] addresses = [
                "shell:::{7B81BE6A-CE2B-4676-A29E-EB907A5126C5}",
                "shell:::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0\\::{7B81BE6A-CE2B-4676-A29E-EB907A5126C5}",
                "shell:::{025A5937-A6BE-4686-A844-36FE4BEC8B6D}",
                "shell:::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0\\::{025A5937-A6BE-4686-A844-36FE4BEC8B6D}",
            ];
            // Each address gets fresh flags and handlers. The finally block detaches them and
            // closes the view even when continue skips a task page.
            foreach (var address in addresses)
            {
                var complete = false;
                EventHandler done = (_, _) => complete = true;
                var failed = false;
                EventHandler fail = (_, _) => failed = true;
                explorer.NavigationCompleted += done;
                explorer.NavigationFailed += fail;
                try
                {
                    // Addresses containing "025A5937" are expected to be task pages.
                    // ShellTaskPage.IsTaskPage must agree in both directions, and such pages are
                    // only noted as INFO, not navigated.
                    var taskAddress = address.Contains("025A5937", StringComparison.OrdinalIgnoreCase);
                    if (ShellTaskPage.IsTaskPage(address) != taskAddress) throw new System.InvalidOperationException("Falsche Navigation für " + address);
                    if (taskAddress)
                    {
                        report.AppendLine("INFO: Taskseite erkannt; Darstellung im sichtbaren --probe-task-Test prüfen: " + address);
                        continue;
                    }
                    explorer.Navigate(address);
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // Pending window messages are processed every 10 ms so that navigation can
                    // progress and the handlers can set the flags. The wait gives up after 10
                    // seconds.
                    while (!complete && !failed && stopwatch.Elapsed < TimeSpan.FromSeconds(10))
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(10);
                    }
                    if (!complete || failed || !explorer.HasNativeView()) throw new System.InvalidOperationException($"Native Ansicht fehlt: {address}; complete={complete}, failed={failed}");
                    report.AppendLine($"PASS: IExplorerBrowser NavigationComplete und IShellView: {address}");

                    var itemStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // The item count may still be zero just after navigation, so it is polled for
                    // up to 3 seconds. A null or non-positive result then fails the address.
                    while (explorer.GetViewItemCount() == 0 && itemStopwatch.Elapsed < TimeSpan.FromSeconds(3)) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
                    var count = explorer.GetViewItemCount();
                    if (count is null or <= 0) throw new System.InvalidOperationException($"Ansicht ohne nachgewiesenen Inhalt: {address}, Anzahl={count}");
                    report.AppendLine($"PASS: Ansichtsinhalt {address}: {count} Elemente");
                    explorer.Size = new System.Drawing.Size(640, 480);
                }
                catch (System.Exception exception)
                {
                    // The FAIL is recorded but the loop continues with the next address.
                    report.AppendLine($"FAIL: {address}: {exception.Message}");
                    Environment.ExitCode = 1;
                }
                finally
                {
                    explorer.NavigationCompleted -= done;
                    explorer.NavigationFailed -= fail;
                    explorer.CloseView();
                }
            }
        }
        catch (System.Exception exception)
        {
            // The full exception text, including its stack trace, is logged, and the remaining
            // checks are abandoned.
            report.AppendLine("FAIL: " + exception);
            Environment.ExitCode = 1;
        }
        System.IO.File.WriteAllText(outputPath, report.ToString());
    }
}
