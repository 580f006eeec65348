using System.Runtime.InteropServices;
using RENDAREN.MMC.Interop;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// One loaded snap-in: its IComponentData, its view (IComponent) and its saved state. Built-in snap-ins run as
/// managed objects; the session is the console they are initialized with and serves them its string table.
/// Native snap-ins need COM activation, which only Windows has: elsewhere the session stays "not available".
/// </summary>
internal sealed partial class SnapInSession : IStringTable
{
    private readonly MmcConsole _console;
    private IComponent? _component;
    private ConsoleStringTable? _table;

    private SnapInSession(MmcConsole console, SnapInInfo info, IComponentData? data, string? unavailable)
    {
        _console = console; Info = info; ComponentData = data; UnavailableReason = unavailable;
    }

    public SnapInInfo Info { get; }
    public IComponentData? ComponentData { get; }
    /// <summary>Why the snap-in could not be loaded; null when it runs.</summary>
    public string? UnavailableReason { get; }
    public bool IsDestroyed { get; private set; }
    /// <summary>The saved node, kept whole for a snap-in that could not be loaded so that saving loses nothing.</summary>
    public MscSnapInEntry? Saved { get; init; }
    /// <summary>The loaded .NET (MMC 3.0) snap-in, for an FX snap-in that loaded.</summary>
    public FxLoadedSnapIn? Fx { get; private init; }

    /// <summary>Loads a snap-in; <paramref name="table"/> is the string table of the file it was saved in, when that is not the console's own (a mounted console).</summary>
    public static SnapInSession Create(MmcConsole console, SnapInInfo info, byte[]? state, MscSnapInEntry? saved = null, ConsoleStringTable? table = null)
    {
        IComponentData? data = BuiltInSnapIns.TryCreate(info);
        string? reason = null;
        var fx = data == null && info.IsFx ? FxSnapInHost.Load(info.Clsid, info.Name) : null;
        if (data == null)
        {
            if (fx != null) reason = fx.SnapIn == null ? info.Name + ": " + Strings.MainForm_FxCouldNotLoadSeeTraceTxt : null;
            else if (!OperatingSystem.IsWindows()) reason = string.Format(Strings.SnapInSession_CocreateinstanceReturnedNullFor, info.Name);
            else
            {
                try { data = Activator.CreateInstance(Type.GetTypeFromCLSID(info.Clsid, true)!) as IComponentData; }
                catch (Exception e) when (e is COMException or InvalidCastException or NotImplementedException) { reason = e.Message; }
                reason ??= data == null ? string.Format(Strings.SnapInSession_DoesNotImplementIcomponentdata, info.Name) : null;
            }
        }
        return data == null ? new SnapInSession(console, info, null, reason) { Saved = saved, _table = table, Fx = fx?.SnapIn }
            : Start(console, info, data, state, saved, table);
    }

    /// <summary>Starts a session on a snap-in object, as the console does once the object exists: the console is handed
    /// to it (IComponentData.Initialize) and its saved state is loaded.</summary>
    internal static SnapInSession Start(MmcConsole console, SnapInInfo info, IComponentData data, byte[]? state, MscSnapInEntry? saved = null, ConsoleStringTable? table = null)
    {
        var session = new SnapInSession(console, info, data, null) { Saved = saved, _table = table };
        data.Initialize(session);
        if (state is not { Length: > 0 }) return session;
        if (data is IPersistStreamImplementation persist) persist.Load(new ManagedStream(new MemoryStream(state)));
        else SnapInPersistence.TryLoad(data, state, info.Name);
        return session;
    }

    public MmcConsole Console => _console;

    public string DisplayName => ComponentData == null ? Fx != null ? FxSnapInHost.GetDisplayName(Fx.RootNode) : Saved?.Name ?? Info.Name : DisplayNameOf(0);

    /// <summary>The name the snap-in gives the scope item of <paramref name="cookie"/> (IComponentData.GetDisplayInfo).</summary>
    public string DisplayNameOf(nint cookie)
    {
        var item = new SCOPEDATAITEM { mask = MmcConsts.SDI_STR, lParam = cookie };
        ComponentData?.GetDisplayInfo(ref item);
        return item.displayname != IntPtr.Zero ? Marshal.PtrToStringUni(item.displayname) ?? Info.Name : Info.Name;
    }

    public IComponent? Component
    {
        get
        {
            if (_component == null && ComponentData != null)
            {
                ComponentData.CreateComponent(out object component);
                _component = (IComponent)component;
                _component.Initialize(this);
                if (_component is IExtendControlbar controlbar) WithPointer<IControlbar>(this, controlbar.SetControlbar);
            }
            return _component;
        }
    }

    /// <summary>The result view the snap-in asks for (a URL for a link), or null for none.</summary>
    public string? ResultViewType => ResultViewTypeOf(0);

    /// <summary>The result view the snap-in asks for the scope item of <paramref name="cookie"/>, or null for its list.</summary>
    public string? ResultViewTypeOf(nint cookie)
    {
        if (Component is not { } component || component.GetResultViewType(cookie, out IntPtr type, out _) != 0 || type == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUni(type); } finally { Marshal.FreeCoTaskMem(type); }
    }

    public void Rename(string name, ScopeNode? node = null)
    {
        IntPtr text = Marshal.StringToCoTaskMemUni(name);
        try { ComponentData?.Notify(node == null ? null! : TryGetScopeDataObject(node)!, MMC_NOTIFY_TYPE.MMCN_RENAME, IntPtr.Zero, text); }
        finally { Marshal.FreeCoTaskMem(text); }
    }

    /// <summary>The snap-in's state as it saves it, or what was read when it could not be loaded.</summary>
    public byte[]? Save()
    {
        if (ComponentData is not IPersistStreamImplementation persist)
            return (ComponentData == null ? null : SnapInPersistence.TrySave(ComponentData, Info.Name)) ?? Saved?.ComponentDataStream;
        var stream = new ManagedStream(new MemoryStream());
        persist.Save(stream, true);
        return stream.ToArray();
    }

    public IDataObject? TryGetScopeDataObject(ScopeNode node)
    {
        if (ComponentData == null) return null;
        ComponentData.QueryDataObject(node.Cookie, DATA_OBJECT_TYPES.CCT_SCOPE, out var data);
        return data;
    }

    public void NotifyPropertyChange(MmcConsole console, object snapInObject, bool scopePane, nint param)
    {
        if (snapInObject is IComponent component) component.Notify(null!, MMC_NOTIFY_TYPE.MMCN_PROPERTY_CHANGE, IntPtr.Zero, param);
        else ComponentData?.Notify(null!, MMC_NOTIFY_TYPE.MMCN_PROPERTY_CHANGE, (nint)(scopePane ? 1 : 0), param);
    }

    /// <summary>The commands the snap-in adds to its node's menu (IExtendContextMenu); separators and submenus left out.</summary>
    public List<SnapInContextMenuItem> ContextMenuItems(ScopeNode node)
    {
        if (ComponentData is not IExtendContextMenu extend || TryGetScopeDataObject(node) is not { } data) return [];
        var callback = new ContextMenuCallback();
        int allowed = MmcConsts.CCM_INSERTIONALLOWED_TOP | MmcConsts.CCM_INSERTIONALLOWED_NEW | MmcConsts.CCM_INSERTIONALLOWED_TASK | MmcConsts.CCM_INSERTIONALLOWED_VIEW;
        extend.AddMenuItems(data, callback, ref allowed);
        const int skipped = MmcConsts.CCM_SPECIAL_SEPARATOR | MmcConsts.CCM_SPECIAL_SUBMENU | MmcConsts.CCM_SPECIAL_INSERTION_POINT;
        return callback.Items.Where(i => (i.fSpecialFlags & skipped) == 0).Select(i => new SnapInContextMenuItem(i, extend)).ToList();
    }

    public void RunCommand(ScopeNode node, SnapInContextMenuItem item) => item.Extend.Command(item.Item.lCommandID, TryGetScopeDataObject(node)!);

    /// <summary>Shows the snap-in's property pages for its node in a system property sheet, through the console's
    /// IPropertySheetProvider as MMC does; false when it offers none.</summary>
    public bool ShowPropertySheet(ScopeNode node, IntPtr owner)
    {
        if (!OperatingSystem.IsWindows() || ComponentData is not IExtendPropertySheet sheet || TryGetScopeDataObject(node) is not { } data || sheet.QueryPagesFor(data) != 0) return false;
        CreatePropertySheet(node.DisplayName, true, node.Cookie, data, 0);
        AddPrimaryPages(ComponentData, true, owner, true);
        if (_sheet!.Pages.Pages.Count == 0) { PropertyChangeNotifications.ReleaseHandles(_sheet.Handles); _sheet = null; return false; }
        Show(owner, 0);
        return true;
    }

    private static void ShowSheet(PendingSheet sheet, IntPtr owner, int page)
    {
        var pages = GCHandle.Alloc(sheet.Pages.Pages.ToArray(), GCHandleType.Pinned);
        try
        {
            var header = new PROPSHEETHEADER { dwFlags = sheet.Wizard ? 0x20 /* PSH_WIZARD */ : 0x1 /* PSH_PROPTITLE */, hwndParent = owner, pszCaption = sheet.Title,
                nPages = sheet.Pages.Pages.Count, nStartPage = (IntPtr)page, phpage = pages.AddrOfPinnedObject() };
            header.dwSize = Marshal.SizeOf(header);
            PropertySheet(ref header);
        }
        finally { pages.Free(); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROPSHEETHEADER
    {
        public int dwSize, dwFlags;
        public IntPtr hwndParent, hInstance, hIcon;
        public string pszCaption;
        public int nPages;
        public IntPtr nStartPage, phpage, pfnCallback, hbmWatermark, hplWatermark, hbmHeader;
    }

    [DllImport("comctl32.dll", EntryPoint = "PropertySheetW", CharSet = CharSet.Unicode)]
    private static extern IntPtr PropertySheet(ref PROPSHEETHEADER header);

    public void Destroy()
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        _extensions.ForEach(e => e.Destroy());
        _component?.Destroy(IntPtr.Zero);
        ComponentData?.Destroy();
        if (Fx != null) FxSnapInHost.Shutdown(Fx);
        PropertyChangeNotifications.ReleaseSession(this);
    }

    // ---- IStringTable over the console file's table, owned by this snap-in's CLSID ----
    private ConsoleStringTable Table => _table ?? _console.StringTable;

    int IStringTable.AddString(string pszAdd, out uint pStringID) { pStringID = (uint)Table.Add(Info.Clsid, pszAdd); return 0; }

    int IStringTable.GetString(uint StringID, uint cchBuffer, IntPtr lpBuffer, IntPtr pcchOut)
    {
        if (Table.Get((int)StringID) is not { } text) return unchecked((int)0x80070490);
        int n = Math.Min(text.Length, (int)cchBuffer - 1);
        Marshal.Copy(text.ToCharArray(0, n), 0, lpBuffer, n);
        Marshal.WriteInt16(lpBuffer, n * 2, 0);
        if (pcchOut != IntPtr.Zero) Marshal.WriteInt32(pcchOut, n);
        return 0;
    }

    int IStringTable.GetStringLength(uint StringID, out uint pcchString)
    {
        string? text = Table.Get((int)StringID);
        pcchString = (uint)(text?.Length ?? 0);
        return text == null ? unchecked((int)0x80070490) : 0;
    }

    int IStringTable.DeleteString(uint StringID) => Table.Delete(Info.Clsid, (int)StringID) ? 0 : unchecked((int)0x80070490);
    int IStringTable.DeleteAllStrings() { Table.DeleteAll(Info.Clsid); return 0; }
    int IStringTable.FindString(string pszFind, out uint pStringID) { int? id = Table.Find(Info.Clsid, pszFind); pStringID = (uint)(id ?? 0); return id == null ? 1 : 0; }
    int IStringTable.Enumerate(out IntPtr ppEnum) { ppEnum = IntPtr.Zero; return unchecked((int)0x80004001); }
}
