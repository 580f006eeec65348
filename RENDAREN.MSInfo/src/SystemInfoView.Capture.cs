/*
 * Gathers display and back-panel data asynchronously, stores it in the view's shared snapshot
 * fields and cache, and redraws only when that item is still selected; small helpers add property
 * rows, build grid row keys and supply menu colours.
 */
using RENDAREN.Hardware;
using RENDAREN.Storage.Core;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace RENDAREN.MSInfo;

public partial class SystemInfoView : UserControl, IPaletteAware
{
    private async Task CaptureDisplaySnapshotAsync(CancellationToken token)
    {
        // The generation is read before awaiting, so a topology change that happens during capture
        // leaves the dirty flag set for the next run.
        int generation = displayGeneration;
        status.Text = Strings.CollectingInformation;
        // Topology is captured again only when there is no snapshot yet or it was marked dirty;
        // otherwise the stored one is reused.
        DisplaySnapshot snapshot = displaySnapshot is null || displayTopologyDirty
            ? await DisplayCaptureAsync(token)
            : displaySnapshot;
        InformationResult display = cache.TryGetValue("display", out InformationResult? cachedDisplay)
            ? cachedDisplay
            : await DisplayGpuInventoryCaptureAsync(token);
        token.ThrowIfCancellationRequested();
        // Results are dropped once the control is disposed or a report is open.
        if (IsDisposed || openedReport is not null) return;
        displaySnapshot = snapshot;
        if (generation == displayGeneration) displayTopologyDirty = false;
        cache["display"] = display;
        if (selectedId == "display") DisplayDisplayConnections(false);
    }
    internal static string DataRowKey(DataGridViewRow row) =>
        Convert.ToString(row.Cells[0].Value) + "\0" + Convert.ToString(row.Cells[1].Value);
    /// <summary>
    /// Maps the professional renderer's colour slots onto three palette colours.
    /// </summary>
    private sealed class MenuColors(Color surface, Color selection, Color border) : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => surface;
        public override Color ImageMarginGradientBegin => surface;
        public override Color ImageMarginGradientMiddle => surface;
        public override Color ImageMarginGradientEnd => surface;
        public override Color MenuItemSelected => selection;
        public override Color MenuItemBorder => selection;
        public override Color MenuBorder => border;
        public override Color SeparatorDark => border;
        public override Color SeparatorLight => surface;
    }
    /// <summary>
    /// A null or empty value is shown as the not-available text.
    /// </summary>
    private static void Display(string property, string? value, List<InformationRow> rows, string item) =>
        rows.Add(new InformationRow(item, property,
            string.IsNullOrEmpty(value) ? Strings.NotAvailable : value));
    private static void DisplayPath(string property, string? value,
        List<InformationRow> rows, string item)
    {
        rows.Add(new InformationRow(item, property,
            string.IsNullOrEmpty(value) ? Strings.NotAvailable : value));
    }
    private async Task CaptureBackPanelAsync(CancellationToken token)
    {
        status.Text = Strings.CollectingInformation;
        // Unlike the display path, the back panel is always captured again and is never served
        // from cache.
        BackPanelSnapshot snapshot = await BackPanelSnapshot.CaptureAsync(token);
        token.ThrowIfCancellationRequested();
        if (IsDisposed) return;
        backPanelSnapshot = snapshot;
        if (selectedId == "backpanel") DisplayBackPanel();
    }
    private static void BackPanelLine(string property, string? value, List<InformationRow> rows, string item) =>
        rows.Add(new InformationRow(item, property, value));
}
