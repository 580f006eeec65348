/*
 * Hosts a console of snap-ins in one window: a tree of scope nodes on the left, a result pane in
 * the middle, an actions pane on the right, and menus and a status bar. The current console is
 * held in _console. New and Open replace it and dispose the old one, then FillTree rebuilds every
 * tree item from it. Choosing a tree item runs ShowSelection, which expands the node and picks the
 * result view: a web page, an ActiveX control or the list. It then hands the list to ShowResults
 * and rebuilds the actions pane. Saving writes the console with the window's view and frame, and
 * closing leaves the snap-in side before the console is disposed.
 */
using CefSharp;
using CefSharp.WinForms;
using RENDAREN.MMC.Forms;
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Theming;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using RENDAREN.UI.WinForms.Cef;

namespace RENDAREN.MMC;

/// <summary>
/// The console window: the console tree, the result pane (the selected node's children, or the link it shows),
/// the actions pane, and the File / Action / View / Help menus.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// HideSelection is off so the selected node stays marked while the list has focus; LabelEdit
    /// allows in-place renames, which AfterLabelEdit passes to Rename.
    /// </summary>
    private readonly TreeView _tree = new() { Dock = DockStyle.Left, Width = 240, HideSelection = false, LabelEdit = true };
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    private readonly ActionPane _actions = new() { Dock = DockStyle.Right, Width = 200 };
    private readonly Splitter _treeSplitter = new() { Dock = DockStyle.Left }, _actionsSplitter = new() { Dock = DockStyle.Right };
    /// <summary>
    /// Shown only when the selected node's result view is a web address; UseMnemonic is off so an
    /// '&amp;' in the address shows as typed.
    /// </summary>
    private readonly LinkLabel _link = new() { Dock = DockStyle.Top, Visible = false, AutoEllipsis = true, UseMnemonic = false };
    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _statusText = new();
    private readonly MenuStrip _menu = new();
    private readonly ExtensionCatalog _extensions = new();
    /// <summary>
    /// Replaced by New and OpenConsole, which dispose the previous console first, so callers must
    /// read it afresh rather than keep it.
    /// </summary>
    private MmcConsole _console = new();
    /// <summary>
    /// The node that Cut marked, waiting for Paste; only console-added nodes (Inserted false) can
    /// be held here.
    /// </summary>
    private ScopeNode? _cut;
    /// <summary>
    /// The result view in use for an ActiveX view type or a web address; each is removed and
    /// disposed before the next selection's view is built.
    /// </summary>
    private GenericAxHost? _ocx;
    private ChromiumWebBrowser? _page;

    public MainForm(string? path)
    {
        Text = Strings.MainForm_MmcSnapInHost;
        // Default width and height of the window, in pixels.
        Size = new Size(1000, 680);
        // The same two columns FillResults falls back to when a snap-in inserts none.
        _list.Columns.Add(Strings.MainForm_Name, 260);
        _list.Columns.Add(Strings.MainForm_Description, 300);
        _status.Items.Add(_statusText);
        _link.LinkClicked += (_, _) => EventCrashRouting.OpenLink(_link.Text);
        BuildMenu();
        // WinForms docks the controls from the end of the collection back, so the status bar and
        // menu take their edges first, then the tree and actions panes with their splitters, then
        // the link; the list, added first, fills what is left.
        Controls.AddRange([_list, _link, _actionsSplitter, _actions, _treeSplitter, _tree, _menu, _status]);
        MainMenuStrip = _menu;
        _tree.AfterSelect += (_, _) => ShowSelection();
        // A cancelled edit gives a null Label and a cleared one gives an empty string; both
        // cancel, so the item keeps its old name.
        _tree.AfterLabelEdit += (_, e) => { if (e.Label is { Length: > 0 } name) Rename(e.Node, name); else e.CancelEdit = true; };
        // Rows for scope children carry their TreeNode as Tag (see FillResults), so
        // double-clicking one moves into that node; snap-in rows carry a ResultRow and are handled
        // by ItemActivate instead.
        _list.DoubleClick += (_, _) => { if (_list.SelectedItems.Count == 1 && _list.SelectedItems[0].Tag is TreeNode n) _tree.SelectedNode = n; };
        // Sets up the snap-in side: the update queue, the FX host panel, column sorting, row
        // activation and the FX host events.
        JoinSnapInConsole();
        // An action may have changed the node, so the whole selection is shown again afterwards.
        _actions.ActionInvoked += (_, _) => ShowSelection();
        // With a path the console opens once the window loads, and OpenConsole builds the tree;
        // without one, an empty console's tree is built at once.
        if (path != null) Load += (_, _) => OpenConsole(path);
        else FillTree();
    }

    /// <summary>The dividers the theme paints.</summary>
    internal IReadOnlyList<Control> Dividers => [_treeSplitter, _actionsSplitter];

    /// <summary>
    /// Returns whatever console is current at the time of the call.
    /// </summary>
    internal MmcConsole Console => _console;

    internal IReadOnlyList<ToolStripItem> MenuItems => _menu.Items.Cast<ToolStripItem>().ToList();

    internal void UseStandaloneChrome() => Icon = null;

    internal void ApplyRendarenOwnedMenus(ThemePalette palette) => _menu.Renderer = new DarkToolStripRenderer();

    private void BuildMenu()
    {
        var file = new ToolStripMenuItem(Strings.MainForm_File);
        // The old console is disposed before the new, empty one is created; FillTree then rebuilds
        // the tree and points the new console at this window.
        file.DropDownItems.Add(Strings.MainForm_New, null, (_, _) => { _console.Dispose(); _console = new MmcConsole(); FillTree(); });
        file.DropDownItems.Add(Strings.MainForm_Open, null, (_, _) => Open());
        file.DropDownItems.Add(Strings.MainForm_SaveAs, null, (_, _) => SaveAs());
        file.DropDownItems.Add(Strings.MainForm_AddRemoveSnapIn, null, (_, _) => AddRemoveSnapIns());
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Strings.MainForm_EXit, null, (_, _) => Close());
        var action = new ToolStripMenuItem(Strings.MainForm_Action);
        action.DropDownItems.Add(Strings.MainForm_Rename, null, (_, _) => _tree.SelectedNode?.BeginEdit());
        action.DropDownItems.Add(Strings.MainForm_Delete, null, (_, _) => DeleteSelected());
        action.DropDownItems.Add(Strings.MainForm_Refresh, null, (_, _) => RefreshSelection());
        // Only a node the console added can be cut; choosing Cut on a snap-in's inserted node or
        // on the root clears any earlier cut.
        action.DropDownItems.Add(Strings.MainForm_CuT, null, (_, _) => _cut = _tree.SelectedNode?.Tag is ScopeNode { Inserted: false } cut ? cut : null);
        // Copies only the tree item's text, not the node.
        action.DropDownItems.Add(Strings.MainForm_Copy, null, (_, _) => { if (_tree.SelectedNode is { } n) Clipboard.SetText(n.Text); });
        action.DropDownItems.Add(Strings.MainForm_Paste, null, (_, _) => Paste());
        action.DropDownItems.Add(Strings.MainForm_Properties, null, (_, _) => ShowProperties());
        action.DropDownItems.Add(Strings.MainForm_ExportList, null, (_, _) => ExportList());
        // Clipboard.SetText throws on an empty string, so an empty list copies nothing.
        action.DropDownItems.Add(Strings.MainForm_CopyListAsText, null, (_, _) => { if (ListText() is { Length: > 0 } text) Clipboard.SetText(text); });
        action.DropDownItems.Add(Strings.MainForm_AnalyzeCrash, null, (_, _) => AnalyzeCrash());
        action.DropDownItems.Add(Strings.MainForm_EditRunScript, null, (_, _) => RunScript());
        var view = new ToolStripMenuItem(Strings.MainForm_View);
        // Each menu item's handler captures its own mode, since a foreach variable is new on every
        // pass.
        foreach (var (text, mode) in new[] { (Strings.MainForm_LargeIcons, View.LargeIcon), (Strings.MainForm_SmallIcons, View.SmallIcon), (Strings.MainForm_List, View.List), (Strings.MainForm_Details, View.Details) })
            view.DropDownItems.Add(text, null, (_, _) => _list.View = mode);
        // The splitter follows the tree's visibility so no lone divider is left behind.
        view.DropDownItems.Add(Strings.MainForm_ShowHideConsoleTree, null, (_, _) => _tree.Visible = _treeSplitter.Visible = !_tree.Visible);
        view.DropDownItems.Add(Strings.MainForm_ShowHideActionsPane, null, (_, _) => _actions.Visible = _actionsSplitter.Visible = !_actions.Visible);
        var help = new ToolStripMenuItem(Strings.MainForm_Help);
        help.DropDownItems.Add(Strings.MainForm_HelpForSelection, null, (_, _) => ShowHelp());
        help.DropDownItems.Add(Strings.MainForm_AboutSnapIn, null, (_, _) => ShowAbout());
        _menu.Items.AddRange([file, action, view, help]);
    }

    internal void OpenConsole(string path)
    {
        try
        {
            // The file is opened before the current console is touched; if Open throws, the window
            // keeps what it had.
            var console = MmcConsole.Open(path);
            _console.Dispose();
            _console = console;
            // For example, a path ending in Disks.msc gives the title "Disks - " followed by the
            // host's name.
            Text = Path.GetFileNameWithoutExtension(path) + " - " + Strings.MainForm_MmcSnapInHost;
            FillTree();
            // Runs after FillTree because restoring the selected node needs the tree items to
            // exist.
            ApplyView(console.File);
            _statusText.Text = string.Format(Strings.MainForm_WasLoaded, Path.GetFileName(path));
            // Each lost mount becomes its own line, with the explanation placed before its source.
            var problems = console.Problems.Concat(console.LostMounts.Select(m => Strings.MainForm_TheseMountedConsolesWereNotLoadedBecauseTheirNodeNoLongerExists + " " + m.Source)).ToList();
            // Load problems are reported only while the window is visible.
            if (problems.Count > 0 && Visible)
                RendarenMessageBox.Show(this, Strings.MainForm_SomeSnapInsCouldNotBeLoaded + Environment.NewLine + string.Join(Environment.NewLine, problems), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or System.Xml.XmlException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            RendarenMessageBox.Show(this, string.Format(Strings.MainForm_CouldNotLoad, path, e.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Open()
    {
        using var dialog = new OpenFileDialog { Filter = Strings.MainForm_ConsoleFilesMscMmcxMxlMscMmcxMxlMmcConsoleFilesMscMscExtendedCons };
        if (dialog.ShowDialog(this) == DialogResult.OK) OpenConsole(dialog.FileName);
    }

    private void SaveAs()
    {
        // Starts from the current file's path, or an empty name for a console that was never
        // saved.
        using var dialog = new SaveFileDialog { Filter = Strings.MainForm_MmcConsoleFilesMscMscExtendedConsolesMmcxMmcxMmcxSourceMxlMxlAllF, FileName = _console.FilePath ?? "" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        bool embed = true;
        // Only an .mmcx target whose main console came from another file asks a question. Yes
        // embeds that console, No leaves it out, Cancel saves nothing; every other case embeds.
        if (Path.GetExtension(dialog.FileName).Equals(".mmcx", StringComparison.OrdinalIgnoreCase) && _console.Content?.ConsoleSource != null)
        {
            var answer = RendarenMessageBox.Show(this, string.Format(Strings.MainForm_TheMainConsoleComesFromYesEmbedItInTheFileSelfContainedAndPortabl, _console.Content.ConsoleSource), Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            embed = answer == DialogResult.Yes;
        }
        SaveTo(dialog.FileName, embed);
    }

    internal void SaveTo(string path, bool embed = true)
    {
        // A target inside the Windows directory is refused before anything is written.
        if (ConsoleSaveTargets.IsInWindowsDirectory(path)) { RendarenMessageBox.Show(this, Strings.MainForm_SaveIntoWindowsRefused, Text); return; }
        // Copies the shown list's column widths and order into the console first, so the file gets
        // the columns as they are now.
        RememberColumns();
        // Only a top-level window saves its frame; when this form is not top level, the frame is
        // left as null.
        try { _console.Save(path, embed, CurrentView(), TopLevel ? CurrentFrame() : null); _statusText.Text = string.Format(Strings.MainForm_WasSaved, Path.GetFileName(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        { RendarenMessageBox.Show(this, string.Format(Strings.MainForm_CouldNotWrite, path, e.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>The file's saved window frame, panes, view mode and selected node.</summary>
    private void ApplyView(MscConsoleFile? file)
    {
        if (file?.Frame is { } frame)
        {
            // Manual start position stops the form from placing itself again over the saved
            // bounds; empty bounds keep the current ones.
            if (TopLevel && !frame.NormalBounds.IsEmpty) { StartPosition = FormStartPosition.Manual; Bounds = frame.NormalBounds; }
            if (TopLevel) WindowState = frame.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
            _status.Visible = frame.ShowStatusBar;
        }
        if (file?.View is not { } view) return;
        // "Report" is the file's name for details view; any other name is parsed as a View member,
        // for example "SmallIcon" to View.SmallIcon, and one that does not parse falls back to
        // Details.
        _list.View = view.ViewMode != "Report" && Enum.TryParse(view.ViewMode, out View mode) ? mode : View.Details;
        // A width of zero or less means none was saved, so the current width stays.
        if (view.ScopePaneWidth > 0) _tree.Width = view.ScopePaneWidth;
        if (view.ActionsPaneWidth > 0) _actions.Width = view.ActionsPaneWidth;
        _tree.Visible = _treeSplitter.Visible = view.ScopePaneVisible;
        _actions.Visible = _actionsSplitter.Visible = view.ActionsPaneVisible;
        // Depth-first search for the tree item whose Tag is the node itself, compared by
        // reference.
        TreeNode? Find(TreeNodeCollection nodes, ScopeNode node) => nodes.Cast<TreeNode>().Select(n => n.Tag == node ? n : Find(n.Nodes, node)).FirstOrDefault(n => n != null);
        // Setting SelectedNode raises AfterSelect, which shows the restored node's results and
        // actions.
        if (view.SelectedNode is { } bookmark && _console.FindNode(bookmark.NodeId) is { } selected) _tree.SelectedNode = Find(_tree.Nodes, selected);
    }

    /// <summary>The view the console file saves: the selected node, the panes and the result view mode.</summary>
    private MscViewState CurrentView() =>
        new(_console.BookmarkFor(_tree.SelectedNode?.Tag as ScopeNode), _tree.Width, _tree.Visible, _list.View == View.Details ? "Report" : _list.View.ToString(), _console.File?.View?.DescriptionBarVisible == true)
        { ActionsPaneVisible = _actions.Visible, ActionsPaneWidth = _actions.Width };

    /// <summary>
    /// RestoreBounds gives the normal-state bounds while the window is maximized or minimized, so
    /// the file always keeps the size to restore to.
    /// </summary>
    private MscFrameState CurrentFrame() => new(WindowState == FormWindowState.Maximized, WindowState == FormWindowState.Normal ? Bounds : RestoreBounds, _status.Visible);

    internal void FillTree()
    {
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        // Also clears the shown session, so ShowResults does not call into a session that belonged
        // to the console just replaced.
        JoinConsoleWindow();
        // This top item has no Tag; everywhere a null scope stands for the console root.
        var root = _tree.Nodes.Add(_console.RootName);
        AddNodes(root.Nodes, _console.Roots);
        // Opens console-added nodes recursively but does not descend into snap-in-inserted
        // children, which expand only when the user opens them (BeforeExpand).
        void Open(TreeNode item) { item.Expand(); foreach (TreeNode child in item.Nodes) if (child.Tag is ScopeNode { Inserted: false }) Open(child); }
        Open(root);
        _tree.EndUpdate();
        _tree.SelectedNode = root;
        ShowSelection();
    }

    private void ShowSelection()
    {
        var selected = _tree.SelectedNode;
        var scope = selected?.Tag as ScopeNode;
        // A node not yet expanded is expanded first, and its item refilled, so the result list,
        // built from the item's children, includes what the snap-in just inserted.
        if (scope is { Expanded: false }) { scope.Session.Expand(scope); Refill(selected!); }
        string? url = scope == null ? null : scope.Session.ResultViewTypeOf(scope.Cookie);
        // The page is shown only for an address WebAddress.IsSafe accepts; otherwise the list
        // stays visible.
        _link.Visible = url != null && WebAddress.IsSafe(url);
        _list.Visible = !_link.Visible;
        _link.Text = url ?? "";
        ShowPage(_link.Visible ? url : null);
        // Gets the raw view type even when it is no web address; ShowControl acts only when it
        // parses as a CLSID.
        ShowControl(scope, url);
        ShowResults(scope);
        // The reason a snap-in is unavailable replaces the status text.
        if (scope?.Session.UnavailableReason is { } reason) _statusText.Text = reason;
        var items = new List<ToolStripItem>
        {
            new ToolStripMenuItem(Strings.MainForm_AddRemoveSnapIn, null, (_, _) => AddRemoveSnapIns()),
            new ToolStripMenuItem(Strings.MainForm_Refresh, null, (_, _) => RefreshSelection()),
            new ToolStripMenuItem(Strings.MainForm_ExportList, null, (_, _) => ExportList()),
        };
        if (scope != null)
        {
            items.Add(new ToolStripMenuItem(Strings.MainForm_Rename, null, (_, _) => selected!.BeginEdit()));
            items.Add(new ToolStripMenuItem(Strings.MainForm_Delete, null, (_, _) => DeleteSelected()));
            try
            {
                // Each snap-in menu item runs its command on this node; the MF_GRAYED flag
                // disables the item, and a snap-in that fails to build its menu leaves the
                // standard actions in place.
                items.AddRange(scope.Session.ContextMenuItems(scope).Select(m => new ToolStripMenuItem(m.Item.strName, null, (_, _) => scope.Session.RunCommand(scope, m))
                    { ToolTipText = m.Item.strStatusBarText, Enabled = (m.Item.fFlags & Interop.MmcConsts.MF_GRAYED) == 0 }));
            }
            catch (System.Runtime.InteropServices.COMException e) { _statusText.Text = Strings.MainForm_CouldNotCreateTheContextMenu + " " + e.Message; }
            items.AddRange(FxActions(scope));
        }
        // Kept in _nodeActions so ShowResultActions can add the selected rows' section below
        // these.
        _actions.SetSections(_nodeActions = [new ActionPaneSection(selected?.Text ?? Strings.MainForm_ConsoleRoot, items)]);
    }

    /// <summary>A web address result view: the page fills the result pane below its address.</summary>
    private void ShowPage(string? url)
    {
        // The previous page is removed and disposed on every call, so a null address just clears
        // it.
        if (_page != null) { Controls.Remove(_page); _page.Dispose(); _page = null; }
        if (url == null) return;
        _page = new ChromiumWebBrowser(url) { Dock = DockStyle.Fill };
        RendarenBrowser.Attach(_page, () => AppTheme.SuitePalette, link => EventCrashRouting.OpenLink(link));
        _page.LoadError += (_, e) =>
        {
            // Only main-frame failures count, and Aborted is skipped. The status update is posted
            // with BeginInvoke to run on the window's thread.
            if (e.Frame.IsMain && e.ErrorCode != CefErrorCode.Aborted)
                BeginInvoke(new Action(() => _statusText.Text = string.Format(Strings.MainForm_CouldNotLoad, e.FailedUrl, e.ErrorText).Replace("&", "&&")));
        };
        Controls.Add(_page);
        // Front of the z-order is docked last, so the page fills the space the panes leave and
        // covers the hidden list.
        _page.BringToFront();
    }

    /// <summary>An ActiveX result view (the view type is a CLSID): the control fills the result pane and is handed to the view (MMCN_INITOCX).</summary>
    private void ShowControl(ScopeNode? scope, string? view)
    {
        if (_ocx != null) { Controls.Remove(_ocx); _ocx.Dispose(); _ocx = null; }
        // Guid.TryParse fails on null and on a web address, so only a CLSID view type builds a
        // control.
        if (scope == null || !Guid.TryParse(view, out _)) return;
        if (!OperatingSystem.IsWindows()) { _statusText.Text = string.Format(Strings.BuiltInSnapIns_CouldNotCreateTheControl, view, new PlatformNotSupportedException().Message); return; }
        try
        {
            _ocx = new GenericAxHost(view!) { Dock = DockStyle.Fill };
            Controls.Add(_ocx);
            _ocx.BringToFront();
            // The control must be created before its wrapper is asked for and handed to the
            // snap-in.
            _ocx.CreateControl();
            _list.Visible = false;
            _ocx.ApplyTheme();
            // GetIUnknownForObject adds a reference, which the finally releases whether or not
            // Notify throws; a snap-in with no component is not notified.
            IntPtr unknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(_ocx.GetOcxWrapper()!);
            try { scope.Session.Component?.Notify(null!, Interop.MMC_NOTIFY_TYPE.MMCN_INITOCX, IntPtr.Zero, unknown); }
            finally { System.Runtime.InteropServices.Marshal.Release(unknown); }
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException or ArgumentException)
        { _statusText.Text = string.Format(Strings.BuiltInSnapIns_CouldNotCreateTheControl, view, e.Message); }
    }

    private void Rename(TreeNode node, string name)
    {
        // The root item has no node, so renaming it renames the console root.
        if (node.Tag is ScopeNode scope) scope.Session.Rename(name, scope);
        else _console.RootName = name;
        // Posted so it runs after the label edit completes, when the tree has written the typed
        // label; the item then shows the name the snap-in actually took.
        BeginInvoke(new Action(() => { node.Text = (node.Tag as ScopeNode)?.DisplayName ?? name; ShowSelection(); }));
    }

    private void DeleteSelected()
    {
        if (_tree.SelectedNode?.Tag is not ScopeNode scope) return;
        // A snap-in's inserted node is deleted through its own delete verb, and the snap-in
        // updates the tree; a console-added node is removed from the console and the tree rebuilt.
        if (scope.Inserted) { scope.Session.RunVerb(scope, Interop.MMC_CONSOLE_VERB.MMC_VERB_DELETE); return; }
        _console.Remove(scope);
        FillTree();
    }

    /// <summary>Runs the Add/Remove Snap-in dialog and applies what it added and removed.</summary>
    internal SnapInPickerDialog CreateSnapInPicker()
    {
        // Lists the console's own nodes recursively for the dialog, leaving out children a snap-in
        // inserted.
        ConsoleSnapInEntry Entry(ScopeNode node) => new(node, node.DisplayName, null, true, true, node.Children.Where(c => !c.Inserted).Select(Entry).ToList());
        return new SnapInPickerDialog(SnapInRegistry.All(), _console.Roots.Select(Entry).ToList(), _console.RootName, null, Prepare);
    }

    private PendingSnapIn? Prepare(SnapInInfo info, IWin32Window owner)
    {
        // Creates a live session for each snap-in chosen in the dialog; an unavailable one is
        // reported and nothing is added.
        var session = SnapInSession.Create(_console, info, null);
        if (session.UnavailableReason != null) { RendarenMessageBox.Show(owner, session.UnavailableReason, Text); return null; }
        // A built-in snap-in whose add wizard does not complete is destroyed at once.
        if (session.ComponentData is BuiltInSnapIn builtIn && !builtIn.RunAddWizard(owner)) { session.Destroy(); return null; }
        // The pending item carries session.Destroy as its discard action, so a dropped choice
        // tears its session down.
        return new PendingSnapIn(info, session.DisplayName, null, session.Destroy) { ComponentData = session.ComponentData, Fx = session.Fx, Session = session };
    }

    private void AddRemoveSnapIns()
    {
        using var dialog = CreateSnapInPicker();
        // Cancelling discards every snap-in the dialog prepared.
        if (dialog.ShowDialog(this) != DialogResult.OK) { foreach (var p in dialog.Added) p.Discard(); return; }
        // Removals are applied before the new placements; a placement whose parent is not a scope
        // node goes to the top level.
        foreach (var node in dialog.Removed.OfType<ScopeNode>()) _console.Remove(node);
        foreach (var placement in dialog.Placements)
            if (placement.Item is PendingSnapIn { Session: { } session } pending)
            {
                _console.Add(session, placement.Parent as ScopeNode);
                // Marks the pending snap-in as taken into the console.
                pending.Committed = true;
            }
        FillTree();
    }

    private void ExportList()
    {
        // An empty list shows a message instead of a save dialog.
        if (_list.Items.Count == 0) { RendarenMessageBox.Show(this, Strings.MainForm_ThereIsNoDataToExport, Text); return; }
        using var dialog = new SaveFileDialog { Filter = Strings.MainForm_TextFileTabDelimitedTxtTxtAllFiles };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Writes the same tab-separated text as Copy list as text; only IOException is reported.
        try { File.WriteAllText(dialog.FileName, ListText()); }
        catch (IOException e) { RendarenMessageBox.Show(this, Strings.MainForm_ExportFailed + " " + e.Message, Text); }
    }

    /// <summary>Moves the cut node under the selection.</summary>
    internal void Paste()
    {
        if (_cut is not { } cut) return;
        var target = _tree.SelectedNode?.Tag as ScopeNode;
        // Walks from the target up to the top; pasting into the cut node itself, any of its
        // descendants (for example cut A, then paste on A/B) or under an inserted node is refused.
        for (var p = target; p != null; p = p.Parent)
            if (p == cut || p.Inserted) { RendarenMessageBox.Show(this, Strings.MainForm_TheItemCannotBePastedHere, Text); return; }
        (cut.Parent?.Children ?? _console.Roots).Remove(cut);
        // A null target (the console root item) moves the node to the top level.
        cut.Parent = target;
        (target?.Children ?? _console.Roots).Add(cut);
        _cut = null;
        FillTree();
    }

    /// <summary>
    /// One line per item with its subitem texts joined by tabs, for example a row Disk, Healthy
    /// gives "Disk\tHealthy".
    /// </summary>
    private string ListText() => string.Join(Environment.NewLine, _list.Items.Cast<ListViewItem>().Select(i => string.Join("\t", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));

    private void ShowProperties()
    {
        var scope = _tree.SelectedNode?.Tag as ScopeNode;
        // A host-provided properties page wins; otherwise the snap-in's property sheet is shown,
        // and a node without one, or no node, gets a message.
        if (scope?.Session.ComponentData is IHostProperties properties) properties.ShowProperties(this);
        else if (scope == null || !scope.Session.ShowPropertySheet(scope, Handle)) RendarenMessageBox.Show(this, Strings.PropertySheetHost_ThisItemDoesNotProvideAPropertiesPage, Text);
    }

    /// <summary>Hands a crash dump to whoever analyses crashes (the App's crash module, else the system).</summary>
    private void AnalyzeCrash()
    {
        using var dialog = new OpenFileDialog { Filter = "Crash dumps (*.dmp)|*.dmp|All files (*.*)|*.*" };
        // The chosen dump's path is passed to OpenLink as it stands.
        if (dialog.ShowDialog(this) == DialogResult.OK) EventCrashRouting.OpenLink(dialog.FileName);
    }

    private void ShowHelp()
    {
        // The snap-in's own help comes first; the message names the node, or says no snap-in is
        // selected.
        if (_tree.SelectedNode?.Tag is ScopeNode scope && scope.Session.ShowHelp(scope)) return;
        string? name = (_tree.SelectedNode?.Tag as ScopeNode)?.DisplayName;
        RendarenMessageBox.Show(this, name == null ? Strings.MainForm_NoHelpAvailableNoSnapInSelected : Strings.MainForm_NoHelpIsAvailableFor + " " + name, Text);
    }

    /// <summary>The extension scripts that fit the selected snap-in, run through the script dialog.</summary>
    private void RunScript()
    {
        if (_tree.SelectedNode?.Tag is not ScopeNode scope) return;
        // A built-in ActiveX node edits its control's script instead, keeping the edit only on OK.
        if (scope.Session.ComponentData is BuiltInActiveX activeX)
        {
            using var editor = new ControlScriptDialog(scope.DisplayName, activeX.Script, _console.FilePath, () => activeX.LiveControl);
            if (editor.ShowDialog(this) == DialogResult.OK) activeX.Script = editor.Script;
            return;
        }
        // Reloaded on each run so scripts changed on disk are seen; the first matching script is
        // used.
        _extensions.Reload();
        var context = ContextFor(scope);
        var script = _extensions.Scripts.FirstOrDefault(s => s.Matches(context));
        // With no match, shows the extensions title followed by the catalog's problems.
        if (script == null) { RendarenMessageBox.Show(this, string.Join(Environment.NewLine, [Strings.Extensions_Title, .. _extensions.Problems]), Text); return; }
        using var dialog = new ExtensionScriptDialog(_extensions, script, context);
        dialog.ShowDialog(this);
    }

    internal ExtensionContext ContextFor(ScopeNode scope)
    {
        var item = new ExtensionItem(scope.DisplayName, scope.DisplayName, NodeType(scope), new Dictionary<string, string>());
        var results = SelectedResults(scope);
        // Selected result rows become the targets with kind "result"; with none selected, the node
        // itself is the single target with kind "node".
        return new ExtensionContext(new ExtensionSnapIn(scope.Session.Info.Clsid, scope.Session.Info.Name), item, results.Length > 0 ? results : [item], results.Length > 0 ? "result" : "node",
            new ExtensionConsole(_console.FilePath ?? "", _console.RootName), Environment.MachineName);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unhooks the FX host events, closes any FX view and disposes the update queue before the
        // console goes, so no late update reaches a disposed console.
        LeaveSnapInConsole();
        _console.Dispose();
        base.OnFormClosed(e);
    }
}
