// The MMC snap-in interfaces and structures (mmc.h) that the console drives; vtable order as in the SDK header.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RENDAREN.MMC.Interop
{
    /// <summary>
    /// Native snap-ins receive these as raw numbers. The first member is 0x8001 and each later name
    /// is one more, so MMCN_PROPERTY_CHANGE is 0x8010 and MMCN_RENAME is 0x8014; inserting,
    /// removing or reordering a name shifts every value after it.
    /// </summary>
    internal enum MMC_NOTIFY_TYPE
    {
        MMCN_ACTIVATE = 0x8001, MMCN_ADD_IMAGES, MMCN_BTN_CLICK, MMCN_CLICK, MMCN_COLUMN_CLICK, MMCN_CONTEXTMENU, MMCN_CUTORMOVE,
        MMCN_DBLCLICK, MMCN_DELETE, MMCN_DESELECT_ALL, MMCN_EXPAND, MMCN_HELP, MMCN_MENU_BTNCLICK, MMCN_MINIMIZED, MMCN_PASTE,
        MMCN_PROPERTY_CHANGE, MMCN_QUERY_PASTE, MMCN_REFRESH, MMCN_REMOVE_CHILDREN, MMCN_RENAME, MMCN_SELECT, MMCN_SHOW,
        MMCN_VIEW_CHANGE, MMCN_SNAPINHELP, MMCN_CONTEXTHELP, MMCN_INITOCX, MMCN_FILTER_CHANGE, MMCN_FILTERBTN_CLICK,
        MMCN_RESTORE_VIEW, MMCN_PRINT, MMCN_PRELOAD, MMCN_LISTPAD, MMCN_EXPANDSYNC, MMCN_COLUMNS_CHANGED, MMCN_CANPASTE_OUTOFPROC,
    }

    /// <summary>
    /// MMC_VERB_OPEN is 0x8000 and the rest count up from it, so MMC_VERB_PROPERTIES is 0x8004 and
    /// MMC_VERB_CUT is 0x8008.
    /// </summary>
    internal enum MMC_CONSOLE_VERB
    {
        MMC_VERB_NONE = 0, MMC_VERB_OPEN = 0x8000, MMC_VERB_COPY, MMC_VERB_PASTE, MMC_VERB_DELETE, MMC_VERB_PROPERTIES,
        MMC_VERB_RENAME, MMC_VERB_REFRESH, MMC_VERB_PRINT, MMC_VERB_CUT,
    }

    /// <summary>
    /// Each state is a single bit, so states can be combined with OR even without a Flags
    /// attribute.
    /// </summary>
    internal enum MMC_BUTTON_STATE { ENABLED = 0x1, CHECKED = 0x2, HIDDEN = 0x4, INDETERMINATE = 0x8, BUTTONPRESSED = 0x10 }

    internal enum MMC_CONTROL_TYPE { TOOLBAR = 0, MENUBUTTON = 1, COMBOBOXBAR = 2 }

    [Flags]
    internal enum MMC_VIEW_OPTIONS
    {
        MMC_VIEW_OPTIONS_NONE = 0, MMC_VIEW_OPTIONS_NOLISTVIEWS = 0x1, MMC_VIEW_OPTIONS_MULTISELECT = 0x2,
        MMC_VIEW_OPTIONS_OWNERDATALIST = 0x4, MMC_VIEW_OPTIONS_FILTERED = 0x8, MMC_VIEW_OPTIONS_CREATENEW = 0x10,
        MMC_VIEW_OPTIONS_USEFONTLINKING = 0x20, MMC_VIEW_OPTIONS_EXCLUDE_SCOPE_ITEMS_FROM_LIST = 0x40, MMC_VIEW_OPTIONS_LEXICAL_SORT = 0x80,
    }

    [Flags]
    internal enum MMC_RESULT_VIEW_STYLE { MMC_SINGLESEL = 0x1, MMC_SHOWSELALWAYS = 0x2, MMC_NOSORTHEADER = 0x4, MMC_ENSUREFOCUSVISIBLE = 0x8 }

    /// <summary>
    /// Mirrors the native structure field for field; reordering or resizing a field shifts every
    /// later offset. Pointer-sized fields are nint so the layout fits both 32-bit and 64-bit
    /// processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SCOPEDATAITEM
    {
        /// <summary>
        /// Selects which fields carry meaning; the session sets only SDI_STR to ask for the display
        /// name.
        /// </summary>
        public uint mask;
        /// <summary>
        /// A raw pointer rather than a string, so the marshaller neither copies nor frees the
        /// snap-in's text; the session reads it with PtrToStringUni and falls back to the snap-in
        /// name when it is zero.
        /// </summary>
        public nint displayname;
        public int nImage;
        public int nOpenImage;
        public uint nState;
        public int cChildren;
        /// <summary>
        /// Carries the cookie the snap-in uses to tell its scope items apart; the session passes 0
        /// when it asks for the snap-in's own name.
        /// </summary>
        public nint lParam;
        public nint relativeID;
        public nint ID;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RESULTDATAITEM
    {
        public uint mask;
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL so the fields after it keep their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool bScopeItem;
        public nint itemID;
        public int nIndex;
        public int nCol;
        public nint str;
        public int nImage;
        public uint nState;
        public nint lParam;
        public int iIndent;
    }

    /// <summary>
    /// Methods are declared in the vtable order of the native interface, which is what calls
    /// through a ComImport interface dispatch on. Without PreserveSig, a failing HRESULT surfaces
    /// as an exception.
    /// </summary>
    [ComImport, Guid("955AB28A-5218-11D0-A985-00C04FD8D565"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IComponentData
    {
        /// <summary>
        /// The session passes itself here, which is how the snap-in reaches the session's
        /// IStringTable implementation.
        /// </summary>
        void Initialize([MarshalAs(UnmanagedType.IUnknown)] object pUnknown);
        /// <summary>
        /// Returned as object; the session casts it to IComponent, initializes it and caches it.
        /// </summary>
        void CreateComponent([MarshalAs(UnmanagedType.Interface)] out object ppComponent);
        void Notify([MarshalAs(UnmanagedType.Interface)] object lpDataObject, MMC_NOTIFY_TYPE @event, IntPtr arg, IntPtr param);
        void Destroy();
        /// <summary>
        /// The session asks with CCT_SCOPE and a node's cookie to get the data object it then hands
        /// to Notify, context menus and property pages.
        /// </summary>
        void QueryDataObject(IntPtr cookie, DATA_OBJECT_TYPES type, out IDataObject ppDataObject);
        void GetDisplayInfo(ref SCOPEDATAITEM pScopeDataItem);
        /// <summary>
        /// PreserveSig returns the HRESULT as an int, so success codes other than zero reach the
        /// caller instead of being dropped.
        /// </summary>
        [PreserveSig] int CompareObjects([MarshalAs(UnmanagedType.Interface)] object lpDataObjectA, [MarshalAs(UnmanagedType.Interface)] object lpDataObjectB);
    }

    [ComImport, Guid("43136EB2-D36C-11CF-ADBC-00AA00A80033"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IComponent
    {
        void Initialize([MarshalAs(UnmanagedType.Interface)] object lpConsole);
        void Notify([MarshalAs(UnmanagedType.Interface)] object lpDataObject, MMC_NOTIFY_TYPE @event, IntPtr arg, IntPtr param);
        void Destroy(IntPtr cookie);
        void QueryDataObject(IntPtr cookie, DATA_OBJECT_TYPES type, out IDataObject ppDataObject);
        /// <summary>
        /// Returns the HRESULT. The session treats any nonzero result or a zero pointer as no
        /// special view; otherwise it reads the string and then frees it with CoTaskMemFree.
        /// </summary>
        [PreserveSig] int GetResultViewType(IntPtr cookie, out IntPtr ppViewType, out int pViewOptions);
        void GetDisplayInfo(ref RESULTDATAITEM pResultDataItem);
        [PreserveSig] int CompareObjects([MarshalAs(UnmanagedType.Interface)] object lpDataObjectA, [MarshalAs(UnmanagedType.Interface)] object lpDataObjectB);
    }

    [ComImport, Guid("43136EB1-D36C-11CF-ADBC-00AA00A80033"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IConsole
    {
        void SetHeader(nint pHeader);
        void SetToolbar(nint pToolbar);
        void QueryResultView([MarshalAs(UnmanagedType.IUnknown)] out object pUnknown);
        void QueryScopeImageList(out nint ppImageList);
        void QueryResultImageList(out nint ppImageList);
        void UpdateAllViews([MarshalAs(UnmanagedType.Interface)] object lpDataObject, nint data, nint hint);
        void MessageBox([MarshalAs(UnmanagedType.LPWStr)] string lpszText, [MarshalAs(UnmanagedType.LPWStr)] string lpszTitle, uint fuStyle, out int piRetval);
        void QueryConsoleVerb(out nint ppConsoleVerb);
        void SelectScopeItem(nint hScopeItem);
        void GetMainWindow(out nint phwnd);
        void NewWindow(nint hScopeItem, uint lOptions);
    }

    /// <summary>
    /// COM interop builds a ComImport interface's vtable from its own declared members only.
    /// IConsole2 therefore repeats every IConsole method with new, in the same order, before its
    /// own three; dropping or moving one would misalign every later slot.
    /// </summary>
    [ComImport, Guid("103D842A-AA63-11D1-A7E1-00C04FD8D565"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IConsole2 : IConsole
    {
        new void SetHeader(nint pHeader);
        new void SetToolbar(nint pToolbar);
        new void QueryResultView([MarshalAs(UnmanagedType.IUnknown)] out object pUnknown);
        new void QueryScopeImageList(out nint ppImageList);
        new void QueryResultImageList(out nint ppImageList);
        new void UpdateAllViews([MarshalAs(UnmanagedType.Interface)] object lpDataObject, nint data, nint hint);
        new void MessageBox([MarshalAs(UnmanagedType.LPWStr)] string lpszText, [MarshalAs(UnmanagedType.LPWStr)] string lpszTitle, uint fuStyle, out int piRetval);
        new void QueryConsoleVerb(out nint ppConsoleVerb);
        new void SelectScopeItem(nint hScopeItem);
        new void GetMainWindow(out nint phwnd);
        new void NewWindow(nint hScopeItem, uint lOptions);
        void Expand(nint hItem, [MarshalAs(UnmanagedType.Bool)] bool bExpand);
        [PreserveSig] int IsTaskpadViewPreferred();
        void SetStatusText([MarshalAs(UnmanagedType.LPWStr)] string pszStatusText);
    }

    [ComImport, Guid("31DA5FA0-E0EB-11CF-9F21-00AA003CA9F6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IResultData
    {
        void InsertItem(ref RESULTDATAITEM item);
        void DeleteItem(nint itemID, int nCol);
        /// <summary>
        /// PreserveSig lets a lookup that finds nothing return its HRESULT instead of throwing.
        /// </summary>
        [PreserveSig] int FindItemByLParam(nint lParam, out nint pItemID);
        void DeleteAllRsltItems();
        void SetItem(ref RESULTDATAITEM item);
        void GetItem(ref RESULTDATAITEM item);
        void GetNextItem(ref RESULTDATAITEM item);
        void ModifyItemState(int nIndex, nint itemID, uint uAdd, uint uRemove);
        void ModifyViewStyle(MMC_RESULT_VIEW_STYLE add, MMC_RESULT_VIEW_STYLE remove);
        void SetViewMode(int lViewMode);
        void GetViewMode(out int lViewMode);
        void UpdateItem(nint itemID);
        void Sort(int nColumn, uint dwSortOptions, nint lUserParam);
        void SetDescBarText([MarshalAs(UnmanagedType.LPWStr)] string DescText);
        void SetItemCount(int nItemCount, uint dwOptions);
    }

    [ComImport, Guid("43136EB3-D36C-11CF-ADBC-00AA00A80033"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IHeaderCtrl
    {
        void InsertColumn(int nCol, [MarshalAs(UnmanagedType.LPWStr)] string title, int nFormat, int nWidth);
        void DeleteColumn(int nCol);
        void SetColumnText(int nCol, [MarshalAs(UnmanagedType.LPWStr)] string title);
        /// <summary>
        /// The marshaller copies the returned Unicode text and frees the native buffer with
        /// CoTaskMemFree.
        /// </summary>
        void GetColumnText(int nCol, [MarshalAs(UnmanagedType.LPWStr)] out string pText);
        void SetColumnWidth(int nCol, int nWidth);
        void GetColumnWidth(int nCol, out int pWidth);
    }

    /// <summary>
    /// Sequential layout pads after the two byte fields so the text pointers start on pointer
    /// alignment, as in the native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MMCBUTTON
    {
        public int nBitmap;
        public int idCommand;
        public byte fsState;
        public byte fsType;
        /// <summary>
        /// Raw pointers, so the caller owns the text memory and must keep it alive for the call.
        /// </summary>
        public nint lpButtonText;
        public nint lpTooltipText;
    }

    [ComImport, Guid("43136EB9-D36C-11CF-ADBC-00AA00A80033"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IToolbar
    {
        void AddBitmap(int nImages, nint hbmp, int cxSize, int cySize, int crMask);
        /// <summary>
        /// SizeParamIndex = 0 names nButtons as the element count of the array.
        /// </summary>
        void AddButtons(int nButtons, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] MMCBUTTON[] lpButtons);
        void InsertButton(int nIndex, ref MMCBUTTON lpButton);
        void DeleteButton(int nIndex);
        void GetButtonState(int idCommand, MMC_BUTTON_STATE nState, [MarshalAs(UnmanagedType.Bool)] out bool pState);
        void SetButtonState(int idCommand, MMC_BUTTON_STATE nState, [MarshalAs(UnmanagedType.Bool)] bool bState);
    }

    /// <summary>
    /// Every method keeps PreserveSig, so the session's implementation returns HRESULTs directly: 0
    /// for success, 1 when FindString finds nothing, 0x80070490 for an unknown id and 0x80004001
    /// from Enumerate.
    /// </summary>
    [ComImport, Guid("DE40B7A4-0F65-11D2-8E25-00C04F8ECD78"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IStringTable
    {
        [PreserveSig] int AddString([MarshalAs(UnmanagedType.LPWStr)] string pszAdd, out uint pStringID);
        [PreserveSig] int GetString(uint StringID, uint cchBuffer, IntPtr lpBuffer, IntPtr pcchOut);
        [PreserveSig] int GetStringLength(uint StringID, out uint pcchString);
        [PreserveSig] int DeleteString(uint StringID);
        [PreserveSig] int DeleteAllStrings();
        [PreserveSig] int FindString([MarshalAs(UnmanagedType.LPWStr)] string pszFind, out uint pStringID);
        [PreserveSig] int Enumerate(out IntPtr ppEnum);
    }

    [ComImport, Guid("00000109-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPersistStream
    {
        void GetClassID(out Guid pClassID);
        /// <summary>
        /// PreserveSig hands the HRESULT back as an int rather than turning it into an exception.
        /// </summary>
        [PreserveSig] int IsDirty();
        void Load(IStream pStm);
        void Save(IStream pStm, [MarshalAs(UnmanagedType.Bool)] bool fClearDirty);
        void GetSizeMax(out long pcbSize);
    }

    /// <summary>
    /// A separate interface that does not derive from IPersistStream. Its first five slots match
    /// IPersistStream, and InitNew is the sixth; the order must stay as declared.
    /// </summary>
    [ComImport, Guid("7FD52380-4E07-101B-AE2D-08002B2EC713"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPersistStreamInit
    {
        void GetClassID(out Guid pClassID);
        [PreserveSig] int IsDirty();
        void Load(IStream pStm);
        void Save(IStream pStm, [MarshalAs(UnmanagedType.Bool)] bool fClearDirty);
        void GetSizeMax(out long pcbSize);
        void InitNew();
    }

    /// <summary>The managed side of IPersistStream: what the console calls on a snap-in it implements itself.</summary>
    internal interface IPersistStreamImplementation
    {
        /// <summary>
        /// Has no ComImport or Guid, so it is a plain managed interface. The session calls Load and
        /// Save directly with a ManagedStream on a snap-in that implements it, and uses
        /// SnapInPersistence for every other object.
        /// </summary>
        void GetClassID(out Guid pClassID);
        int IsDirty();
        void Load(IStream pStm);
        void Save(IStream pStm, bool fClearDirty);
        void GetSizeMax(out long pcbSize);
    }

    [ComImport, Guid("1245208C-A151-11D0-A7D7-00C04FD909DD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISnapinAbout
    {
        void GetSnapinDescription([MarshalAs(UnmanagedType.LPWStr)] out string lpDescription);
        void GetProvider([MarshalAs(UnmanagedType.LPWStr)] out string lpName);
        void GetSnapinVersion([MarshalAs(UnmanagedType.LPWStr)] out string lpVersion);
        void GetSnapinImage(out nint hAppIcon);
        void GetStaticFolderImage(out nint hSmallImage, out nint hSmallImageOpen, out nint hLargeImage, out int cMask);
    }

    [ComImport, Guid("E8315A52-7A1A-11D0-A2D2-00C04FD909DD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IResultDataCompare
    {
        /// <summary>
        /// The result travels through a ref int, so a value set before the call reaches the callee
        /// and its answer is read back; the return value is the raw HRESULT.
        /// </summary>
        [PreserveSig] int Compare(nint lUserParam, nint cookieA, nint cookieB, ref int pnResult);
    }
}
