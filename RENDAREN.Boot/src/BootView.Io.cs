namespace RENDAREN.Boot;

using RENDAREN.UI.WinForms;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>Opening other stores, comparing with them, and copying reports.</summary>
public sealed partial class BootView
{
    private void FillOpenMenu()
    {
        openMenu.Items.Clear();
        openMenu.BackColor = surface;
        openMenu.ForeColor = text;
        var privileged = WmiBcdStore.IsElevated;
        var usingLive = loadedFrom is null && store == liveStore;
        openMenu.Items.Add(new ToolStripMenuItem(Strings.Open_System, null, async (_, _) => await OpenStoreAsync(null)) { Enabled = liveStore is not null && !usingLive, Checked = usingLive });
        // Other stores can be opened only with administrator rights.
        openMenu.Items.Add(new ToolStripMenuItem(Strings.Open_File, null, async (_, _) => await OpenStoreFileAsync()) { Enabled = privileged });
        openMenu.Items.Add(new ToolStripMenuItem(Strings.Open_Find, null, async (_, _) => await FindStoresAsync()) { Enabled = privileged });
        openMenu.Items.Add(new ToolStripSeparator());
        openMenu.Items.Add(Strings.Menu_OpenDiagnostics, null, (_, _) => OpenDiagnostics());
    }

    /// <summary>Replaces the open store and shows its contents. The open command discards the pending session.</summary>
    internal async System.Threading.Tasks.Task OpenStoreAsync(IBcdStore? other)
    {
        if (!ConfirmDiscard())
            return;
        loadedFrom = null;
        store = other ?? liveStore;
        selectedId = null;
        await RefreshAsync();
    }

    private async System.Threading.Tasks.Task OpenStoreFileAsync()
    {
        using var dialog = new OpenFileDialog { Filter = Strings.Backup_Filter + " (BCD;*.bcd)|BCD;*.bcd|" + Strings.Backup_AllFiles + " (*.*)|*.*" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await OpenStoreAsync(new WmiBcdStore(dialog.FileName));
    }

    /// <summary>Looks for stores on other partitions and BCD files. Slow — volumes are mounted to look.</summary>
    private async System.Threading.Tasks.Task FindStoresAsync()
    {
        var start = liveStore is not null ? session?.Original.SystemPartition : null;
        start ??= session?.Working.SystemPartition;
        Cursor = Cursors.WaitCursor;
        System.Collections.Generic.IReadOnlyList<StoreLocation> found;
        try
        {
            found = await System.Threading.Tasks.Task.Run(() => BootTargets.FindStores(start));
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        using var dialog = new StoreChoiceDialog(found);
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Chosen is not { } chosen)
            return;
        if (chosen.IsSystem)
        {
            await OpenStoreAsync(null);
            return;
        }
        var store = await System.Threading.Tasks.Task.Run(() => WmiBcdStore.OpenFirst(chosen.Forms) is { } opened ? new WmiBcdStore(opened.StoreFile) { Origin = StoreOrigin.Discovered, Volume = chosen.Letter } : null);
        if (store is null)
            RendarenMessageBox.Show(FindForm(), string.Format(Strings.Open_Failed, chosen), Strings.Open_FindTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else
            await OpenStoreAsync(store);
    }

    private async System.Threading.Tasks.Task CompareWithFileAsync()
    {
        if (session is null)
            return;
        using var dialog = new OpenFileDialog
        {
            Filter = Strings.Diff_Filter + " (*.bcd;*.cpsboot;*.json;BCD)|*.bcd;*.cpsboot;*.json;BCD|" + Strings.Backup_AllFiles + " (*.*)|*.*",
            InitialDirectory = Directory.Exists(BcdBackups.Folder) ? BcdBackups.Folder : "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        var file = dialog.FileName;
        try
        {
            // Snapshots are read directly; anything else is opened as a store.
            var other = file.EndsWith(".cpsboot", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? BcdSnapshot.Load(file)
                : await System.Threading.Tasks.Task.Run(() => new WmiBcdStore(file).Read());
            CompareWith(other, Path.GetFileName(file) + $" ({other.Computer}, {other.Captured:g})");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Management.ManagementException or BcdStoreException or System.Runtime.InteropServices.COMException or System.Text.Json.JsonException or InvalidDataException or NotSupportedException)
        {
            RendarenErrorDialog.Show(FindForm(), Strings.Diff_Title, Strings.Diff_ReadFailed, ex);
        }
    }

    /// <summary>Compares the working state with <paramref name="other"/> and lets the user pick what to put back — nothing is written before Apply.</summary>
    internal void CompareWith(BcdSnapshot other, string otherLabel)
    {
        if (session is null)
            return;
        var diff = BcdDiff.Compare(session.Working, other);
        using var dialog = new CompareDialog(diff, Strings.Diff_HereLabel, otherLabel, CanEdit);
        CompareDialogShown?.Invoke(dialog);
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            return;
        var chosen = dialog.Chosen;
        if (chosen.Any(d => d.Kind == DiffKind.OnlyHere) && RendarenMessageBox.Show(FindForm(), Strings.Diff_DeleteConfirm,
            Strings.Diff_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        diff.Restore(session, chosen);
        summary.Text = string.Format(Strings.Diff_Restored, chosen.Count);
    }

    /// <summary>Raised when a comparison window opens, so a test can answer its modal dialog.</summary>
    internal event Action<CompareDialog>? CompareDialogShown;

    /// <summary>Uses an already-loaded snapshot as the store: discovery, import and export still work, the system is never written.</summary>
    public void ShowDiagnostics(BcdSnapshot snapshot, string source)
    {
        loadedFrom = $"{source} ({snapshot.Computer}, {snapshot.Captured:g})";
        store = new MemoryBcdStore(snapshot);
        ShowAdmin(false);
        SetSession(new BcdSession(snapshot));
    }

    /// <summary>A report for the copy commands: the entry's findings and settings, with full values.</summary>
    private string Report(BcdEntry entry)
    {
        var working = session!.Working;
        var builder = new System.Text.StringBuilder($"{BcdTypes.Title(entry)} ({BcdTypes.KindName(entry.Kind)}, {BcdIds.Alias(entry.Id, working.CurrentId)})").AppendLine();
        foreach (var finding in BcdFindings.For(working, entry))
            builder.AppendLine("  " + finding.Text);
        foreach (var (element, value) in entry.Elements.OrderBy(e => e.Key))
            builder.AppendLine($"  {BcdElementCatalog.Name(entry.Type, element),-24} {BcdFormat.Value(working, entry, element, value)}");
        return builder.ToString().TrimEnd();
    }

    /// <remarks>A clipboard held by another process is ignored.</remarks>
    private static void CopyText(string value)
    {
        if (value.Length == 0)
            return;
        try
        {
            Clipboard.SetText(value);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return;
        }
    }

    /// <summary>Whether the window can close now. The host prompts when not.</summary>
    public bool CanClose()
    {
        if (IsApplying)
        {
            RendarenMessageBox.Show(FindForm(), Strings.Apply_Busy, Strings.Apply_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        return ConfirmDiscard();
    }
}
