/*
 * Keeps a grid's column-header row at least as tall as its tallest header font, plus padding and a
 * fixed margin. It raises the height but never lowers it. It is attached once per grid and runs
 * again on any event that can change the header font, the DPI or the header style.
 */
using System.Runtime.CompilerServices;

namespace RENDAREN.UI.WinForms;

internal static class GridHeaderLayout {
    private static readonly ConditionalWeakTable<DataGridView, object> Attached = new();

    internal static void Attach(DataGridView grid) {
        if (Attached.TryGetValue(grid, out _)) return;
        Attached.Add(grid, new());
        var updating = false;
        void Refit() {
            // Skips the work when the grid sizes its own headers, or before the handle exists,
            // because LogicalToDeviceUnits depends on the DPI.
            if (updating || grid.IsDisposed || grid.Disposing || !grid.IsHandleCreated
                || grid.ColumnHeadersHeightSizeMode == DataGridViewColumnHeadersHeightSizeMode.AutoSize) return;
            updating = true;
            try {
                var minimumText = grid.LogicalToDeviceUnits(16);
                var chrome = grid.LogicalToDeviceUnits(6);
                var defaultStyle = grid.ColumnHeadersDefaultCellStyle;
                // For example, at 96 DPI with a 15-pixel font and no padding: max(16, 15) + 0 + 6
                // = 22.
                var fitted = Math.Max(minimumText, (defaultStyle.Font ?? grid.Font).Height)
                    + defaultStyle.Padding.Vertical + chrome;
                foreach (DataGridViewColumn column in grid.Columns) {
                    if (!column.Visible) continue;
                    var style = column.HeaderCell.InheritedStyle;
                    fitted = Math.Max(fitted, Math.Max(minimumText, (style.Font ?? grid.Font).Height)
                        + style.Padding.Vertical + chrome);
                }
                // Capped at 32768.
                fitted = Math.Min(32768, fitted);
                // Only grows. A header row set taller, by code or by the user, stays as it is.
                if (grid.ColumnHeadersHeight < fitted) grid.ColumnHeadersHeight = fitted;
            } finally {
                // Setting the height raises ColumnHeadersHeightChanged and calls Refit again; the
                // updating flag stops that re-entry.
                updating = false;
            }
        }
        grid.FontChanged += (_, _) => Refit();
        grid.HandleCreated += (_, _) => Refit();
        grid.DpiChangedAfterParent += (_, _) => Refit();
        grid.ColumnHeadersDefaultCellStyleChanged += (_, _) => Refit();
        grid.ColumnHeadersHeightSizeModeChanged += (_, _) => Refit();
        grid.ColumnHeadersHeightChanged += (_, _) => Refit();
        grid.ColumnAdded += (_, _) => Refit();
        grid.CellStyleContentChanged += (_, e) => {
            if ((e.CellStyleScope & (DataGridViewCellStyleScopes.DataGridView
                | DataGridViewCellStyleScopes.ColumnHeaders)) != 0)
                Refit();
            else if ((e.CellStyleScope & DataGridViewCellStyleScopes.Cell) != 0)
                foreach (DataGridViewColumn column in grid.Columns)
                    if (column.HeaderCell.HasStyle && ReferenceEquals(column.HeaderCell.Style, e.CellStyle)) {
                        Refit();
                        break;
                    }
        };
        Refit();
    }
}
