/*
 * Carries the pending session to the store and handles the tools around it: previewing commands,
 * applying with a backup taken first, saving and restoring backups, restarting the machine, and
 * saving or opening snapshot files. Apply and restore run their store work through Task.Run after
 * setting IsApplying and calling UpdatePending, so CanEdit turns false and the buttons lock for
 * the whole write. Every path then clears IsApplying and, while the control still exists, calls
 * UpdatePending again. After a write, RefreshAsync reads the store anew, which replaces the
 * session.
 */
namespace RENDAREN.Boot;

using RENDAREN.UI.WinForms;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>Writing the pending session to the store with a backup taken first, backups, restart and diagnostics files.</summary>
public sealed partial class BootView
{
    /// <summary>Shows the bcdedit commands of the pending changes, exactly as they will run — nothing is hidden.</summary>
    private void ShowCommands()
    {
        if (session is null)
            return;
        // Each pending change is shown as the command it will run, one per line.
        TextDialog.Show(FindForm(), Strings.Commands_Title, Strings.Commands_Intro,
            string.Join(Environment.NewLine, session.Changes().Select(session.Command)), Strings.TechnicalDetails_Close);
    }

    private async Task ApplyAsync()
    {
        // The pattern captures session and store once, so the code after the awaits keeps using
        // these even if the fields are replaced meanwhile.
        if (!CanEdit || session is not { } current || store is not { } target)
            return;
        // The boot.write permission is demanded before anything is shown; a refusal ends the
        // command here.
        if (!RendarenPermissions.Demand(FindForm(), "boot.write", Strings.Pending_Apply))
            return;

        var changes = current.Changes();
        if (changes.Count == 0)
            return;

        // Risky flags changes one by one; each flagged change gets a warning sign in the list, and
        // if any is flagged the intro gains a warning line.
        var risky = changes.Where(c => Risky(current, c)).ToList();
        var intro = string.Format(Strings.Apply_Intro, changes.Count) + (risky.Count > 0 ? Environment.NewLine + Strings.Apply_Risky : "");
        var details = string.Join(Environment.NewLine, changes.Select(c => (risky.Contains(c) ? "⚠ " : "• ") + current.Describe(c)))
            + Environment.NewLine + Environment.NewLine + Strings.Commands_Title + ":" + Environment.NewLine
            + string.Join(Environment.NewLine, changes.Select(current.Command));

        // Only the confirm button (OK) starts the write; anything else leaves the changes pending.
        if (TextDialog.Show(FindForm(), Strings.Apply_Title, intro, details, Strings.Pending_Apply, Strings.Apply_Cancel) != DialogResult.OK)
            return;

        // IsApplying first, then UpdatePending, turns CanEdit off and disables the backup and
        // restart buttons for the whole write; the editor is rebuilt read-only for the same time.
        IsApplying = true;
        UpdatePending();
        editor.ShowEntry(session, SelectedEntry?.Id, true);
        string? backup = null;
        try
        {
            // A backup of the store as it is now, before the edits.
            summary.Text = Strings.Apply_BackingUp;
            // If the backup fails, nothing has been written yet and the changes stay pending.
            backup = await Task.Run(() => BcdBackups.Create(target));

            var progress = new Progress<string>(step => summary.Text = Strings.Apply_Writing + " " + step);
            // Progress<string> was created on the UI thread, so each step reported from the worker
            // updates summary on the UI thread.
            await Task.Run(() => current.Apply(target, progress));

            // Cleared before RefreshAsync because CanEdit reads IsApplying; a refresh under it
            // would rebuild the view read-only.
            IsApplying = false;
            // The control may have been closed during the awaits; after disposal nothing more is
            // touched.
            if (IsDisposed)
                return;
            await RefreshAsync();
            // The done message names the number of changes and the backup as BcdBackups.Create
            // returned it.
            summary.Text = string.Format(Strings.Apply_Done, changes.Count, backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManagementException or BcdStoreException or COMException or NotSupportedException)
        {
            // The session is left as it was, so the changes stay pending; ShowSelection(true)
            // rebuilds the editor now that editing is allowed again.
            IsApplying = false;
            if (IsDisposed)
                return;
            RendarenErrorDialog.Show(FindForm(), Strings.Apply_Title, Strings.Apply_BackupFailed, ex);
            ShowSelection(true);
        }
        catch (BcdApplyException ex)
        {
            IsApplying = false;
            if (IsDisposed) return;
            // The message adds where the backup is; the inner exception, when there is one, is the
            // detail shown.
            RendarenErrorDialog.Show(FindForm(), Strings.Apply_Title, ex.Message + Environment.NewLine + string.Format(Strings.Apply_BackupAt, backup), ex.InnerException ?? ex);
            // Applied counts changes already written. Only then, and with a backup to return to,
            // is a restore offered, and that restore takes no new backup of the partly written
            // store; otherwise the store is read as it now is, which replaces the session.
            if (ex.Applied > 0 && backup is not null && RendarenMessageBox.Show(FindForm(), string.Format(Strings.Apply_RestoreAsk, backup),
                Strings.Apply_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                await RestoreAsync(backup, backupFirst: false);
            else
                await RefreshAsync();
        }
        finally
        {
            // Repeated here so that every path, including an early return after disposal, ends
            // with IsApplying false.
            IsApplying = false;
            if (!IsDisposed)
                UpdatePending();
        }
    }

    /// <summary>Changes that can leave the machine unstartable or change the startup itself.</summary>
    private static bool Risky(BcdSession session, BcdChange change)
    {
        // Deleting an entry always counts as risky.
        if (change is DeleteEntryChange)
            return true;
        // Only setting or removing an element carries an element type; any other change gives null
        // and is not risky.
        var type = change is SetElementChange s ? (uint?)s.Type : change is RemoveElementChange r ? r.Type : null;
        // A change is risky when the entry's settings mark that element type risky; an entry no
        // longer in the working state makes it not risky.
        return type is not null && session.Working.Find(change.Id) is { } entry && BootSettings.For(entry).Any(s => s.Risky && s.Type == type);
    }

    private void FillBackupMenu()
    {
        // The menu is rebuilt on every open, so the compare item's Enabled follows HasChanges at
        // that moment.
        backupMenu.Items.Clear();
        backupMenu.Items.Add(Strings.Backup_Save, null, (_, _) => SaveBackup());
        backupMenu.Items.Add(Strings.Backup_Restore, null, async (_, _) => await RestoreFromFileAsync());
        backupMenu.Items.Add(new ToolStripSeparator());
        // Both compare first; applying what was found is a separate decision on the comparison itself.
        backupMenu.Items.Add(Strings.Diff_CompareWith, null, async (_, _) => await CompareWithFileAsync());
        // Comparing with what was read only has something to show once the session has changes.
        backupMenu.Items.Add(new ToolStripMenuItem(Strings.Diff_CompareRead, null, (_, _) => CompareWith(session!.Original, Strings.Diff_ReadLabel)) { Enabled = session?.HasChanges == true });
        backupMenu.Items.Add(new ToolStripSeparator());
        backupMenu.Items.Add(Strings.Backup_OpenFolder, null, (_, _) =>
        {
            // Created first so that the explorer has a folder to open even before any backup
            // exists.
            Directory.CreateDirectory(BcdBackups.Folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + BcdBackups.Folder + "\"") { UseShellExecute = false });
        });
    }

    /// <summary>
    /// A WMI store backs up to a .bcd export; any other store uses the .cpsboot format, so the
    /// filter and the default extension follow the store type.
    /// </summary>
    private string BackupFilter => store is WmiBcdStore ? Strings.Backup_Filter + " (*.bcd)|*.bcd|" + Strings.Backup_AllFiles + " (*.*)|*.*"
                                                        : Strings.Diagnostics_Filter + " (*.cpsboot)|*.cpsboot";

    private void SaveBackup()
    {
        if (store is not { } current)
            return;
        using var dialog = new SaveFileDialog
        {
            Filter = BackupFilter,
            FileName = $"bcd-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}" + (current is WmiBcdStore ? ".bcd" : ".cpsboot"),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            // The chosen file is removed first, so Export always starts with no file at that path.
            if (File.Exists(dialog.FileName))
                File.Delete(dialog.FileName);
            current.Export(dialog.FileName);
            summary.Text = Strings.Backup_Saved + " " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManagementException or BcdStoreException or COMException)
        {
            RendarenErrorDialog.Show(FindForm(), Strings.Backup_Title, Strings.Backup_SaveFailed, ex);
        }
    }

    private async Task RestoreFromFileAsync()
    {
        // Restore asks in this order: write permission, discarding pending changes, the file, then
        // a final Yes that defaults to No; any refusal stops it.
        if (!RendarenPermissions.Demand(FindForm(), "boot.write", Strings.Backup_Restore))
            return;
        if (!ConfirmDiscard())
            return;
        using var dialog = new OpenFileDialog
        {
            Filter = BackupFilter,
            InitialDirectory = Directory.Exists(BcdBackups.Folder) ? BcdBackups.Folder : "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        if (RendarenMessageBox.Show(FindForm(), string.Format(Strings.Backup_RestoreConfirm, dialog.FileName), Strings.Backup_Title,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // backupFirst true keeps a backup of the store as it was before the import.
        await RestoreAsync(dialog.FileName, backupFirst: true);
    }

    private async Task RestoreAsync(string file, bool backupFirst)
    {
        if (store is not { } target)
            return;
        // Same locking as ApplyAsync: editing and the backup and restart buttons stay off until
        // the finally block.
        IsApplying = true;
        UpdatePending();
        try
        {
            // With backupFirst false the backup stays null, and the summary then omits its
            // location.
            string? backup = backupFirst ? await Task.Run(() => BcdBackups.Create(target)) : null;
            await Task.Run(() => target.Import(file));
            IsApplying = false;
            if (IsDisposed)
                return;
            await RefreshAsync();
            summary.Text = Strings.Backup_Restored + (backup is null ? "" : " " + string.Format(Strings.Apply_BackupAt, backup));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManagementException or BcdStoreException or COMException or InvalidDataException or System.Text.Json.JsonException or NotSupportedException or BcdApplyException or BcdRestoreException)
        {
            IsApplying = false;
            if (IsDisposed)
                return;
            // A BcdRestoreException has its message shown in full; other failures show the generic
            // text with the exception as detail.
            RendarenErrorDialog.Show(FindForm(), Strings.Backup_Title, Strings.Backup_RestoreFailed + (ex is BcdRestoreException ? Environment.NewLine + ex.Message : ""), ex);
            // The store is read again so the view shows it as it is now, whether or not the import
            // changed it.
            await RefreshAsync();
        }
        finally
        {
            IsApplying = false;
            if (!IsDisposed)
                UpdatePending();
        }
    }

    private void FillRestartMenu()
    {
        restartMenu.Items.Clear();
        // The firmware restart is offered only when the working state is UEFI.
        if (session?.Working is { Uefi: true })
            restartMenu.Items.Add(Strings.Restart_Firmware, null, (_, _) => Restart("/r /fw /t 0", Strings.Restart_FirmwareConfirm));
        restartMenu.Items.Add(Strings.Restart_Advanced, null, (_, _) => Restart("/r /o /t 0", Strings.Restart_AdvancedConfirm));
    }

    /// <summary>
    /// The arguments are shutdown.exe switches: /r restarts, /fw goes to the firmware setup, /o to
    /// the advanced start options, and /t 0 removes the delay.
    /// </summary>
    private void Restart(string arguments, string question)
    {
        if (!RendarenPermissions.Demand(FindForm(), "boot.write", Strings.Restart_Title))
            return;
        // A restart does not apply pending changes, so the question warns that they will be lost.
        var message = question + (session?.HasChanges == true ? Environment.NewLine + Environment.NewLine + Strings.Restart_PendingLost : "");
        if (RendarenMessageBox.Show(FindForm(), message, Strings.Restart_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        try
        {
            // shutdown.exe is taken from the system directory rather than found on the search
            // path; standard error is redirected so a failure can be reported.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "shutdown.exe"), arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true });
            if (process is null)
                return;
            // Standard error is read to the end before waiting, so a full pipe cannot hold the
            // process up.
            var error = process.StandardError.ReadToEnd();
            // After at most ten seconds the exit code is read; if the process has not exited,
            // ExitCode throws an InvalidOperationException, which the catch below also shows.
            process.WaitForExit(10_000);
            // The message is the trimmed error text, or, when that is empty, the command with its
            // exit code.
            if (process.ExitCode != 0)
                throw new InvalidOperationException(error.Trim().Length > 0 ? error.Trim() : "shutdown.exe " + arguments + ": " + process.ExitCode);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            RendarenErrorDialog.Show(FindForm(), Strings.Restart_Title, Strings.Restart_Failed, ex);
        }
    }

    private void SaveDiagnostics()
    {
        if (session is null)
            return;
        using var dialog = new SaveFileDialog
        {
            Filter = Strings.Diagnostics_Filter + " (*.cpsboot)|*.cpsboot",
            FileName = $"bcd-{session.Original.Computer}-{DateTime.Now:yyyyMMdd-HHmm}.cpsboot",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            // The original as read is saved, not the working state, so pending edits are not in
            // the file.
            session.Original.Save(dialog.FileName);
            summary.Text = Strings.Diagnostics_Saved + " " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RendarenMessageBox.Show(this, ex.Message, Strings.Diagnostics_SaveTitle);
        }
    }

    private void OpenDiagnostics()
    {
        // Opening a snapshot replaces the session, hence the discard prompt first.
        if (!ConfirmDiscard())
            return;
        using var dialog = new OpenFileDialog { Filter = Strings.Diagnostics_Filter + " (*.cpsboot;*.cpsinfo)|*.cpsboot;*.cpsinfo|Legacy JSON (*.json)|*.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            // The source label is only the file name; ShowDiagnostics adds the computer and the
            // capture time.
            ShowDiagnostics(BcdSnapshot.Load(dialog.FileName), Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException or NotSupportedException)
        {
            RendarenMessageBox.Show(this, ex.Message, Strings.Diagnostics_OpenTitle);
        }
    }
}
