/*
 * Saves reports and loads the data for the selected category. OnSave asks for a path, then inside
 * RunAsync saves either the opened report or a freshly collected one, writing plain text for .txt
 * and the report format otherwise. LoadSelectedAsync routes the selection to the back panel,
 * display connections, the cache, an opened report's snapshots, a "no data" message, or live
 * collection. After awaited work, if the selection changed meanwhile and nothing is running, it
 * loads again so the newest choice wins.
 */
using System.Text.Json;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

public partial class SystemInfoView : UserControl, IPaletteAware
{
    private async void OnSave(object? _, EventArgs __)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = Strings.RENDARENReportFilterWithAlternates,
            DefaultExt = InformationReport.Extension.TrimStart('.'),
            AddExtension = true
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            return;

        await RunAsync(async cancel =>
        {
            // An opened report is saved as it is. Otherwise a new report is collected, with
            // progress text going to the status bar.
            var report = openedReport ?? await InformationReport.CollectAsync(new Progress<string>(value => status.Text = value), cancel, SnapshotProviders);
            cancel.ThrowIfCancellationRequested();
            // The extension check ignores case; every other extension uses the report's own Save
            // format.
            if (Path.GetExtension(dialog.FileName).Equals(".txt", StringComparison.OrdinalIgnoreCase))
                await File.WriteAllTextAsync(dialog.FileName, report.ToText(), System.Text.Encoding.UTF8, cancel);
            else
                report.Save(dialog.FileName);
            // The control may have been disposed while the save was awaited, so the status is
            // updated only if it still exists.
            if (!IsDisposed)
                status.Text = $"{Strings.ReportSaved} {dialog.FileName}";
        });
    }

    private async Task LoadSelectedAsync()
    {
        // Until the view has started, selecting a category loads nothing.
        if (!started)
            return;

        // The frames are toggled before loading, so a stale schematic never shows above another
        // category.
        SetBackPanelVisible(selectedId == "backpanel");
        SetDisplayConnectionsVisible(selectedId == "display");

        if (selectedId == "backpanel")
        {
            await LoadBackPanelAsync();
        }
        else if (selectedId == "display")
        {
            await LoadDisplayConnectionsAsync();
        }
        else if (cache.ContainsKey(selectedId))
        {
            DisplaySelected();
        }
        else if (openedReport != null && openedReport.Snapshots.FirstOrDefault(s => "snapshot:" + s.Id == selectedId) is { } snapshot)
        {
            // Converts a report snapshot into a cached result once, so later selections of it take
            // the cache branch.
            cache[selectedId] = new InformationResult(selectedId, snapshot.CompletedAt, SnapshotRows(snapshot).ToArray(), []);
            DisplaySelected();
        }
        else if (openedReport != null)
        {
            status.Text = Strings.TheReportContainsNoDataForThisCategory;
        }
        else
        {
            // Keeps the requested id because selectedId can change during the await. The result is
            // cached under that id but shown only if it is still selected.
            var requested = selectedId;
            await RunAsync(async cancel =>
            {
                cache[requested] = await SystemInformationCollector.CollectAsync(requested, cancel);
                if (requested == selectedId) DisplaySelected();
            });
            // Follows up a selection that changed during collection, but only when no other
            // operation is running.
            if (!IsDisposed && requested != selectedId && !busy)
                await LoadSelectedAsync();
        }
    }

    private async Task LoadBackPanelAsync()
    {
        // Once a snapshot exists, it is redisplayed without recapturing.
        if (backPanelSnapshot != null)
        {
            DisplayBackPanel();
            return;
        }

        if (openedReport != null)
        {
            // A report without back-panel data gets an empty snapshot whose error is the NotSaved
            // text, and DisplayBackPanel shows that message.
            backPanelSnapshot = BackPanelSnapshot.FromReport(openedReport) ?? new BackPanelSnapshot(
                openedReport.CreatedAt, Array.Empty<BackPanelPort>(), Strings.BackPanel_NotSaved) { Source = "" };
            DisplayBackPanel();
            return;
        }

        await RunAsync(CaptureBackPanelAsync);
        if (!IsDisposed && selectedId != "backpanel" && !busy)
            await LoadSelectedAsync();
    }

    private async Task LoadDisplayConnectionsAsync()
    {
        if (openedReport != null)
        {
            // ??= keeps the snapshot from the first load of the opened report for later
            // selections.
            displaySnapshot ??= DisplaySnapshot.FromReport(openedReport) ?? new DisplaySnapshot(
                openedReport.CreatedAt,
                Array.Empty<DisplayAdapter>(),
                Array.Empty<DisplayTarget>(),
                Strings.DisplayConnections_NotSaved) { Source = "" };
            DisplayDisplayConnections();
            return;
        }

        // Live data is reused only when a snapshot exists, a display result is cached, and no
        // topology change has been flagged since.
        if (displaySnapshot != null && cache.ContainsKey("display") && !displayTopologyDirty)
        {
            DisplayDisplayConnections();
            return;
        }

        await RunAsync(CaptureDisplaySnapshotAsync);
        if (!IsDisposed && selectedId != "display" && !busy)
            await LoadSelectedAsync();
    }

    /// <summary>
    /// The status row reads Partial before Captured, and Unavailable otherwise. The time uses the
    /// round-trip "O" format, an error row appears only when there is an error, and the flattened
    /// data rows follow.
    /// </summary>
    private static IEnumerable<InformationRow> SnapshotRows(ReportSnapshot snapshot)
    {
        yield return new InformationRow(snapshot.Name, Strings.Snapshot_Status,
            snapshot.Partial ? Strings.Snapshot_Partial : snapshot.Captured ? Strings.Snapshot_Captured : Strings.Snapshot_Unavailable);
        yield return new InformationRow(snapshot.Name, Strings.Snapshot_CapturedAt, snapshot.CompletedAt.ToString("O"));
        if (snapshot.Error != null)
            yield return new InformationRow(snapshot.Name, Strings.Snapshot_Error, snapshot.Error);
        if (snapshot.Data is JsonElement data)
        {
            foreach (var row in FlattenSnapshotData(snapshot, data, ""))
                yield return row;
        }
    }
}
