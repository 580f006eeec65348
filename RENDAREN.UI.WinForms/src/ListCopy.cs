/*
 * Turns a list view's rows into tab-separated text and hooks keyboard and context-menu copying
 * onto the list. Attach creates one State per list, held in a weak table so it lives only as long
 * as the list. State wires mouse, key and menu events whose handlers build text through
 * SelectionText, Table or State's own Value and Row helpers, then pass it to GridCopy.Copy. A
 * right-click remembers which sub-item column was hit, and Copy Value uses that column later. Rows
 * come out in list-index order and columns in on-screen display order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RENDAREN.UI.WinForms
{
    /// <summary>Copies selected visible rows from a read-only WinForms list view as tab-separated text.</summary>
    public static class ListCopy
    {
        /// <summary>
        /// GetValue in Attach creates the State only on the first call for a list, so repeated
        /// Attach calls add no second set of handlers or menu items.
        /// </summary>
        private static readonly ConditionalWeakTable<ListView, State> States = new();

        /// <summary>Copies the selected visible rows as tab-separated text.</summary>
        public static void Attach(ListView list)
        {
            _ = States.GetValue(list, value => new State(value));
        }

        /// <summary>Returns selected visible rows as tab-separated text.</summary>
        public static string SelectionText(ListView list, bool headers = false)
        {
            // With headers true a header line goes first, as Ctrl+Shift+C and the Copy Selection
            // menu item request.
            return Table(list, SelectedRows(list), headers);
        }

        private static IEnumerable<ListViewItem> SelectedRows(ListView list)
        {
            // SelectedIndices is sorted so the text follows list order, not the order in which
            // rows were clicked.
            return list.SelectedIndices.Cast<int>().Order().Select(index => list.Items[index]);
        }

        private static int RowCount(ListView list)
        {
            // In virtual mode the row count comes from VirtualListSize.
            return list.VirtualMode ? list.VirtualListSize : list.Items.Count;
        }

        private static IEnumerable<ListViewItem> AllRows(ListView list)
        {
            return Enumerable.Range(0, RowCount(list)).Select(index => list.Items[index]);
        }

        /// <summary>
        /// Builds one line per row with cells joined by tabs. Columns come first in DisplayIndex
        /// order, then any sub-items beyond the column count in index order.
        /// </summary>
        public static string Table(ListView list, IEnumerable<ListViewItem> rows, bool headers = false)
        {
            var columns = list.Columns.Cast<ColumnHeader>().OrderBy(column => column.DisplayIndex).ToArray();
            var visibleRows = rows.ToArray();
            // Width also covers sub-items that have no column, and DefaultIfEmpty makes the
            // maximum 0 when there are no rows. Example: two columns and a row with four sub-items
            // give width 4.
            int width = Math.Max(columns.Length, visibleRows.Select(row => row.SubItems.Count).DefaultIfEmpty().Max());
            // Example: columns with Index 0 and 1 whose DisplayIndex values are 1 and 0, plus
            // width 3, give indices [1, 0, 2]. A row with no sub-item at an index gets an empty
            // cell there.
            var indices = columns.Select(column => column.Index).Concat(Enumerable.Range(columns.Length, width - columns.Length)).ToArray();
            var lines = visibleRows.Select(row => string.Join("\t", indices.Select(index => index < row.SubItems.Count ? Clean(row.SubItems[index].Text) : ""))).ToList();
            // The header line is added only when at least one column has text. It is padded with
            // empty cells to the same width as the rows.
            if (headers && columns.Any(column => column.Text.Length > 0))
                lines.Insert(0, string.Join("\t", columns.Select(column => Clean(column.Text)).Concat(Enumerable.Repeat("", width - columns.Length))));
            return string.Join(Environment.NewLine, lines);
        }

        private static string Clean(string value)
        {
            // Tabs and line breaks inside a cell would split cells or rows, so they become spaces.
            // \r\n is replaced before \n, so a Windows line break yields one space, not two.
            return value.Replace('\t', ' ').Replace("\r\n", " ").Replace('\n', ' ');
        }

        private sealed class State
        {
            private readonly ListView list;
            /// <summary>
            /// Menus that already received the copy items, so a menu assigned again is not filled a
            /// second time.
            /// </summary>
            private readonly ConditionalWeakTable<ContextMenuStrip, object> menus = new();
            /// <summary>
            /// Set while AddMenu assigns ContextMenuStrip. That assignment raises
            /// ContextMenuStripChanged, which would otherwise call AddMenu again.
            /// </summary>
            private bool attaching;
            /// <summary>
            /// Sub-item index hit by the last right-click, read by Value. It starts at 0.
            /// </summary>
            private int column;

            internal State(ListView list)
            {
                this.list = list;
                AddMenu();
                list.ContextMenuStripChanged += (_, _) =>
                {
                    AddMenu();
                };
                list.MouseDown += (_, e) =>
                {
                    if (e.Button != MouseButtons.Right)
                        return;
                    var hit = list.HitTest(e.Location);
                    if (hit.Item == null)
                        return;
                    // Right-clicking an unselected row replaces the selection with that row.
                    // Right-clicking a selected row keeps a multi-row selection intact for Copy
                    // Selection.
                    if (!hit.Item.Selected)
                    {
                        list.SelectedIndices.Clear();
                        hit.Item.Selected = true;
                    }
                    hit.Item.Focused = true;
                    // A click outside any sub-item falls back to the first column.
                    column = hit.SubItem == null ? 0 : hit.Item.SubItems.IndexOf(hit.SubItem);
                };
                list.KeyDown += (_, e) =>
                {
                    // Ctrl+C copies the selection, and with Shift also held it adds the header
                    // line.
                    if (!e.Control || e.KeyCode != Keys.C)
                        return;
                    GridCopy.Copy(ListCopy.SelectionText(list, e.Shift));
                    // SuppressKeyPress stops the key from also reaching the list as a character.
                    e.Handled = e.SuppressKeyPress = true;
                };
            }

            private void AddMenu()
            {
                if (attaching || list.IsDisposed || list.Disposing)
                    return;
                attaching = true;
                try
                {
                    // A list without a menu gets a new one. Either way the four copy items are
                    // inserted above any items already there.
                    var menu = list.ContextMenuStrip ?? new ContextMenuStrip();
                    if (!menus.TryGetValue(menu, out _))
                    {
                        var value = new ToolStripMenuItem(UiStrings.Copy_Value, null, (_, _) => GridCopy.Copy(Value()));
                        var row = new ToolStripMenuItem(UiStrings.Copy_Row, null, (_, _) =>
                        {
                            var item = Current();
                            GridCopy.Copy(item == null ? null : Row(item));
                        });
                        var selection = new ToolStripMenuItem(UiStrings.Copy_Selection, null, (_, _) => GridCopy.Copy(ListCopy.SelectionText(list, true)));
                        var all = new ToolStripMenuItem(UiStrings.Copy_All, null, (_, _) => GridCopy.Copy(ListCopy.Table(list, ListCopy.AllRows(list), true)));
                        menu.Items.Insert(0, value);
                        menu.Items.Insert(1, row);
                        menu.Items.Insert(2, selection);
                        menu.Items.Insert(3, all);
                        // Enabled states are recomputed each time the menu opens, since the
                        // selection and row count change between openings.
                        menu.Opening += (_, _) =>
                        {
                            // Copy Value is disabled when the chosen cell is missing or empty.
                            value.Enabled = !string.IsNullOrEmpty(Value());
                            row.Enabled = selection.Enabled = list.SelectedIndices.Count > 0;
                            all.Enabled = ListCopy.RowCount(list) > 0;
                        };
                        menus.Add(menu, new object());
                    }
                    // This assignment raises ContextMenuStripChanged, and the attaching flag makes
                    // that nested AddMenu call return at once.
                    list.ContextMenuStrip = menu;
                }
                finally
                {
                    // Cleared in finally so an exception does not leave later menu changes
                    // ignored.
                    attaching = false;
                }
            }

            private ListViewItem? Current()
            {
                var item = list.FocusedItem;
                // The focused item counts only if it is also selected. Otherwise the lowest-index
                // selected row is used, or null when nothing is selected.
                return item != null && item.Selected ? item : SelectedRows(list).FirstOrDefault();
            }

            private string? Value()
            {
                var item = Current();
                if (item == null)
                    return null;
                // A headerless list with one column but more sub-items is read as label plus
                // value, so the second sub-item is copied whichever column was clicked.
                int index = list.HeaderStyle == ColumnHeaderStyle.None && list.Columns.Count == 1 && item.SubItems.Count > 1 ? 1 : column;
                return index < item.SubItems.Count ? item.SubItems[index].Text : null;
            }

            private string Row(ListViewItem item)
            {
                // A headerless row with two sub-items copies as one line, e.g. "Speed: 12".
                // Otherwise each column gives its own "Header: text" line in display order, with
                // empty text where the row lacks that sub-item.
                if (list.HeaderStyle == ColumnHeaderStyle.None && item.SubItems.Count == 2)
                    return item.Text + ": " + item.SubItems[1].Text;
                return string.Join(Environment.NewLine,
                    list.Columns.Cast<ColumnHeader>().OrderBy(c => c.DisplayIndex).Select(c =>
                        c.Text + ": " + (c.Index < item.SubItems.Count ? item.SubItems[c.Index].Text : "")));
            }
        }
    }
}
