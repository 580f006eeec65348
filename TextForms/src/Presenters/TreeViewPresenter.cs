/*
 * Draws a tree view as one text row per visible node, with indentation, a disclosure marker and
 * the node text, inside an optional frame and next to a scroll bar. It maps keys, typed
 * characters, the wheel, clicks and scroll-bar hits onto selection, expansion and TopNode.
 * VisibleNodes flattens the expanded tree in display order, and every handler indexes into that
 * list, so TopNode and SelectedNode act as row numbers. Paint stores the visible row count in
 * per-control state, and paging and wheel scrolling read it later; it is 1 until the first paint.
 * The state also remembers the last selected node, so the view scrolls to the selection only when
 * the selection changes.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;

namespace TextForms.Presenters;

internal sealed class TreeViewPresenter : ControlPresenter
{
    /// <summary>
    /// Per-tree paint state, kept weakly per control because one presenter serves every tree view.
    /// </summary>
    private sealed class ViewState
    {
        public TreeNode LastSelected;
        public int Rows = 1;
    }

    private readonly ConditionalWeakTable<TreeView, ViewState> _states = new();

    /// <summary>
    /// Lists nodes in display order, each followed by its children only while it is expanded, so a
    /// node under a collapsed ancestor never appears.
    /// </summary>
    internal static List<TreeNode> VisibleNodes(TreeView tree)
    {
        var nodes = new List<TreeNode>();
        collect(tree.Nodes);
        return nodes;

        void collect(TreeNodeCollection children)
        {
            foreach (TreeNode node in children)
            {
                nodes.Add(node);
                if (node.IsExpanded) collect(node.Nodes);
            }
        }
    }

    /// <summary>
    /// The tree inside its field frame, or the whole control when it has no
    /// border or no room for one.
    /// </summary>
    internal static Rectangle Area(BorderStyle border, Size size) =>
        border == BorderStyle.None || size.Width < 3 || size.Height < 3
            ? new Rectangle(Point.Empty, size)
            : new Rectangle(1, 1, size.Width - 2, size.Height - 2);

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var tree = (TreeView)control;
        var style = context.StyleOf(tree);
        canvas.Fill(' ', style);
        var area = Area(tree.BorderStyle, canvas.Size);
        if (area.Y > 0)
            context.DrawFrame(canvas, canvas.Bounds, context.Glyphs.FieldBorder, style,
                sunken: false);
        var inner = canvas.Slice(area);
        var nodes = VisibleNodes(tree);
        var state = _states.GetOrCreateValue(tree);
        state.Rows = Math.Max(1, area.Height);
        // When TopNode is null or hidden, IndexOf returns -1 and drawing starts at the first row.
        int first = Math.Max(0, nodes.IndexOf(tree.TopNode));
        // Scrolling to the selection happens once per selection change, so wheel or scroll-bar
        // scrolling is not snapped back on the next paint. With 5 rows, first 0 and the selection
        // at row 8, first is clamped into 4..8 and becomes 4, which puts the selection on the
        // bottom row.
        if (!ReferenceEquals(state.LastSelected, tree.SelectedNode))
        {
            state.LastSelected = tree.SelectedNode;
            int selected = nodes.IndexOf(tree.SelectedNode);
            if (selected >= 0)
                first = Math.Clamp(first, Math.Max(0, selected - state.Rows + 1), selected);
        }
        // Keeps the last page full: with 12 nodes and 5 rows, first is at most 7. Writing TopNode
        // back lets the handlers read the same starting row.
        first = Math.Clamp(first, 0, Math.Max(0, nodes.Count - state.Rows));
        if (nodes.Count > 0) tree.TopNode = nodes[first];
        bool hasBar = context.DrawScrollBar(inner, area.Width - 1, 0, area.Height, first, state.Rows,
            nodes.Count, style);
        // When a scroll bar is drawn it takes the area's last column, so row text is one cell
        // narrower.
        int textWidth = Math.Max(0, area.Width - (hasBar ? 1 : 0));
        for (int row = 0; row < area.Height && first + row < nodes.Count; row++)
        {
            var node = nodes[first + row];
            // The selected row uses the selection colours while the tree has focus. Without focus
            // it uses the inactive colours, or no highlight at all when HideSelection is true.
            var nodeStyle = ReferenceEquals(node, tree.SelectedNode) &&
                            (context.IsFocused(tree) || tree.HideSelection is not true)
                ? style with
                {
                    Foreground = context.IsFocused(tree) ? context.Theme.SelectionText : context.Theme.InactiveSelectionText,
                    Background = context.IsFocused(tree) ? context.Theme.SelectionBackground : context.Theme.InactiveSelectionBackground,
                } : style;
            inner.Fill(new Rectangle(0, row, textWidth, 1), ' ', nodeStyle);
            // Each row has two spaces per level, then a four-cell marker column holding "[-] ",
            // "[+] " or blanks, then the text. HandleClick relies on the marker starting at
            // Level*2.
            string text = new string(' ', node.Level * 2) +
                (node.Nodes.Count > 0 && tree.ShowPlusMinus ? node.IsExpanded ? "[-] " : "[+] " : "    ") +
                node.Text;
            inner.DrawText(0, row, text.AsSpan(0, Math.Min(textWidth, text.Length)), nodeStyle);
        }
    }

    public override bool WantsKey(Control control, Keys keyData) =>
        (keyData & Keys.KeyCode) is >= Keys.PageUp and <= Keys.Down;

    public override void HandleKey(Control control, Keys keyData)
    {
        if ((keyData & (Keys.Control | Keys.Alt)) != 0) return;
        var tree = (TreeView)control;
        var nodes = VisibleNodes(tree);
        if (nodes.Count == 0) return;
        // With nothing selected, keys act from the first visible node.
        var selected = tree.SelectedNode ?? nodes[0];
        int index = Math.Max(0, nodes.IndexOf(selected));
        int page = _states.GetOrCreateValue(tree).Rows;
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Left:
                // Collapse(true) closes only this node and leaves its children's expanded state as
                // it is. Left on a node that is not expanded moves to its parent, if there is one.
                if (selected.IsExpanded) selected.Collapse(true);
                else if (selected.Parent is { } parent) ItemControlHooks.Select(tree, parent, TreeViewAction.ByKeyboard);
                return;
            case Keys.Right:
                // Right first expands a collapsed parent, and a second press moves to its first
                // child. On a leaf it does nothing.
                if (!selected.IsExpanded && selected.Nodes.Count > 0) selected.Expand();
                else if (selected.Nodes.Count > 0) ItemControlHooks.Select(tree, selected.Nodes[0], TreeViewAction.ByKeyboard);
                return;
            default:
                int target = (keyData & Keys.KeyCode) switch
                {
                    Keys.Up => index - 1,
                    Keys.Down => index + 1,
                    Keys.Home => 0,
                    Keys.End => nodes.Count - 1,
                    Keys.PageUp => index - Math.Max(1, page - 1),
                    Keys.PageDown => index + Math.Max(1, page - 1),
                    _ => index,
                };
                // The target is clamped, so Up on the first node or Down on the last reselects the
                // same node.
                ItemControlHooks.Select(tree, nodes[Math.Clamp(target, 0, nodes.Count - 1)], TreeViewAction.ByKeyboard);
                return;
        }
    }

    public override bool WantsChar(Control control, char character) => true;

    public override void HandleChar(Control control, char character)
    {
        // Every character is accepted, but control characters do nothing.
        if (char.IsControl(character)) return;
        var tree = (TreeView)control;
        var nodes = VisibleNodes(tree);
        int current = nodes.IndexOf(tree.SelectedNode);
        for (int step = 1; step <= nodes.Count; step++)
        {
            // The search starts after the current node and wraps, checking each node once with the
            // current one last, so repeating a letter cycles through the matches. With no
            // selection current is -1 and the search starts at node 0, and an empty list makes no
            // iterations.
            var node = nodes[(Math.Max(-1, current) + step) % nodes.Count];
            if (node.Text.StartsWith(character.ToString(), StringComparison.CurrentCultureIgnoreCase))
            {
                ItemControlHooks.Select(tree, node, TreeViewAction.ByKeyboard);
                return;
            }
        }
    }

    public override bool HandleScrollBar(Control control, Size size, Point cell)
    {
        var tree = (TreeView)control;
        var nodes = VisibleNodes(tree);
        int first = Math.Max(0, nodes.IndexOf(tree.TopNode));
        // A false result from TryScroll leaves the cell to the normal click handling.
        if (!ScrollBar.TryScroll(cell, Area(tree.BorderStyle, size), first,
                _states.GetOrCreateValue(tree).Rows, nodes.Count, out int target))
            return false;
        if (nodes.Count > 0) tree.TopNode = nodes[target];
        return true;
    }

    public override void HandleWheel(Control control, int delta)
    {
        var tree = (TreeView)control;
        var nodes = VisibleNodes(tree);
        if (nodes.Count == 0) return;
        int first = Math.Max(0, nodes.IndexOf(tree.TopNode));
        // Each wheel event scrolls three rows, upward for a positive delta, and is clamped so the
        // last page stays full. The selection is untouched, so Paint does not scroll back to it.
        tree.TopNode = nodes[Math.Clamp(first + (delta > 0 ? -3 : 3), 0,
            Math.Max(0, nodes.Count - _states.GetOrCreateValue(tree).Rows))];
    }

    public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        var tree = (TreeView)control;
        if (HandleScrollBar(control, size, cell)) return;
        var area = Area(tree.BorderStyle, size);
        if (!area.Contains(cell)) return;
        var nodes = VisibleNodes(tree);
        // The clicked row counts from TopNode, offset by the frame row when there is one.
        int index = Math.Max(0, nodes.IndexOf(tree.TopNode)) + cell.Y - area.Y;
        if (index >= nodes.Count) return;
        var node = nodes[index];
        // Cells 0 to 2 from the indent hold the "[+]" or "[-]" marker, and the trailing space and
        // the text select the node.
        int expander = cell.X - area.X - node.Level * 2;
        if (tree.ShowPlusMinus && node.Nodes.Count > 0 && expander >= 0 && expander < 3)
        {
            // The disclosure cell toggles; it does not select the row.
            if (node.IsExpanded) node.Collapse(true);
            else node.Expand();
            return;
        }
        ItemControlHooks.Select(tree, node, TreeViewAction.ByMouse);
        // Selecting can raise events that dispose the tree, so the base click handling runs only
        // while the tree still exists.
        if (!tree.IsDisposed) base.HandleClick(control, size, cell, e);
    }

    public override void HandleDoubleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        var selected = ((TreeView)control).SelectedNode;
        // The first click of the pair has already selected the node under the pointer, so the
        // double click toggles the expansion of that node.
        if (selected?.Nodes is { Count: > 0 })
        {
            if (selected.IsExpanded) selected.Collapse(true);
            else selected.Expand();
        }
        base.HandleDoubleClick(control, size, cell, e);
    }
}
