using RENDAREN.MMC.Forms;
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Interop;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MMC;

/// <summary>
/// The console window as the snap-ins see it: nodes they insert join the tree (MMCN_EXPAND when a node opens or is
/// selected), the selected node's snap-in fills the result list (MMCN_SHOW), and what they change later reaches the
/// window through the coalescing <see cref="ScopeUpdateQueue"/>. An FX snap-in's node shows its own result view.
/// </summary>
internal sealed partial class MainForm
{
    private readonly Panel _fxHost = new() { Dock = DockStyle.Fill, Visible = false };
    private ScopeUpdateQueue? _updates;
    private SnapInSession? _shown;
    private FxLoadedSnapIn? _fxOwner;
    private FxResultView? _fxView;
    private int _sortColumn = -1;
    private bool _sortDescending;
    private ActionPaneSection[] _nodeActions = [];
    /// <summary>The shown list's console and column set (its snap-in and node type), under which the console file keeps its columns' widths and order.</summary>
    private (MmcConsole Console, Guid Snapin, byte[] Id)? _columnSet;

    private void JoinSnapInConsole()
    {
        _updates = new ScopeUpdateQueue(work => { if (!IsHandleCreated || IsDisposed) return false; BeginInvoke(work); return true; }, ApplyUpdate);
        Controls.Add(_fxHost);
        _tree.BeforeExpand += (_, e) => { if (e.Node.Tag is ScopeNode { Expanded: false } node) { node.Session.Expand(node); Refill(e.Node); } };
        _list.ColumnClick += (_, e) =>
        {
            if (_shown is not { Rows.Count: > 0 } session) return;
            _sortDescending = e.Column == _sortColumn && !_sortDescending;
            _sortColumn = e.Column;
            session.Sort(e.Column, _sortDescending ? 1u : 0u, 0);
        };
        _list.SelectedIndexChanged += (_, _) => ShowResultActions();
        _list.ItemActivate += (_, _) => { if (_list.SelectedItems.Count == 1 && _list.SelectedItems[0].Tag is ResultRow row) row.Session.RunDefaultVerb(row); };
        _list.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right && _fxOwner != null && _fxView != null && _list.GetItemAt(e.X, e.Y) == null) FxSnapInHost.ShowContextMenu(_fxOwner, Cursor.Position); };
        LocationChanged += (_, _) => FxWorkerThread.HostWindowBounds = Bounds;
        SizeChanged += (_, _) => FxWorkerThread.HostWindowBounds = Bounds;
        FxSnapInHost.ScopeNodeChildrenChanged += OnFxChildrenChanged;
        FxSnapInHost.ResultNodesChanged += OnFxResultsChanged;
    }

    private void LeaveSnapInConsole()
    {
        FxSnapInHost.ScopeNodeChildrenChanged -= OnFxChildrenChanged;
        FxSnapInHost.ResultNodesChanged -= OnFxResultsChanged;
        CloseFxView();
        _updates?.Dispose();
    }

    /// <summary>The console reaches this window, and the tree and list show its image lists.</summary>
    private void JoinConsoleWindow()
    {
        _console.Window = this;
        _shown = null;
        _tree.ImageList = _console.ScopeImages;
        _list.SmallImageList = _console.ResultImages;
        _list.LargeImageList = _console.LargeResultImages;
    }

    private void AddNodes(TreeNodeCollection into, IEnumerable<ScopeNode> nodes)
    {
        foreach (var node in nodes) into.Add(NewItem(node));
    }

    private TreeNode NewItem(ScopeNode node)
    {
        if (!node.Inserted) node.Session.Expand(node);   // a snap-in's root shows expanded, as the console tree opens
        var item = new TreeNode(node.DisplayName) { Tag = node };
        item.ImageIndex = item.SelectedImageIndex = node.Session.ScopeImageIndex(node);
        if (node.Session.UnavailableReason != null) item.ForeColor = SystemColors.GrayText;
        AddNodes(item.Nodes, node.Children);
        if (!node.Expanded && node.HasChildren) item.Nodes.Add(new TreeNode());   // the expander, until the snap-in is asked
        return item;
    }

    /// <summary>Shows a tree item's node again: its name, image and children; the items of children that stay are kept, with the selection.</summary>
    private void Refill(TreeNode item)
    {
        var node = (ScopeNode)item.Tag;
        item.Text = node.DisplayName;
        item.ImageIndex = item.SelectedImageIndex = node.Session.ScopeImageIndex(node);
        var kept = item.Nodes.Cast<TreeNode>().Where(t => t.Tag is ScopeNode child && node.Children.Contains(child)).ToDictionary(t => (ScopeNode)t.Tag);
        foreach (var gone in item.Nodes.Cast<TreeNode>().Where(t => t.Tag is not ScopeNode child || !kept.ContainsKey(child)).ToList()) gone.Remove();
        for (int i = 0; i < node.Children.Count; i++)
        {
            if (!kept.TryGetValue(node.Children[i], out var child)) item.Nodes.Insert(i, NewItem(node.Children[i]));
            else if (child.Index != i) { child.Remove(); item.Nodes.Insert(i, child); }
        }
        if (!node.Expanded && node.HasChildren) item.Nodes.Add(new TreeNode());
        if (item == _tree.SelectedNode) FillResults();
    }

    /// <summary>The tree item of a node, filling its parent first when the node is not shown yet.</summary>
    private TreeNode? Item(ScopeNode node)
    {
        var parent = node.Parent == null ? _tree.Nodes.Cast<TreeNode>().FirstOrDefault() : Item(node.Parent);
        if (parent == null) return null;
        TreeNode? Find() => parent.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag == node);
        if (Find() == null && parent.Tag is ScopeNode) Refill(parent);
        return Find();
    }

    internal void QueueUpdate(object what) => _updates?.Enqueue(what);

    private void ApplyUpdate(object what)
    {
        if (what is SnapInSession session) { if (session == _shown) FillResults(); }
        else if (what is ScopeNode node && Item(node) is { } item) Refill(item);
    }

    internal void Select(ScopeNode node) { if (Item(node) is { } item) _tree.SelectedNode = item; }
    internal void ExpandNode(ScopeNode node, bool expand) { if (Item(node) is { } item) { if (expand) item.Expand(); else item.Collapse(); } }
    internal void BeginRename(ScopeNode node) => Item(node)?.BeginEdit();
    internal void SetStatus(string text) => _statusText.Text = text;
    internal bool IsSelected(ResultRow row) => _list.SelectedItems.Cast<ListViewItem>().Any(i => i.Tag == row);
    internal void SelectRow(ResultRow row, bool selected) { foreach (ListViewItem item in _list.Items) if (item.Tag == row) item.Selected = selected; }
    internal View ResultView { get => _list.View; set => _list.View = value; }
    internal MMC_RESULT_VIEW_STYLE ResultStyle
    {
        get => (_list.MultiSelect ? 0 : MMC_RESULT_VIEW_STYLE.MMC_SINGLESEL) | (_list.HideSelection ? 0 : MMC_RESULT_VIEW_STYLE.MMC_SHOWSELALWAYS) | (_list.HeaderStyle == ColumnHeaderStyle.Clickable ? 0 : MMC_RESULT_VIEW_STYLE.MMC_NOSORTHEADER);
        set { _list.MultiSelect = (value & MMC_RESULT_VIEW_STYLE.MMC_SINGLESEL) == 0; _list.HideSelection = (value & MMC_RESULT_VIEW_STYLE.MMC_SHOWSELALWAYS) == 0; _list.HeaderStyle = (value & MMC_RESULT_VIEW_STYLE.MMC_NOSORTHEADER) == 0 ? ColumnHeaderStyle.Clickable : ColumnHeaderStyle.Nonclickable; }
    }

    internal void ShowToolbar(ToolStrip strip, bool show)
    {
        if (!show) { Controls.Remove(strip); return; }
        strip.Dock = DockStyle.Top;
        Controls.Add(strip);
        Controls.SetChildIndex(strip, Controls.GetChildIndex(_menu));
    }

    /// <summary>The selected node's result pane: the last snap-in hides its items, the node's snap-in shows its own (or its FX view).</summary>
    private void ShowResults(ScopeNode? scope)
    {
        if (_shown != null && _shown != scope?.Session) _shown.ShowResults(null);
        _shown = scope?.Session;
        ResultStyle = 0;   // each node's view sets its own style (IResultData.ModifyViewStyle)
        CloseFxView();
        if (scope?.Session is { UnavailableReason: null } session)
        {
            session.ShowResults(scope);
            if (session.Fx is { } fx && scope.FxNode is { } fxNode) OpenFxView(fx, session, fxNode);
        }
        FillResults();
    }

    /// <summary>
    /// Fills the result list: the selected node's scope children, then the items its snap-in inserted (or its FX view's
    /// rows), under the snap-in's columns, or under Name and Description when it inserted none; at the widths and in the order
    /// the console keeps for the node's column set.
    /// </summary>
    private void FillResults()
    {
        RememberColumns();
        var selected = _tree.SelectedNode;
        var session = (selected?.Tag as ScopeNode)?.Session;
        List<(string Title, int Format, int Width)>? columns = session?.Columns is { Count: > 0 } own ? own
            : _fxView?.ListView is { } view ? view.Columns.Select(c => (c.Title, (int)c.Alignment, c.Width)).ToList()
            : _fxView?.Message is { } message ? [(message.Title, 0, MmcColumnWidth.Auto)] : null;
        var shown = columns ?? [(Strings.MainForm_Name, 0, 260), (Strings.MainForm_Description, 0, 300)];
        _list.BeginUpdate();
        _list.Items.Clear();
        _list.Columns.Clear();
        foreach (var column in shown) _list.Columns.Add(column.Title).TextAlign = (HorizontalAlignment)column.Format;
        foreach (TreeNode child in selected?.Nodes ?? new TreeNode().Nodes)
        {
            if (child.Tag is not ScopeNode node) continue;
            string[] texts = columns == null ? [child.Text, node.Session.UnavailableReason ?? node.Session.Info.Name]
                : [child.Text, .. Enumerable.Range(1, columns.Count - 1).Select(c => session!.DisplayInfo(true, node.Cookie, c))];
            _list.Items.Add(new ListViewItem(texts) { Tag = child, ImageIndex = child.ImageIndex });
        }
        foreach (var row in session?.Rows ?? [])
            _list.Items.Add(new ListViewItem(Enumerable.Range(0, shown.Count).Select(c => session!.ResultText(row, c)).ToArray()) { Tag = row, ImageIndex = session!.ResultImageIndex(row.ImageIndex) });
        foreach (var row in _fxView?.ListView?.Rows ?? [])
            _list.Items.Add(new ListViewItem([row.DisplayName, .. row.SubItems]) { Tag = row, ImageIndex = row.RawImageIndex < 0 ? -1 : _fxOwner!.ResultImageBase + row.RawImageIndex });
        if (_fxView?.Message is { } body) _list.Items.Add(body.BodyText);
        _list.EndUpdate();
        for (int i = 0; i < shown.Count; i++) MmcColumnWidth.Apply(_list.Columns[i], shown[i].Width);
        _columnSet = selected?.Tag is ScopeNode scope && ((scope.Session.ComponentData as BuiltInSnapIn)?.NodeType ?? NodeType(scope)) is { } type ? (_console, scope.Session.Info.Clsid, type.ToByteArray()) : null;
        if (_columnSet is { } set && _console.Columns.TryGetValue(MscColumnSettings.KeyOf(set.Snapin, set.Id), out var saved) && saved.Columns.Select(c => c.Index).OrderBy(i => i).SequenceEqual(Enumerable.Range(0, shown.Count)))
            for (int p = 0; p < saved.Columns.Count; p++) { var header = _list.Columns[saved.Columns[p].Index]; header.Width = saved.Columns[p].Width; header.DisplayIndex = p; }
    }

    /// <summary>Keeps the shown list's column widths and display order in the console that showed it, for its file.</summary>
    private void RememberColumns()
    {
        if (_columnSet is not { } set) return;
        var columns = _list.Columns.Cast<ColumnHeader>().OrderBy(c => c.DisplayIndex).Select(c => new MscColumn(c.Index, c.Width, c.TextAlign.ToString())).ToList();
        string key = MscColumnSettings.KeyOf(set.Snapin, set.Id);
        set.Console.Columns[key] = set.Console.Columns.TryGetValue(key, out var saved) ? saved with { Columns = columns } : new(set.Snapin, set.Id, 0, columns, null, false);
    }

    /// <summary>An FX node's own result view, created on the snap-in's worker: a hosted control fills the result pane, a list or message fills the list.</summary>
    private void OpenFxView(FxLoadedSnapIn fx, SnapInSession session, object fxNode)
    {
        session.LoadFxImages();
        _fxView = FxSnapInHost.TryCreateResultView(fx, fxNode, _fxHost.Handle, _fxHost.ClientSize);
        if (_fxView == null) { _statusText.Text = Strings.MainForm_CouldNotCreateTheCustomResultView; return; }
        _fxOwner = fx;
        if (_fxView.HostPanel is not Panel { Controls.Count: > 0 }) return;
        _list.Visible = false;
        _fxHost.Visible = true;
        _fxHost.BringToFront();
        FxSnapInHost.ApplyTheme(_fxView, fx);
    }

    private void CloseFxView()
    {
        if (_fxOwner != null && _fxView?.View != null) FxSnapInHost.TryCloseResultView(_fxOwner, _fxView.View, _fxView.HostPanel);
        _fxView = null;
        _fxOwner = null;
        _fxHost.Visible = false;
    }

    private void OnFxChildrenChanged(object fxNode)
    {
        if (IsHandleCreated) BeginInvoke(new Action(() =>
        {
            foreach (var node in _console.Items.Values.Where(n => n.FxNode == fxNode).ToList())
            {
                node.Children.RemoveAll(c => c.Inserted);
                node.Expanded = false;
                node.Session.Expand(node);
                QueueUpdate(node);
            }
        }));
    }

    private void OnFxResultsChanged(object view)
    {
        if (IsHandleCreated) BeginInvoke(new Action(() =>
        {
            if (_fxOwner == null || _fxView?.View != view) return;
            _fxView = _fxView with { ListView = FxSnapInHost.TryGetCurrentListViewData(_fxOwner) };
            FillResults();
        }));
    }

    /// <summary>An FX node's actions: its own (and Refresh), then its view's global and View actions.</summary>
    private IEnumerable<ToolStripItem> FxActions(ScopeNode scope)
    {
        if (scope.Session.Fx is not { } fx || scope.FxNode is not { } fxNode) return [];
        ToolStripItem Entry(string? name, EventHandler run, bool enabled = true, bool check = false) =>
            name == null ? new ToolStripSeparator() : new ToolStripMenuItem(name, null, run) { Enabled = enabled, Checked = check };
        var (viewId, viewActions) = FxSnapInHost.GetScopeMenuActions(fx);
        return FxSnapInHost.GetScopeNodeActions(fx, fxNode).Select(a => Entry(a.DisplayName, (_, _) => FxSnapInHost.InvokeScopeNodeAction(fx, a.Action, fxNode), a.Enabled, a.ShowInToolbar))
            .Concat(FxSnapInHost.GetResultViewGlobalActions(fx).Actions.Concat(viewActions).Select(a => Entry(a.DisplayName, (_, _) => FxSnapInHost.InvokeScopeMenuAction(fx, a.ActionId, viewId))))
            .ToList();
    }

    /// <summary>The selected FX result rows' actions, in a section of their own under the node's.</summary>
    private void ShowResultActions()
    {
        var rows = _list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<FxListViewRow>().ToList();
        if (_fxOwner is not { } fx || rows.Count == 0) return;
        var (viewId, entries) = FxSnapInHost.GetResultNodeActions(fx, rows.Select(r => r.NodeId).ToList());
        string title = rows.Count == 1 ? rows[0].DisplayName : Strings.MainForm_SelectedItem;
        var items = entries.Select(e => e.DisplayName == null ? (ToolStripItem)new ToolStripSeparator()
            : new ToolStripMenuItem(e.DisplayName, null, (_, _) => FxSnapInHost.InvokeResultNodeAction(fx, e, viewId, title)) { Enabled = e.Enabled, Checked = e.Checked }).ToList();
        _actions.SetSections([.. _nodeActions, new ActionPaneSection(title, items)]);
    }

    /// <summary>Refresh: the selected node's snap-in refreshes it (MMCN_REFRESH, or the FX node's own), then the pane shows it again.</summary>
    private void RefreshSelection()
    {
        if (_tree.SelectedNode?.Tag is ScopeNode scope) scope.Session.RunVerb(scope, MMC_CONSOLE_VERB.MMC_VERB_REFRESH);
        ShowSelection();
    }

    /// <summary>The About dialog of the selected node's snap-in: an FX snap-in's own About information, else its ISnapinAbout or registration.</summary>
    private void ShowAbout()
    {
        if (_tree.SelectedNode?.Tag is not ScopeNode scope) return;
        var session = scope.Session;
        var preview = session.Fx == null ? SnapInAboutReader.Read(session.Info) : null;
        var (name, about) = session.Fx is { } fx ? FxSnapInHost.GetAboutInfo(fx) : (null, new SnapInAboutInfo(preview!.Description, preview.Provider, preview.Version, preview.Icon));
        using var dialog = new SnapInAboutDialog(name ?? session.Info.Name, about);
        dialog.ShowDialog(this);
    }

    /// <summary>The node type of a node, read from its data object (CCF_NODETYPE), for extension scripts that name one.</summary>
    private static Guid? NodeType(ScopeNode scope) =>
        OperatingSystem.IsWindows() && scope.Session.TryGetScopeDataObject(scope) is { } data && DataObjectFormats.TryGetRaw(data, "CCF_NODETYPE") is { Length: >= 16 } raw
            ? new Guid(raw.Take(16).ToArray()) : null;

    /// <summary>The selected result items as a script sees them: name, path and their column texts.</summary>
    private ExtensionItem[] SelectedResults(ScopeNode scope) =>
        _list.SelectedItems.Cast<ListViewItem>().Where(i => i.Tag is ResultRow or FxListViewRow).Select(i =>
        {
            var properties = new Dictionary<string, string>();
            for (int c = 1; c < Math.Min(_list.Columns.Count, i.SubItems.Count); c++) properties[_list.Columns[c].Text] = i.SubItems[c].Text;
            return new ExtensionItem(i.Text, scope.DisplayName + "/" + i.Text, null, properties);
        }).ToArray();
}
