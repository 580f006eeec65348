/*
 * Implements the console-side COM interfaces a snap-in calls back into, keeping what they build in
 * the session and in the shared console. Namespace calls create, place and remove ScopeNodes
 * registered by id in the console's item table. Result-data and header calls fill Rows and
 * Columns, which ShowResults clears whenever another node is shown. Namespace and result changes
 * queue a window update through ScopeChanged or ResultsChanged instead of redrawing at once. Verb
 * states, the default verb, attached toolbars and a pending property sheet are kept per session.
 * Property sheets need CreatePropertySheet, then AddPrimaryPages, then Show, in that order.
 */
using System.Runtime.InteropServices;
using RENDAREN.MMC.Interop;
using RENDAREN.UI.WinForms;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// The console side of the snap-in protocol as MMC hands it to a snap-in: the session is the console passed to
/// IComponentData.Initialize and IComponent.Initialize, and through it the snap-in reaches the namespace
/// (IConsoleNameSpace2), the result list (IResultData, IHeaderCtrl), verbs, image lists, toolbars, property sheets
/// and help. What it inserts becomes <see cref="ScopeNode"/>s and <see cref="ResultRow"/>s that the console window shows.
/// </summary>
[ComVisible(true)]
internal sealed partial class SnapInSession : IConsole3, IConsoleNameSpace2, IResultData, IHeaderCtrl, IConsoleVerb, IControlbar, IPropertySheetProvider, IDisplayHelp
{
    /// <summary>
    /// E_FAIL and E_NOTIMPL are the HRESULTs thrown back through COMException. LVIS_SELECTED is the
    /// selection bit in RESULTDATAITEM.nState, and RSI_DESCENDING is the sort-options bit for
    /// reversed order.
    /// </summary>
    private const int E_FAIL = unchecked((int)0x80004005), E_NOTIMPL = unchecked((int)0x80004001), LVIS_SELECTED = 0x2, RSI_DESCENDING = 0x1;
    /// <summary>
    /// Shared by all sessions and bumped atomically, so result item ids are unique across sessions
    /// and never 0. FindItemByLParam and GetItem treat 0 as no item.
    /// </summary>
    private static long s_lastRow;
    /// <summary>
    /// Verb states for the current selection, stored as flag sets. A verb never set reads as no
    /// flags, and ShowResults clears them all.
    /// </summary>
    private readonly Dictionary<MMC_CONSOLE_VERB, MMC_BUTTON_STATE> _verbs = [];
    private readonly List<SnapInSession> _extensions = [];
    private MMC_CONSOLE_VERB _defaultVerb;
    /// <summary>
    /// The sheet between CreatePropertySheet and Show. Show takes it atomically, so a second Show
    /// without a new CreatePropertySheet fails with E_FAIL.
    /// </summary>
    private PendingSheet? _sheet;
    private ImageListAdapter? _scopeImages, _resultImages;
    /// <summary>
    /// Reserved from the console on first use of ImageBase and then kept, so the snap-in's images
    /// keep one offset for the session's life.
    /// </summary>
    private int? _imageBase;
    /// <summary>
    /// Reset by ShowHelp and set by ShowTopic, which the snap-in calls while it handles
    /// MMCN_CONTEXTHELP.
    /// </summary>
    private bool _helpShown;

    private sealed record PendingSheet(string Title, bool Wizard, object DataObject)
    {
        /// <summary>
        /// Pages collects the pages the snap-in adds. Handles records the notify handles created
        /// for them, all released once the sheet is done.
        /// </summary>
        public PropertySheetCallback Pages { get; } = new();
        public List<IntPtr> Handles { get; } = [];
    }

    /// <summary>The result list's columns as the snap-in inserted them (IHeaderCtrl); empty leaves the console's own.</summary>
    public List<(string Title, int Format, int Width)> Columns { get; } = [];
    /// <summary>The result items the snap-in inserted for the node it shows (IResultData).</summary>
    public List<ResultRow> Rows { get; } = [];
    /// <summary>The snap-in's node whose result items show; null while none is selected.</summary>
    public ScopeNode? Shown { get; private set; }
    /// <summary>The toolbars the snap-in attached for the selection (IControlbar.Attach).</summary>
    public List<SnapInToolbar> Toolbars { get; } = [];
    /// <summary>Where the snap-in's image indexes start in the console's image lists.</summary>
    public int ImageBase => _imageBase ??= _console.ReserveImages();

    /// <summary>
    /// An unknown id throws ArgumentException, which COM interop hands back to the snap-in as a
    /// failed HRESULT.
    /// </summary>
    private ScopeNode Node(nint item) => _console.Items.TryGetValue(item, out var node) ? node : throw new ArgumentException($"No scope item 0x{item:X}.");
    private ResultRow Row(nint item) => Rows.Find(r => r.ItemId == item) ?? throw new ArgumentException($"No result item 0x{item:X}.");
    /// <summary>
    /// A null node, such as the parent of a top-level node, queues nothing.
    /// </summary>
    private void ScopeChanged(ScopeNode? node) { if (node != null) _console.Window?.QueueUpdate(node); }
    private void ResultsChanged() => _console.Window?.QueueUpdate(this);

    /// <summary>Sends a notification about a scope node to the snap-in (or its view) with the node's data object; a COM error is traced.</summary>
    private void Notify(bool view, ScopeNode node, MMC_NOTIFY_TYPE @event, nint arg, nint param)
    {
        // Only COMException is caught and traced; any other exception from the snap-in propagates
        // to the caller. A session without a view or without ComponentData sends nothing.
        try
        {
            var data = TryGetScopeDataObject(node);
            if (view) Component?.Notify(data!, @event, arg, param);
            else ComponentData?.Notify(data!, @event, arg, param);
        }
        catch (COMException e) { SnapInDiagnostics.Trace($"SnapInSession: {@event} to '{Info.Name}' failed: {e.Message}"); }
    }

    private static void WithPointer<T>(object target, Action<nint> use)
    {
        // GetComInterfaceForObject returns an AddRef'd pointer, released even when use throws. The
        // pointer is valid only inside the callback.
        nint pointer = Marshal.GetComInterfaceForObject(target, typeof(T));
        try { use(pointer); } finally { Marshal.Release(pointer); }
    }

    /// <summary>Asks the snap-in once for a node's children (MMCN_EXPAND); an FX node's children come from its own scope node.</summary>
    public void Expand(ScopeNode node)
    {
        // Expanded is set before the notification, so an Expand the snap-in makes back into the
        // console while handling MMCN_EXPAND does not notify it twice. A destroyed session is
        // never asked.
        if (node.Expanded || IsDestroyed) return;
        node.Expanded = true;
        // FX children are added before MMCN_EXPAND goes out. When TryExpand fails, no children are
        // added but the notification is still sent.
        if (Fx != null && node.FxNode is { } fxNode && FxSnapInHost.TryExpand(Fx, fxNode))
            foreach (var child in FxSnapInHost.GetChildren(fxNode))
                node.Children.Add(new ScopeNode(this, node) { Inserted = true, FxNode = child, Text = FxSnapInHost.GetDisplayName(child), Image = FxSnapInHost.GetRawImageIndex(child) });
        // arg 1 says the node is expanding; param is the node's id, the HSCOPEITEM the snap-in
        // inserts under.
        Notify(false, node, MMC_NOTIFY_TYPE.MMCN_EXPAND, 1, node.Id);
    }

    /// <summary>
    /// Shows a node's result items: the view is told the last node hides, then gets MMCN_ADD_IMAGES, MMCN_SHOW and
    /// MMCN_SELECT, and inserts the node's columns and items; null only hides.
    /// </summary>
    public void ShowResults(ScopeNode? node)
    {
        // The previous node first gets MMCN_SHOW with arg 0 (hiding), and its toolbars are
        // detached, before any state is cleared.
        if (Shown is { } last) { Notify(true, last, MMC_NOTIFY_TYPE.MMCN_SHOW, 0, last.Id); SelectForToolbars(last, false); }
        // Cleared before the new node's notifications so the items and columns the snap-in inserts
        // during MMCN_SHOW land in empty lists.
        Rows.Clear(); Columns.Clear(); _verbs.Clear(); _defaultVerb = MMC_CONSOLE_VERB.MMC_VERB_NONE;
        Shown = node;
        // Without a view, Shown is still set but the lists stay empty.
        if (node == null || Component == null) return;
        // The result image list goes in arg as an IImageList pointer that is valid only during
        // this notification.
        WithPointer<IImageList>(ResultImages, images => Notify(true, node, MMC_NOTIFY_TYPE.MMCN_ADD_IMAGES, images, node.Id));
        Notify(true, node, MMC_NOTIFY_TYPE.MMCN_SHOW, 1, node.Id);
        Notify(true, node, MMC_NOTIFY_TYPE.MMCN_SELECT, 0x10001 /* scope item, selected */, 0);
        SelectForToolbars(node, true);
    }

    /// <summary>Tells the view's IExtendControlbar of the selection, so it attaches (or detaches) its toolbars.</summary>
    private void SelectForToolbars(ScopeNode node, bool selected)
    {
        // With no IExtendControlbar or no data object it returns before notifying, and then also
        // leaves attached toolbars in place.
        if (_component is not IExtendControlbar controlbar || TryGetScopeDataObject(node) is not { } data) return;
        nint pointer = Marshal.GetIUnknownForObject(data);
        try { controlbar.ControlbarNotify(MMC_NOTIFY_TYPE.MMCN_SELECT, selected ? 0x10001 : 0x1, pointer); }
        catch (COMException e) { SnapInDiagnostics.Trace($"SnapInSession: ControlbarNotify to '{Info.Name}' failed: {e.Message}"); }
        finally { Marshal.Release(pointer); }
        // Iterates a copy because Detach removes entries from Toolbars.
        if (!selected) foreach (var toolbar in Toolbars.ToList()) Detach(toolbar);
    }

    /// <summary>Whether the snap-in enabled a verb for the selection (IConsoleVerb).</summary>
    public bool VerbEnabled(MMC_CONSOLE_VERB verb) => (_verbs.GetValueOrDefault(verb) & (MMC_BUTTON_STATE.ENABLED | MMC_BUTTON_STATE.HIDDEN)) == MMC_BUTTON_STATE.ENABLED;

    /// <summary>Runs a verb on a node the snap-in inserted: delete and refresh go to its view (MMCN_DELETE, MMCN_REFRESH); an FX node refreshes itself.</summary>
    public void RunVerb(ScopeNode node, MMC_CONSOLE_VERB verb)
    {
        // An FX node's refresh skips the verb table entirely. Otherwise the verb must be enabled
        // and not hidden; delete maps to MMCN_DELETE and every other verb to MMCN_REFRESH.
        if (verb == MMC_CONSOLE_VERB.MMC_VERB_REFRESH && Fx != null && node.FxNode is { } fxNode) FxSnapInHost.RefreshScopeNode(Fx, fxNode);
        else if (VerbEnabled(verb)) Notify(true, node, verb == MMC_CONSOLE_VERB.MMC_VERB_DELETE ? MMC_NOTIFY_TYPE.MMCN_DELETE : MMC_NOTIFY_TYPE.MMCN_REFRESH, 0, 0);
    }

    /// <summary>Double-click or Enter on a result item: the view gets the default verb's notification (MMCN_DELETE, MMCN_REFRESH), else MMCN_DBLCLICK, with the item's data object; a COM error is traced.</summary>
    public void RunDefaultVerb(ResultRow row)
    {
        if (Component is not { } component) return;
        // MMC_VERB_NONE, and any default verb other than delete or refresh, send MMCN_DBLCLICK.
        var @event = _defaultVerb switch { MMC_CONSOLE_VERB.MMC_VERB_DELETE => MMC_NOTIFY_TYPE.MMCN_DELETE, MMC_CONSOLE_VERB.MMC_VERB_REFRESH => MMC_NOTIFY_TYPE.MMCN_REFRESH, _ => MMC_NOTIFY_TYPE.MMCN_DBLCLICK };
        // The data object is fetched for the row's cookie as a result item (CCT_RESULT), not for
        // the shown scope node.
        try { component.QueryDataObject(row.Cookie, DATA_OBJECT_TYPES.CCT_RESULT, out var data); component.Notify(data, @event, IntPtr.Zero, IntPtr.Zero); }
        catch (COMException e) { SnapInDiagnostics.Trace($"SnapInSession: {@event} to '{Info.Name}' failed: {e.Message}"); }
    }

    /// <summary>Asks the view for help on the node (MMCN_CONTEXTHELP); true when the snap-in showed a topic (IDisplayHelp).</summary>
    public bool ShowHelp(ScopeNode node)
    {
        // Reset first so that only a ShowTopic call made during this notification makes the method
        // return true.
        _helpShown = false;
        Notify(true, node, MMC_NOTIFY_TYPE.MMCN_CONTEXTHELP, 0, 0);
        return _helpShown;
    }

    /// <summary>A result item's text in a column: the text it was inserted with, else the snap-in's (IComponent.GetDisplayInfo).</summary>
    public string ResultText(ResultRow row, int column) => column == 0 && row.ColumnCache.TryGetValue(0, out var text) ? text : DisplayInfo(false, row.Cookie, column);

    /// <summary>The text the view gives for a column of a result item or of a scope item shown in the list.</summary>
    public string DisplayInfo(bool scopeItem, nint cookie, int column)
    {
        // Without a view every column reads as an empty string. A null str left by the view gives
        // an empty string too.
        if (Component is not { } component) return "";
        var item = new RESULTDATAITEM { mask = MmcConsts.RDI_STR, bScopeItem = scopeItem, lParam = cookie, nCol = column };
        component.GetDisplayInfo(ref item);
        return item.str == 0 ? "" : Marshal.PtrToStringUni(item.str) ?? "";
    }

    /// <summary>Where the node's image is in the console's scope images; -1 when the snap-in wrote none there.</summary>
    public int ScopeImageIndex(ScopeNode node) => node.Image >= 0 && ScopeImages.HasImageAt(ImageBase, node.Image) ? ImageBase + node.Image : -1;
    public int ResultImageIndex(int image) => image >= 0 && ResultImages.HasImageAt(ImageBase, image) ? ImageBase + image : -1;

    /// <summary>
    /// Created on first use. The base is passed as a delegate, so reserving it is deferred until
    /// the adapter needs it.
    /// </summary>
    private ImageListAdapter ScopeImages => _scopeImages ??= _console.ScopeImageList.BoundTo(() => ImageBase);
    private ImageListAdapter ResultImages => _resultImages ??= _console.ResultImageList.BoundTo(() => ImageBase);

    /// <summary>An FX snap-in's own images, written once into the console's lists from its image base.</summary>
    public void LoadFxImages()
    {
        // A ScopeImageBase of 0 or more means the images were already written, which keeps this to
        // once per FX snap-in. Scope and result lists share one base.
        if (Fx == null || Fx.ScopeImageBase >= 0) return;
        Fx.ScopeImageBase = Fx.ResultImageBase = ImageBase;
        var small = FxSnapInHost.GetImages(Fx, "SmallImages");
        var large = FxSnapInHost.GetImages(Fx, "LargeImages");
        for (int i = 0; i < small.Count; i++)
        {
            ScopeImages.SetImageAt(ImageBase, i, small[i]);
            // Each small image is paired with the large image at the same index when there is one.
            // Large images beyond the count of small ones are not written.
            ResultImages.SetImageAt(ImageBase, i, small[i], i < large.Count ? large[i] : null);
        }
    }

    // ---- IConsole, IConsole2, IConsole3 ----
    public void SetHeader(nint pHeader) { }   // ignored since MMC 1.1: a view's header is its IHeaderCtrl
    public void SetToolbar(nint pToolbar) { }   // likewise: toolbars come through IControlbar
    /// <summary>
    /// The session itself is the result view object.
    /// </summary>
    public void QueryResultView(out object pUnknown) => pUnknown = this;
    /// <summary>
    /// The pointer is AddRef'd by GetComInterfaceForObject; the snap-in owns that reference.
    /// </summary>
    public void QueryScopeImageList(out nint ppImageList) => ppImageList = Marshal.GetComInterfaceForObject(ScopeImages, typeof(IImageList));
    public void QueryResultImageList(out nint ppImageList) => ppImageList = Marshal.GetComInterfaceForObject(ResultImages, typeof(IImageList));
    /// <summary>
    /// Only this session's own view gets MMCN_VIEW_CHANGE, with data and hint passed through
    /// unchanged.
    /// </summary>
    public void UpdateAllViews(object lpDataObject, nint data, nint hint) => _component?.Notify(lpDataObject, MMC_NOTIFY_TYPE.MMCN_VIEW_CHANGE, data, hint);
    /// <summary>
    /// The low nibble selects the buttons and the next nibble the icon. MB_YESNO|MB_ICONQUESTION
    /// (0x24) gives buttons 4 (YesNo) and icon 0x20 (Question). The DialogResult is returned as the
    /// Win32 ID value.
    /// </summary>
    public void MessageBox(string lpszText, string lpszTitle, uint fuStyle, out int piRetval) =>
        piRetval = (int)RendarenMessageBox.Show(_console.Window, lpszText, lpszTitle, (MessageBoxButtons)(fuStyle & 0xF), (MessageBoxIcon)(fuStyle & 0xF0));
    public void QueryConsoleVerb(out nint ppConsoleVerb) => ppConsoleVerb = Marshal.GetComInterfaceForObject(this, typeof(IConsoleVerb));
    public void SelectScopeItem(nint hScopeItem) => _console.Window?.Select(Node(hScopeItem));
    public void GetMainWindow(out nint phwnd) => phwnd = _console.Window?.Handle ?? IntPtr.Zero;
    public void NewWindow(nint hScopeItem, uint lOptions) => throw new COMException(null, E_NOTIMPL);   // the console has one window
    /// <summary>
    /// The snap-in is asked for children only on the first call. The window then expands or
    /// collapses as bExpand says.
    /// </summary>
    public void Expand(nint hItem, bool bExpand) { Expand(Node(hItem)); _console.Window?.ExpandNode(Node(hItem), bExpand); }
    public int IsTaskpadViewPreferred() => 1;   // S_FALSE: the console shows standard views
    public void SetStatusText(string pszStatusText) => _console.Window?.SetStatus(pszStatusText);
    /// <summary>
    /// Returns S_OK as soon as the rename starts, without waiting for the new name.
    /// </summary>
    public int RenameScopeItem(nint hScopeItem) { _console.Window?.BeginRename(Node(hScopeItem)); return 0; }

    // ---- IConsoleNameSpace2 ----
    public void InsertItem(ref SCOPEDATAITEM item)
    {
        // relativeID names the parent unless SDI_PREVIOUS or SDI_NEXT marks it as a sibling. A
        // sibling of a top-level node has no parent, so it goes into the console's roots.
        var relative = Node(item.relativeID);
        bool sibling = (item.mask & (MmcConsts.SDI_PREVIOUS | MmcConsts.SDI_NEXT)) != 0;
        var parent = sibling ? relative.Parent : relative;
        var siblings = parent?.Children ?? _console.Roots;
        // The constructor already registers the node in the console's item table by its new id.
        var node = new ScopeNode(this, parent) { Inserted = true };
        Apply(node, item);
        // SDI_FIRST is checked first and places the node at 0. SDI_PREVIOUS puts it right after
        // relative, so with [A,B,C] and relative B it lands at 2, giving [A,B,new,C]. SDI_NEXT
        // puts it right before relative. Without these flags it is appended.
        siblings.Insert((item.mask & MmcConsts.SDI_FIRST) != 0 ? 0 : (item.mask & MmcConsts.SDI_PREVIOUS) != 0 ? siblings.IndexOf(relative) + 1
            : (item.mask & MmcConsts.SDI_NEXT) != 0 ? siblings.IndexOf(relative) : siblings.Count, node);
        // The new HSCOPEITEM is written back so the snap-in can address the node later.
        item.ID = node.Id;
        ScopeChanged(parent);
    }

    private static void Apply(ScopeNode node, in SCOPEDATAITEM item)
    {
        if ((item.mask & MmcConsts.SDI_PARAM) != 0) node.Cookie = item.lParam;
        // MMC_CALLBACK stores null, so DisplayName asks the snap-in for the name through its
        // cookie.
        if ((item.mask & MmcConsts.SDI_STR) != 0) node.Text = item.displayname == MmcConsts.MMC_CALLBACK ? null : Marshal.PtrToStringUni(item.displayname);
        if ((item.mask & MmcConsts.SDI_IMAGE) != 0) node.Image = item.nImage;
        if ((item.mask & MmcConsts.SDI_CHILDREN) != 0) node.HasChildren = item.cChildren != 0;
    }

    public void DeleteItem(nint hItem, int fDeleteThis)
    {
        var node = Node(hItem);
        // Forget removes ids from the item table for a node and every descendant, inserted or not.
        void Forget(ScopeNode n) { _console.Items.Remove(n.Id); n.Children.ForEach(Forget); }
        // Only inserted children are removed; nodes that came from the console file stay.
        node.Children.Where(c => c.Inserted).ToList().ForEach(Forget);
        node.Children.RemoveAll(c => c.Inserted);
        // With fDeleteThis 0, or for a node the snap-in did not insert, only its inserted children
        // go.
        if (fDeleteThis == 0 || !node.Inserted) { ScopeChanged(node); return; }
        (node.Parent?.Children ?? _console.Roots).Remove(node);
        Forget(node);
        ScopeChanged(node.Parent);
    }

    public void SetItem(ref SCOPEDATAITEM item) { var node = Node(item.ID); Apply(node, item); ScopeChanged(node); }

    public void GetItem(ref SCOPEDATAITEM item)
    {
        var node = Node(item.ID);
        if ((item.mask & MmcConsts.SDI_PARAM) != 0) item.lParam = node.Cookie;
        if ((item.mask & MmcConsts.SDI_IMAGE) != 0) item.nImage = node.Image;
        // cChildren reports the actual number of child nodes, not the HasChildren flag.
        if ((item.mask & MmcConsts.SDI_CHILDREN) != 0) item.cChildren = node.Children.Count;
    }

    /// <summary>
    /// A missing node answers 0 for both item and cookie, which is how the snap-in learns there is
    /// none.
    /// </summary>
    private static void Answer(ScopeNode? node, out nint item, out nint cookie) { item = node?.Id ?? 0; cookie = node?.Cookie ?? 0; }
    public void GetChildItem(nint item, out nint pItemChild, out nint pCookie) => Answer(Node(item).Children.FirstOrDefault(), out pItemChild, out pCookie);
    public void GetParentItem(nint item, out nint pItemParent, out nint pCookie) => Answer(Node(item).Parent, out pItemParent, out pCookie);
    public void GetNextItem(nint item, out nint pItemNext, out nint pCookie)
    {
        var node = Node(item);
        var siblings = node.Parent?.Children ?? _console.Roots;
        // For the last sibling, ElementAtOrDefault gives null, so the answer is 0.
        Answer(siblings.ElementAtOrDefault(siblings.IndexOf(node) + 1), out pItemNext, out pCookie);
    }

    public void Expand(nint hItem) { var node = Node(hItem); Expand(node); ScopeChanged(node); }

    /// <summary>Loads a namespace extension under a node (unless the console file turned it off for this snap-in) and lets it insert its items there.</summary>
    public void AddExtension(nint hItem, ref Guid lpClsid)
    {
        var node = Node(hItem);
        // The console file can turn off a specific extension for this snap-in's CLSID. The call
        // then returns quietly and loads nothing.
        if (Saved?.SavedState.ExtensionSelection is { } selection && !selection.IsEnabled(Info.Clsid, lpClsid)) return;
        // A CLSID missing from the registry is still tried, with its braced CLSID as the name.
        var extension = Create(_console, SnapInRegistry.Find(lpClsid) ?? new SnapInInfo { Clsid = lpClsid, Name = lpClsid.ToString("B") }, null);
        // A failed load goes back to the snap-in as E_FAIL, carrying the reason as the message.
        if (extension.UnavailableReason != null) throw new COMException(extension.UnavailableReason, E_FAIL);
        _extensions.Add(extension);
        // The extension inserts its items under the parent's node when it gets MMCN_EXPAND for it.
        extension.ComponentData!.Notify(TryGetScopeDataObject(node)!, MMC_NOTIFY_TYPE.MMCN_EXPAND, (nint)1, node.Id);
        ScopeChanged(node);
    }

    // ---- IResultData ----
    public void InsertItem(ref RESULTDATAITEM item)
    {
        // Without RDI_IMAGE the image is -1, meaning none.
        var row = new ResultRow { ItemId = (nint)Interlocked.Increment(ref s_lastRow), Cookie = item.lParam, Session = this, ImageIndex = (item.mask & MmcConsts.RDI_IMAGE) != 0 ? item.nImage : -1 };
        // Text given as MMC_CALLBACK is not cached, so ResultText asks the view for it.
        if ((item.mask & MmcConsts.RDI_STR) != 0 && item.str != MmcConsts.MMC_CALLBACK) row.ColumnCache[0] = Marshal.PtrToStringUni(item.str) ?? "";
        // The index is clamped into range. With 3 rows, nIndex 10 appends at 3 and nIndex -2
        // inserts at 0.
        Rows.Insert((item.mask & MmcConsts.RDI_INDEX) != 0 ? Math.Min(Math.Max(item.nIndex, 0), Rows.Count) : Rows.Count, row);
        item.itemID = row.ItemId;
        ResultsChanged();
    }

    /// <summary>
    /// nCol is not used; the whole row is removed.
    /// </summary>
    void IResultData.DeleteItem(nint itemID, int nCol) { Rows.Remove(Row(itemID)); ResultsChanged(); }

    public int FindItemByLParam(nint lParam, out nint pItemID)
    {
        pItemID = Rows.Find(r => r.Cookie == lParam)?.ItemId ?? IntPtr.Zero;
        // 0 is S_OK. An unmatched cookie returns E_FAIL with pItemID 0.
        return pItemID == 0 ? E_FAIL : 0;
    }

    public void DeleteAllRsltItems() { Rows.Clear(); ResultsChanged(); }

    public void SetItem(ref RESULTDATAITEM item)
    {
        var row = Row(item.itemID);
        if ((item.mask & MmcConsts.RDI_PARAM) != 0) row.Cookie = item.lParam;
        if ((item.mask & MmcConsts.RDI_IMAGE) != 0) row.ImageIndex = item.nImage;
        if ((item.mask & MmcConsts.RDI_STR) != 0)
            if (item.str == MmcConsts.MMC_CALLBACK) row.ColumnCache.Remove(0); else row.ColumnCache[0] = Marshal.PtrToStringUni(item.str) ?? "";
        ResultsChanged();
    }

    public void GetItem(ref RESULTDATAITEM item)
    {
        // An itemID of 0 together with RDI_INDEX looks the row up by position instead of id.
        var row = (item.mask & MmcConsts.RDI_INDEX) != 0 && item.itemID == 0 ? Rows[item.nIndex] : Row(item.itemID);
        item.itemID = row.ItemId;
        item.lParam = row.Cookie;
        item.nImage = row.ImageIndex;
        // Of the list-view states, only the selected bit is reported.
        item.nState = _console.Window?.IsSelected(row) == true ? (uint)LVIS_SELECTED : 0;
    }

    public void GetNextItem(ref RESULTDATAITEM item)
    {
        // The search starts after nIndex, so an nIndex of -1 begins at row 0. With LVIS_SELECTED
        // set in nState, only selected rows match.
        for (int i = item.nIndex + 1; i < Rows.Count; i++)
            if ((item.nState & LVIS_SELECTED) == 0 || _console.Window?.IsSelected(Rows[i]) == true)
            {
                (item.nIndex, item.itemID, item.lParam, item.bScopeItem) = (i, Rows[i].ItemId, Rows[i].Cookie, false);
                return;
            }
        // nIndex -1 tells the snap-in there is no further match.
        item.nIndex = -1;
    }

    public void ModifyItemState(int nIndex, nint itemID, uint uAdd, uint uRemove)
    {
        // Only the selected bit is acted on; other state bits in uAdd and uRemove are ignored.
        if (((uAdd | uRemove) & LVIS_SELECTED) != 0) _console.Window?.SelectRow(itemID == 0 ? Rows[nIndex] : Row(itemID), (uAdd & LVIS_SELECTED) != 0);
    }

    /// <summary>
    /// The removed styles are cleared first and the added ones set after, so a style named in both
    /// ends up set.
    /// </summary>
    public void ModifyViewStyle(MMC_RESULT_VIEW_STYLE add, MMC_RESULT_VIEW_STYLE remove) { if (_console.Window != null) _console.Window.ResultStyle = _console.Window.ResultStyle & ~remove | add; }
    /// <summary>
    /// Any mode outside 0 to 3 falls back to Details.
    /// </summary>
    public void SetViewMode(int lViewMode) { if (_console.Window != null) _console.Window.ResultView = lViewMode is >= 0 and <= 3 ? (View)lViewMode : View.Details; }
    public void GetViewMode(out int lViewMode) => lViewMode = (int)(_console.Window?.ResultView ?? View.Details);
    /// <summary>
    /// The row is looked up only so an unknown id throws. Then a redraw is queued.
    /// </summary>
    public void UpdateItem(nint itemID) { Row(itemID); ResultsChanged(); }

    /// <summary>Sorts the result items by a column: through the view's IResultDataCompare when it has one, else by the column's text.</summary>
    public void Sort(int nColumn, uint dwSortOptions, nint lUserParam)
    {
        // The comparer is disposed when the sort ends. Without a view, or without one the view
        // supports, rows sort by column text, ignoring case in the current culture.
        using var comparer = _component == null ? null : SnapInResultComparer.TryCreate(_component);
        // Descending multiplies every comparison by -1, so the same comparer serves both orders.
        int sign = (dwSortOptions & RSI_DESCENDING) != 0 ? -1 : 1;
        Rows.Sort((a, b) => sign * (comparer?.Compare(lUserParam, a.Cookie, b.Cookie, nColumn)
            ?? string.Compare(ResultText(a, nColumn), ResultText(b, nColumn), StringComparison.CurrentCultureIgnoreCase)));
        ResultsChanged();
    }

    public void SetDescBarText(string DescText) => _console.Window?.SetStatus(DescText);
    public void SetItemCount(int nItemCount, uint dwOptions) => throw new COMException(null, E_NOTIMPL);   // virtual lists need IResultOwnerData

    // ---- IHeaderCtrl ----
    public void InsertColumn(int nCol, string title, int nFormat, int nWidth) { Columns.Insert(Math.Min(nCol, Columns.Count), (title, nFormat, nWidth)); ResultsChanged(); }
    public void DeleteColumn(int nCol) { Columns.RemoveAt(nCol); ResultsChanged(); }
    /// <summary>
    /// Tuples are values, so the changed copy is written back into the list.
    /// </summary>
    public void SetColumnText(int nCol, string title) { Columns[nCol] = Columns[nCol] with { Title = title }; ResultsChanged(); }
    public void GetColumnText(int nCol, out string pText) => pText = Columns[nCol].Title;
    public void SetColumnWidth(int nCol, int nWidth) { Columns[nCol] = Columns[nCol] with { Width = nWidth }; ResultsChanged(); }
    public void GetColumnWidth(int nCol, out int pWidth) => pWidth = Columns[nCol].Width;

    // ---- IConsoleVerb ----
    public void GetVerbState(MMC_CONSOLE_VERB eCmdID, MMC_BUTTON_STATE nState, out bool pState) => pState = (_verbs.GetValueOrDefault(eCmdID) & nState) != 0;
    /// <summary>
    /// Setting ORs the bits into the verb's state and clearing masks them out, leaving its other
    /// bits unchanged.
    /// </summary>
    public void SetVerbState(MMC_CONSOLE_VERB eCmdID, MMC_BUTTON_STATE nState, bool bState) =>
        _verbs[eCmdID] = bState ? _verbs.GetValueOrDefault(eCmdID) | nState : _verbs.GetValueOrDefault(eCmdID) & ~nState;
    public void SetDefaultVerb(MMC_CONSOLE_VERB eCmdID) => _defaultVerb = eCmdID;
    public void GetDefaultVerb(out MMC_CONSOLE_VERB peCmdID) => peCmdID = _defaultVerb;

    // ---- IControlbar: toolbars only ----
    public void Create(MMC_CONTROL_TYPE nType, nint pExtendControlbar, out nint ppUnknown)
    {
        // Only toolbars are supported; any other control type fails with E_NOTIMPL.
        if (nType != MMC_CONTROL_TYPE.TOOLBAR) throw new COMException(null, E_NOTIMPL);
        // The toolbar keeps the snap-in's IExtendControlbar so that button clicks go back to it.
        ppUnknown = Marshal.GetComInterfaceForObject(new SnapInToolbar((IExtendControlbar)Marshal.GetObjectForIUnknown(pExtendControlbar), this), typeof(IToolbar));
    }

    public void Attach(MMC_CONTROL_TYPE nType, nint lpUnknown)
    {
        // Pointers that are not this host's toolbars, and toolbars already attached, are ignored.
        if (Marshal.GetObjectForIUnknown(lpUnknown) is not SnapInToolbar toolbar || Toolbars.Contains(toolbar)) return;
        Toolbars.Add(toolbar);
        _console.Window?.ShowToolbar(toolbar.Strip, true);
    }

    public void Detach(nint lpUnknown) { if (Marshal.GetObjectForIUnknown(lpUnknown) is SnapInToolbar toolbar) Detach(toolbar); }

    private void Detach(SnapInToolbar toolbar)
    {
        if (Toolbars.Remove(toolbar)) _console.Window?.ShowToolbar(toolbar.Strip, false);
    }

    // ---- IPropertySheetProvider ----
    public void CreatePropertySheet(string title, bool type, nint cookie, object pDataObject, uint dwOptions) => _sheet = new PendingSheet(title, !type, pDataObject);
    /// <summary>
    /// Returns S_FALSE, telling the snap-in no sheet for the item is open.
    /// </summary>
    public int FindPropertySheet(nint hItem, object lpComponent, object lpDataObject) => 1;   // S_FALSE: the console's sheets are modal, none is open
    public void AddPrimaryPages(object lpUnknown, bool bCreateHandle, nint hNotifyWindow, bool bScopePane)
    {
        // Fails with E_FAIL without a pending sheet from CreatePropertySheet, or when the object
        // cannot supply pages.
        if (_sheet is not { } sheet || lpUnknown is not IExtendPropertySheet extend) throw new COMException(null, E_FAIL);
        // A notify handle is created only when the snap-in asks for one. It is recorded in the
        // sheet so Show can release it.
        extend.CreatePropertyPages(sheet.Pages, bCreateHandle ? PropertyChangeNotifications.CreateHandle(_console, this, lpUnknown, bScopePane, sheet.Handles) : 0, sheet.DataObject);
    }
    public void AddExtensionPages() { }   // property-page extensions are not loaded
    public void Show(nint window, int page)
    {
        // The pending sheet is taken atomically, so it is cleared even if showing fails.
        if (Interlocked.Exchange(ref _sheet, null) is not { } sheet) throw new COMException(null, E_FAIL);
        // With no pages, or off Windows, nothing is shown, but the handles are still released.
        try { if (OperatingSystem.IsWindows() && sheet.Pages.Pages.Count > 0) ShowSheet(sheet, window, page); }
        finally { PropertyChangeNotifications.ReleaseHandles(sheet.Handles); }
    }

    // ---- IDisplayHelp ----
    public void ShowTopic(string pszHelpTopic)
    {
        // Set before opening, so a topic the snap-in asked for counts as shown even when the help
        // file is missing.
        _helpShown = true;
        // A message appears only when HelpViewer names the missing file.
        if (!HelpViewer.Open(pszHelpTopic, out var missing) && missing != null)
            RendarenMessageBox.Show(_console.Window, string.Format(Strings.MmcConsole_TheHelpFileIsNotInstalledOnThisSystem, missing), Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}

/// <summary>A snap-in's toolbar (IControlbar.Create): its buttons in a strip the console window shows while it is attached.</summary>
[ComVisible(true)]
internal sealed class SnapInToolbar(IExtendControlbar owner, SnapInSession session) : IToolbar
{
    /// <summary>
    /// Bits read from MMCBUTTON.fsState and fsType.
    /// </summary>
    private const byte TBSTATE_CHECKED = 0x1, TBSTATE_ENABLED = 0x4, TBSTATE_HIDDEN = 0x8, TBSTYLE_SEP = 0x1;
    private readonly List<Image> _images = [];

    public ToolStrip Strip { get; } = new();

    public void AddBitmap(int nImages, nint hbmp, int cxSize, int cySize, int crMask)
    {
        // The strip is cut into cxSize-wide images, only while a whole image fits. With width 64
        // and cxSize 16, nImages 5 yields 4. Images append, so bitmap indexes continue across
        // calls.
        using var strip = ImageListAdapter.CopyBitmap(hbmp, crMask);
        for (int i = 0; i < nImages && (i + 1) * cxSize <= strip.Width; i++) _images.Add(strip.Clone(new Rectangle(i * cxSize, 0, cxSize, Math.Min(cySize, strip.Height)), strip.PixelFormat));
    }

    /// <summary>
    /// Buttons are appended in the order given.
    /// </summary>
    public void AddButtons(int nButtons, MMCBUTTON[] lpButtons) { for (int i = 0; i < nButtons; i++) InsertButton(Strip.Items.Count, ref lpButtons[i]); }

    public void InsertButton(int nIndex, ref MMCBUTTON lpButton)
    {
        int command = lpButton.idCommand;
        // An nBitmap outside the image list gives no image and shows the button as text.
        ToolStripItem item = (lpButton.fsType & TBSTYLE_SEP) != 0 ? new ToolStripSeparator() : new ToolStripButton(Marshal.PtrToStringUni(lpButton.lpButtonText), _images.ElementAtOrDefault(lpButton.nBitmap))
        {
            ToolTipText = Marshal.PtrToStringUni(lpButton.lpTooltipText), Checked = (lpButton.fsState & TBSTATE_CHECKED) != 0,
            DisplayStyle = lpButton.nBitmap >= 0 && lpButton.nBitmap < _images.Count ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.Text,
        };
        // The command id in Tag is how Button finds the item again.
        item.Tag = command;
        item.Enabled = (lpButton.fsState & TBSTATE_ENABLED) != 0;
        item.Visible = (lpButton.fsState & TBSTATE_HIDDEN) == 0;
        item.Click += (_, _) => Click(command);
        // An index past the end appends the button.
        Strip.Items.Insert(Math.Min(nIndex, Strip.Items.Count), item);
    }

    /// <summary>A click goes to the snap-in as MMCN_BTN_CLICK with the shown node's data object.</summary>
    private void Click(int command)
    {
        // With no shown node or no data object, the click is dropped.
        if (session.Shown is not { } node || session.TryGetScopeDataObject(node) is not { } data) return;
        nint pointer = Marshal.GetIUnknownForObject(data);
        // arg carries the node's data object and param the button's command id; the pointer is
        // released afterwards.
        try { owner.ControlbarNotify(MMC_NOTIFY_TYPE.MMCN_BTN_CLICK, pointer, command); }
        catch (COMException e) { SnapInDiagnostics.Trace($"SnapInToolbar: button {command} of '{session.Info.Name}' failed: {e.Message}"); }
        finally { Marshal.Release(pointer); }
    }

    public void DeleteButton(int nIndex) => Strip.Items.RemoveAt(nIndex);

    /// <summary>
    /// The first item with that command wins. An unknown command throws ArgumentException.
    /// </summary>
    private ToolStripItem Button(int command) => Strip.Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Tag is int id && id == command) ?? throw new ArgumentException($"No button {command}.");

    public void GetButtonState(int idCommand, MMC_BUTTON_STATE nState, out bool pState)
    {
        var item = Button(idCommand);
        pState = nState switch
        {
            MMC_BUTTON_STATE.ENABLED => item.Enabled,
            MMC_BUTTON_STATE.CHECKED => item is ToolStripButton { Checked: true },
            MMC_BUTTON_STATE.HIDDEN => !item.Available,
            _ => false,
        };
    }

    /// <summary>
    /// Only ENABLED, CHECKED and HIDDEN are applied. CHECKED has no effect on a separator.
    /// </summary>
    public void SetButtonState(int idCommand, MMC_BUTTON_STATE nState, bool bState)
    {
        var item = Button(idCommand);
        if (nState == MMC_BUTTON_STATE.ENABLED) item.Enabled = bState;
        else if (nState == MMC_BUTTON_STATE.CHECKED && item is ToolStripButton button) button.Checked = bState;
        else if (nState == MMC_BUTTON_STATE.HIDDEN) item.Available = !bState;
    }
}
