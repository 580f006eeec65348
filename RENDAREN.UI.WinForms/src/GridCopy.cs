/*
 * Adds copy commands to a DataGridView: four context-menu items at the top of the grid's menu,
 * plus Ctrl+C handling. Each grid is set up once, tracked in a weak table, and the handlers close
 * over the grid and the four items. If the grid's context menu is later replaced, the items move
 * into the new menu, so they stay available. Copied rows are built as tab-separated lines from the
 * visible columns in display order.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Copy menu and Ctrl+C handling for grid cells and rows.
/// </summary>
public static class GridCopy {
    private static readonly ConditionalWeakTable<DataGridView, ContextMenuStrip> Attached = new();

    public static ContextMenuStrip Attach(DataGridView grid) {
        // A repeat call adds nothing and returns the grid's current menu, or the first menu if the
        // grid has none now.
        if (Attached.TryGetValue(grid, out var attached)) return grid.ContextMenuStrip ?? attached;
        GridSorting.Attach(grid);
        grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
        var menu = grid.ContextMenuStrip ?? new ContextMenuStrip();
        var value = new ToolStripMenuItem(UiStrings.Copy_Value, null,
            (_, _) => Copy(Value(grid))) { ShortcutKeyDisplayString = UiStrings.Copy_ValueKey };
        var row = new ToolStripMenuItem(UiStrings.Copy_Row, null,
            (_, _) => Copy(grid.CurrentRow is { } r ? RowLines(grid, r) : null));
        var rows = new ToolStripMenuItem(UiStrings.Copy_Selection, null,
            (_, _) => Copy(Table(grid, Selected(grid)))) { ShortcutKeyDisplayString = UiStrings.Copy_SelectionKey };
        var all = new ToolStripMenuItem(UiStrings.Copy_All, null,
            (_, _) => Copy(Table(grid, grid.Rows.Cast<DataGridViewRow>())));
        menu.Items.Insert(0, value);
        menu.Items.Insert(1, row);
        menu.Items.Insert(2, rows);
        menu.Items.Insert(3, all);
        menu.Opening += (_, e) => {
            var any = grid.Rows.Count > 0;
            value.Enabled = !string.IsNullOrEmpty(Value(grid));
            row.Enabled = grid.CurrentRow is not null;
            rows.Enabled = all.Enabled = any;
            // Cancels the menu only when the grid is empty and the menu holds nothing but these
            // four items.
            if (!any && menu.Items.Count == 4) e.Cancel = true;
        };
        grid.ContextMenuStrip = menu;
        Attached.Add(grid, menu);
        // Setting ContextMenuStrip inside the handler raises ContextMenuStripChanged again, so
        // this flag stops that re-entry.
        var movingMenu = false;
        // Records which menus already have an Opening handler, so moving the items back to a menu
        // does not add a second one.
        var menus = new ConditionalWeakTable<ContextMenuStrip, object>();
        menus.Add(menu, new());
        grid.ContextMenuStripChanged += (_, _) => {
            if (movingMenu || grid.IsDisposed || grid.Disposing) return;
            movingMenu = true;
            try {
                // Clearing the grid's menu does not drop the items; they move to a new menu, which
                // is then assigned.
                var destination = grid.ContextMenuStrip ?? new ContextMenuStrip();
                var index = 0;
                foreach (var item in new ToolStripMenuItem[] { value, row, rows, all }) {
                    item.Owner?.Items.Remove(item);
                    destination.Items.Insert(index++, item);
                }
                if (!menus.TryGetValue(destination, out _)) {
                    destination.Opening += (_, _) => {
                        var any = grid.Rows.Count > 0;
                        value.Enabled = !string.IsNullOrEmpty(Value(grid));
                        row.Enabled = grid.CurrentRow is not null;
                        rows.Enabled = all.Enabled = any;
                    };
                    menus.Add(destination, new());
                }
                grid.ContextMenuStrip = destination;
            } finally {
                movingMenu = false;
            }
        };
        grid.CellMouseDown += (_, e) => {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // A right-click on a row that is already selected keeps a multi-row selection. A
            // right-click elsewhere selects only that row.
            if (!grid.Rows[e.RowIndex].Selected) grid.ClearSelection();
            grid.CurrentCell = grid[e.ColumnIndex, e.RowIndex];
            grid.Rows[e.RowIndex].Selected = true;
        };
        grid.KeyDown += (_, e) => {
            if (!e.Control || e.KeyCode != Keys.C || grid.IsCurrentCellInEditMode) return;
            var rows = Selected(grid).ToArray();
            // Shift+Ctrl+C copies the selection with a header line. Ctrl+C copies several rows
            // without headers, or a single row's current cell value.
            Copy(e.Shift ? Table(grid, rows) : rows.Length > 1 ? Table(grid, rows, false) : Value(grid));
            // SuppressKeyPress keeps the grid's built-in copy from also running.
            e.Handled = e.SuppressKeyPress = true;
        };
        return menu;
    }

    /// <summary>
    /// Empty or null text leaves the clipboard as it is, and a failing clipboard call is ignored.
    /// </summary>
    public static void Copy(string? text) {
        if (string.IsNullOrEmpty(text)) return;
        try {
            Clipboard.SetText(text);
        } catch (ExternalException) {
        }
    }

    private static string? Value(DataGridView grid) => grid.CurrentCell?.FormattedValue?.ToString();

    /// <summary>
    /// Uses whole selected rows first, then the distinct rows of selected cells, then the current
    /// row. Rows come back in grid order, whatever order they were selected in.
    /// </summary>
    private static IEnumerable<DataGridViewRow> Selected(DataGridView grid) {
        var rows = grid.SelectedRows.Cast<DataGridViewRow>().ToList();
        if (rows.Count == 0) rows = grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow).Distinct().ToList();
        if (rows.Count == 0 && grid.CurrentRow is not null) rows.Add(grid.CurrentRow);
        return rows.OrderBy(r => r.Index);
    }

    private static IEnumerable<DataGridViewColumn> Columns(DataGridView grid) =>
        grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex);

    /// <summary>
    /// Writes one "Header: value" line per visible column; unlike Table, values are not cleaned.
    /// </summary>
    private static string RowLines(DataGridView grid, DataGridViewRow row) =>
        string.Join(Environment.NewLine, Columns(grid).Select(c => $"{c.HeaderText}: {row.Cells[c.Index].FormattedValue}"));

    private static string Table(DataGridView grid, IEnumerable<DataGridViewRow> rows, bool headers = true) {
        var columns = Columns(grid).ToArray();
        var text = new StringBuilder();
        if (headers) text.AppendLine(string.Join("\t", columns.Select(c => c.HeaderText)));
        foreach (var row in rows) text.AppendLine(string.Join("\t", columns.Select(c => Clean(row.Cells[c.Index].FormattedValue?.ToString()))));
        return text.ToString();
    }

    /// <summary>
    /// Replaces tabs and line breaks with spaces so each cell stays within its column and row; for
    /// example, "a\tb" becomes "a b".
    /// </summary>
    private static string Clean(string? value) =>
        (value ?? "").Replace('\t', ' ').Replace("\r\n", " ").Replace('\n', ' ');
}
