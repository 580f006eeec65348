/*
 * Keeps the display page live and rebuilds its grid and diagram from the current display snapshot.
 * UpdateLiveDisplayAsync captures a new topology or refreshes the links, then adds telemetry and,
 * after a topology capture, the GPU inventory. After each await it checks that the page, the
 * generation and the snapshot are unchanged, and only then commits. DisplayDisplayConnections
 * merges the cached "display" GPU rows with the display-paths rows, applies the search filter, and
 * reloads the grid in place when it can. It restores selection, scroll position and the current
 * cell by row key. The fields displaySnapshot, displayGeneration, displayTopologyDirty,
 * displayLiveBusy and cache carry the state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RENDAREN.ExternalTools;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

public partial class SystemInfoView : UserControl, IPaletteAware
{
    #region Display and GPU connection graph

    private async Task UpdateLiveDisplayAsync()
    {
        // displayLiveBusy stops overlapping runs. The other conditions skip the refresh while a
        // report is open, another operation is busy, or the display page is not showing.
        if (displayLiveBusy || busy || !Visible || selectedId != "display"
            || openedReport is not null || !displayConnectionsFrame!.Visible
            || displaySnapshot is null || IsDisposed || Disposing) return;

        displayLiveBusy = true;
        // Generation, snapshot and topology flag are captured before any await, so the checks
        // after each await can tell whether anything replaced them meanwhile.
        var generation = displayGeneration;
        var original = displaySnapshot;
        var topology = displayTopologyDirty;
        try
        {
            // A dirty topology needs a full capture; otherwise only the link state of the existing
            // snapshot is refreshed.
            var snapshot = topology
                ? await DisplayTopologyCaptureAsync(lifetime.Token)
                : await DisplayLinkRefreshAsync(original, lifetime.Token);
            // Drops the result if the view changed during the await. ReferenceEquals detects a
            // snapshot that was replaced by another path even when the generation is unchanged.
            if (IsDisposed || Disposing || openedReport is not null || generation != displayGeneration
                || !ReferenceEquals(original, displaySnapshot) || !Visible || !displayConnectionsFrame.Visible
                || selectedId != "display" || busy)
                return;
            // An injected DisplayLiveTelemetryAsync takes priority. Otherwise one telemetry
            // session is created on first use and reused on later runs until
            // DisposeDisplayConnections disposes it.
            snapshot = DisplayLiveTelemetryAsync is not null
                ? await DisplayLiveTelemetryAsync(snapshot, lifetime.Token)
                : await (displayTelemetrySession ??= new()).CaptureAsync(snapshot, lifetime.Token);
            lifetime.Token.ThrowIfCancellationRequested();
            if (IsDisposed || Disposing || openedReport is not null || generation != displayGeneration
                || !ReferenceEquals(original, displaySnapshot) || !Visible || !displayConnectionsFrame.Visible
                || selectedId != "display" || busy)
                return;
            // The GPU inventory is captured only together with a topology capture; a plain link
            // refresh leaves the cached "display" rows as they are.
            var gpu = topology ? await DisplayGpuInventoryCaptureAsync(lifetime.Token) : null;
            if (IsDisposed || Disposing || openedReport is not null || generation != displayGeneration
                || !ReferenceEquals(original, displaySnapshot) || !Visible || !displayConnectionsFrame.Visible
                || selectedId != "display" || busy)
                return;
            // State is committed only after every check passes. A run that throws or returns early
            // leaves displayTopologyDirty set, so the next run tries the topology capture again.
            displaySnapshot = snapshot;
            if (topology) displayTopologyDirty = false;
            if (gpu is not null) cache["display"] = gpu;
            // Redraws with preservePosition so the user's selection and scroll survive the
            // periodic refresh.
            if (selectedId == "display") DisplayDisplayConnections(preservePosition: true);
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Other failures only change the status text, and only while the display page of the
            // local machine is still showing.
            if (!IsDisposed && openedReport is null && selectedId == "display")
                status!.Text = Strings.DisplayConnections_LiveUnavailable;
        }
        finally { displayLiveBusy = false; }
    }

    private void DisposeDisplayConnections()
    {
        // SystemEvents is a static event source, so the handler must be removed or the event keeps
        // this control referenced.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
        displayLiveTimer?.Dispose();
        displayTelemetrySession?.Dispose();
    }

    private void ResizeDisplayConnections()
    {
        if (displayConnectionsFrame is null || !displayConnectionsFrame.Visible) return;
        // Measures the note's wrapped height at the frame's inner width, never less than 1, plus
        // its vertical margins.
        var note = displayConnectionsNote!.GetPreferredSize(
                new(Math.Max(1, displayConnectionsFrame.Width - displayConnectionsNote.Margin.Horizontal), 0))
            .Height + displayConnectionsNote.Margin.Vertical;
        // The frame asks for at least 220 logical units, or the first adapter's viewport plus the
        // note if that is taller.
        var desired = Math.Max(this.LogicalToDeviceUnits(220),
            displayConnections!.FirstAdapterViewportHeight + note);
        // Space kept for grid rows: two text lines plus the header, at least 56 logical units, but
        // never more than half the panel. For example, a 600-pixel panel with a desired height of
        // 400 and a reserve of 70 gives min(400, 530) = 400.
        var rowsMin = Math.Min(split!.Panel2.ClientSize.Height / 2,
            Math.Max(this.LogicalToDeviceUnits(56),
                values!.Font.Height * 2 + values.ColumnHeadersHeight));
        displayConnectionsFrame.Height = Math.Max(1,
            Math.Min(desired, split.Panel2.ClientSize.Height - rowsMin));
    }

    /// <summary>
    /// Showing the frame hides the overview and sizes the frame. The live timer is updated in both
    /// directions.
    /// </summary>
    private void SetDisplayConnectionsVisible(bool visible)
    {
        if (displayConnectionsFrame is null) return;
        displayConnectionsFrame.Visible = visible;
        if (visible)
        {
            overview!.Visible = false;
            ResizeDisplayConnections();
        }
        UpdateDisplayLiveTimer();
    }

    private void DisplayDisplayConnections(bool preservePosition = false)
    {
        var snapshot = displaySnapshot;
        if (snapshot is null) return;
        var paths = DisplayConnectionsResult(snapshot);
        // Stores the path rows under the key the result itself carries, so the live refresh and
        // other readers can find them.
        cache["display-paths"] = paths;

        var table = new DataTable();
        foreach (var column in new[] { Strings.Object, Strings.Item, Strings.Value }) table.Columns.Add(column);
        // GPU inventory rows come first and path rows follow. Both pass through the same search
        // filter before they enter the table.
        foreach (var row in (cache.TryGetValue("display", out var displayGpu) ? displayGpu.Rows : [])
                 .Concat(paths.Rows).Where(r => Matches(r, search!.Text)))
            table.Rows.Add(row.Object, row.Property, row.Value);

        // Preserve the selection, scroll position and current cell across the row rebuild.
        var previousSelectedRows = preservePosition
            ? values!.SelectedRows.Cast<DataGridViewRow>().Select(DataRowKey).ToHashSet()
            : new HashSet<string>();
        // The position keys are read before the data changes, because the grid rows they come from
        // are replaced.
        var scrollKey = preservePosition
            && values!.FirstDisplayedScrollingRowIndex >= 0
            ? DataRowKey(values.Rows[values.FirstDisplayedScrollingRowIndex]) : null;
        var currentKey = preservePosition && values!.CurrentRow is not null ? DataRowKey(values.CurrentRow) : null;
        var currentColumn = values!.CurrentCell?.ColumnIndex ?? 0;

        sectionRows.Clear();
        var inPlace = false;
        // When the bound table has the same column names in the same order, its rows are swapped
        // inside BeginLoadData/EndLoadData. The grid keeps its columns and layout, and the new
        // table is disposed.
        if (preservePosition && values.DataSource is DataTable fresh
            && fresh.Columns.Count == table.Columns.Count
            && fresh.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
                .SequenceEqual(table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)))
        {
            // Identical column set in the same order: load the new rows in place and
            // keep the grid's current column layout.
            fresh.BeginLoadData();
            try
            {
                fresh.Clear();
                foreach (DataRow freshRow in table.Rows) fresh.ImportRow(freshRow);
            }
            finally { fresh.EndLoadData(); }
            table.Dispose();
            table = fresh;
            inPlace = true;
        }
        else
            values.DataSource = table;

        values.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        values.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        // Fill weights are set only on a fresh binding, so an in-place reload keeps the existing
        // column widths.
        if (!inPlace && values.Columns.Count == 3)
        {
            values.Columns[0].FillWeight = 110;
            values.Columns[1].FillWeight = 100;
            values.Columns[2].FillWeight = 220;
        }
        // Sorting happens before the restore because the restore looks rows up by key in their
        // sorted positions.
        ApplyInformationSort();
        if (preservePosition)
        {
            var refreshedCurrent = values.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(row => DataRowKey(row) == currentKey);
            if (refreshedCurrent is not null)
                values.CurrentCell = refreshedCurrent.Cells[Math.Min(currentColumn, refreshedCurrent.Cells.Count - 1)];
            values.ClearSelection();
            foreach (DataGridViewRow row in values.Rows)
                if (previousSelectedRows.Contains(DataRowKey(row))) row.Selected = true;
            var refreshedFirst = values.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(row => DataRowKey(row) == scrollKey);
            if (refreshedFirst is not null) values.FirstDisplayedScrollingRowIndex = refreshedFirst.Index;
        }
        // The diagram is updated only when it holds a different snapshot. A live redraw uses
        // UpdateSnapshot; a full redraw assigns the Snapshot property.
        if (!ReferenceEquals(displayConnections!.Snapshot, snapshot))
        {
            if (preservePosition) displayConnections.UpdateSnapshot(snapshot);
            else displayConnections.Snapshot = snapshot;
        }
        displayConnections.EmptyText = snapshot.Error ?? Strings.DisplayConnections_Empty;
        // The RDP note is shown when the session is remote or any target is a remote display;
        // otherwise the schematic note is shown.
        displayConnectionsNote!.Text = snapshot.Session?.IsRdp == true
            || snapshot.Targets.Any(t => t.IsRdpDisplay)
            ? Strings.DisplayConnections_RdpNote
            : Strings.DisplayConnections_Schematic;
        var errors = (cache.TryGetValue("display", out var gpu) ? gpu.Errors : [])
            .Concat(paths.Errors).Distinct().ToArray();
        ShowErrors(errors);
        // The status line shows the row count and capture time, then either the opened report's
        // computer or the local live time. The live time falls back to CapturedAt when no link
        // time exists.
        status!.Text = string.Format(Strings.RowsAsOf, table.Rows.Count, snapshot.CapturedAt)
            + (openedReport is not null
                ? $" · {Strings.Report}: {openedReport.Computer}"
                : $" · {Strings.Local} · Live: {(snapshot.LinkStateCapturedAt ?? snapshot.CapturedAt).ToLocalTime():T}");
        SetDisplayConnectionsVisible(true);
    }
    #endregion
}
