/*
 * Turns the user's commands on an entry (creating, repairing, copying, deleting) into edits of the
 * pending session, each behind the dialogs and confirmations it needs. Every edit goes through
 * session methods, so nothing here writes the store. The session's Changed event, handled by
 * SessionChanged, redraws the view; these methods only set the summary text or the selection
 * afterwards. Several commands return early when CanEdit is false, which covers a missing session,
 * a snapshot loaded from a file and a write in progress.
 */
namespace RENDAREN.Boot;

using RENDAREN.UI.WinForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

/// <summary>Commands for the selected entry.</summary>
public sealed partial class BootView
{
    /// <summary>
    /// One command for the selected entry. Enabled false makes FillActions and FillMenu show it
    /// greyed out rather than leave it out, so Up on the first entry stays visible but inactive.
    /// </summary>
    private sealed record EntryAction(string Text, Action Run, bool Enabled = true);

    private void NewEntry()
    {
        if (!CanEdit)
            return;
        // CanEdit has already proved that session is not null, hence the null-forgiving operator.
        var working = session!.Working;
        // Finding the volumes and files reads the disks, so it gets the wait cursor.
        IReadOnlyList<WindowsVolume> volumes;
        IReadOnlyList<string> files;
        using (new CursorScope(this))
        {
            volumes = BootTargets.WindowsVolumes(working);
            files = BootTargets.EfiFiles(working);
        }
        using var dialog = new NewEntryDialog(working, volumes, files, WmiBcdStore.DosVolumes());
        // Cancelling, or closing with no Result, leaves the session untouched.
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Result is not { } result)
            return;
        // Both creators return the new entry's id, which is then used for the default and for the
        // selection.
        var id = result.Kind == NewEntryKind.EfiApplication
            ? session.CreateEfiApplication(result.Description, result.EfiPath)
            : session.CreateWindows(result.Description, result.Device);
        if (result.MakeDefault)
            session.SetDefault(id);
        if (mode == Mode.Firmware)
            // A Windows boot loader cannot be put in the firmware menu.
            ShowMode(Mode.Menu);
        // Selecting comes after the mode switch because ShowMode drops a selection that is not in
        // view in the new mode.
        Select(id);
    }

    private void Repair(BootFinding finding)
    {
        if (finding.Repair is not { } repair)
            return;

        // A repair with options goes to ChooseRepair, which does its own CanEdit check before
        // anything changes.
        if (repair.Options is not null)
        {
            ChooseRepair(repair);
            return;
        }

        if (repair.Apply is null)
        {
            // A command changes the firmware, not the store, so there is nothing to put in the pending list: show it.
            TextDialog.Show(FindForm(), repair.Title, repair.Explanation, repair.Command ?? "", Strings.TechnicalDetails_Close);
            return;
        }
        // Showing a command needs no edit rights but applying a repair does, so this check comes
        // only after that branch.
        if (!CanEdit)
            return;
        // A risky repair needs an explicit Yes; the default button is the second one (No), so
        // pressing Enter cancels.
        if (repair.Risky && RendarenMessageBox.Show(FindForm(), repair.Explanation + Environment.NewLine + Environment.NewLine + Strings.Repair_Confirm, repair.Title,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        repair.Apply(session);
        // The repair is only pending in the session; the summary says so until Apply writes it.
        summary.Text = string.Format(Strings.Repair_Pending, repair.Title);
    }

    private void ChooseRepair(BootRepair repair)
    {
        // An empty or missing option list counts as nothing to choose.
        if (!CanEdit || repair.Options is not { Count: > 0 } choices)
            return;

        using var dialog = new ChoiceDialog(repair.Title, repair.Explanation, choices.Select(o => o.Text).ToList());
        // Chosen is an index into choices, because the dialog received the option texts in the
        // same order.
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Chosen is not { } index)
            return;
        choices[index].Apply(session!);
        summary.Text = string.Format(Strings.Repair_Pending, choices[index].Text);
    }

    /// <summary>Everything that can be repaired here: the problems, with their consequences — nothing silent.</summary>
    private void ShowRepairs()
    {
        if (session is null)
            return;
        var repairs = BcdFindings.Repairs(session.Working);
        // Repairs that change the store are offered only when editing is possible; repairs without
        // Apply, which only show a command, are offered always unless they carry options that
        // would need editing.
        using var dialog = new RepairsDialog(repairs.Where(r => r.Finding.Repair!.Apply is not null && CanEdit).ToList(),
            repairs.Where(r => r.Finding.Repair!.Apply is null && (r.Finding.Repair.Options is null || CanEdit)).ToList(),
            ChooseRepair);
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            return;

        var chosen = dialog.Chosen;
        // All risky picks go into one confirmation, one bullet per entry title and repair title,
        // so a single Yes covers them all.
        if (chosen.Any(r => r.Finding.Repair!.Risky) && RendarenMessageBox.Show(FindForm(),
            string.Join(Environment.NewLine, chosen.Where(r => r.Finding.Repair!.Risky).Select(r => "• " + BcdTypes.Title(r.Entry) + ": " + r.Finding.Repair!.Title))
            + Environment.NewLine + Environment.NewLine + Strings.Repair_Confirm,
            Strings.Repair_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // The chosen repairs are applied to the session in list order, and the summary then
        // reports how many are pending.
        foreach (var (_, finding) in chosen)
            finding.Repair!.Apply!(session);
        summary.Text = string.Format(Strings.Repair_PendingCount, chosen.Count);
    }

    private void CopyEntry(BcdEntry entry)
    {
        var name = Prompt.Show(FindForm(), Strings.Copy_Title, Strings.Copy_Label, string.Format(Strings.Copy_DefaultName, BcdTypes.Title(entry)));
        // An empty or whitespace name aborts the copy; otherwise the name is trimmed before the
        // session makes the copy.
        if (string.IsNullOrWhiteSpace(name))
            return;
        var copy = session!.Copy(entry.Id, name.Trim());
        Select(copy);
        FillPreview();
        if (mode == Mode.Entries)
            FillTree();
    }

    private void DeleteEntry(BcdEntry entry)
    {
        if (RendarenMessageBox.Show(FindForm(), string.Format(Strings.Delete_Confirm, BcdTypes.Title(entry)), Strings.Delete_Title,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // Deleting only removes the entry from the working state; the store changes at Apply. The
        // confirmation defaults to No.
        session!.Delete(entry.Id);
    }

    /// <summary>Asks before discarding work that exists nowhere else — unless the store was loaded from a file, which is never written.</summary>
    private bool ConfirmDiscard() => session?.HasChanges != true || loadedFrom is not null ||
        RendarenMessageBox.Show(FindForm(), Strings.Pending_DiscardConfirm, Strings.Pending_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
}
