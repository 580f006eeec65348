/*
 * Declares COM interop bindings for the console's native interfaces and structures: context menus,
 * class factories, column data, console and namespace access, verbs, toolbars, help, property
 * sheets, task pads and image lists. Each interface is bound by its IID with an IUnknown-based
 * layout, so the order of declared methods defines the vtable slots and must not change. Raw
 * handles and interface pointers travel as nint, and the runtime does no reference counting for
 * them; data objects and callbacks travel as runtime-wrapped objects. Methods marked PreserveSig
 * return the HRESULT as an int, and the rest turn a failing HRESULT into an exception.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace RENDAREN.MMC.Interop
{
    /// <summary>
    /// Sequential layout with Unicode strings: field order and widths must match the native struct,
    /// and each string is marshaled as a pointer to UTF-16 text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CONTEXTMENUITEM
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string strName;
        [MarshalAs(UnmanagedType.LPWStr)] public string strStatusBarText;
        public int lCommandID;
        public int lInsertionPointID;
        public int fFlags;
        public int fSpecialFlags;
    }

    /// <summary>
    /// Repeats the six fields of CONTEXTMENUITEM in the same order and adds the
    /// language-independent name at the end, so the shared prefix sits at identical offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CONTEXTMENUITEM2
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string strName;
        [MarshalAs(UnmanagedType.LPWStr)] public string strStatusBarText;
        public int lCommandID;
        public int lInsertionPointID;
        public int fFlags;
        public int fSpecialFlags;
        [MarshalAs(UnmanagedType.LPWStr)] public string strLanguageIndependentName;
    }

    /// <summary>
    /// These exact values are handed to native code, so members must keep them; because the enum is
    /// int-based, it also carries any other number unchanged.
    /// </summary>
    internal enum DATA_OBJECT_TYPES : int
    {
        CCT_SCOPE = 0x8000,
        CCT_RESULT = 0x8001,
        CCT_SNAPIN_MANAGER = 0x8002,
        CCT_UNINITIALIZED = 0xFFFF,
    }

    [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory
    {
        /// <summary>
        /// Returns the HRESULT as an int; on success ppvObject holds a raw interface pointer whose
        /// reference, under COM rules, belongs to the caller to release.
        /// </summary>
        [PreserveSig] int CreateInstance(nint pUnkOuter, ref Guid riid, out nint ppvObject);
        [PreserveSig] int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }

    [ComImport, Guid("547C1354-024D-11d3-A707-00C04F8EF4CB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IColumnData
    {
        /// <summary>
        /// The Set methods lack PreserveSig, so a failing HRESULT throws; the Get methods return
        /// the code, so a failure reaches the caller as a value.
        /// </summary>
        void SetColumnConfigData(nint pColID, nint pColSetData);
        [PreserveSig] int GetColumnConfigData(nint pColID, out nint ppColSetData);
        void SetColumnSortData(nint pColID, nint pColSortData);
        [PreserveSig] int GetColumnSortData(nint pColID, out nint ppColSortData);
    }

    /// <summary>
    /// Lists the inherited console members first, in native order, because interop maps only the
    /// members declared on an interface to its vtable slots; dropping or reordering one shifts
    /// every call after it.
    /// </summary>
    [ComImport, Guid("4F85EFDB-D0E1-498C-8D4A-D010DFDD404F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IConsole3 : IConsole2, IConsole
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
        void Expand(nint hItem, [MarshalAs(UnmanagedType.Bool)] bool bExpand);
        /// <summary>
        /// PreserveSig keeps the success code, so S_OK and S_FALSE can be told apart; without it
        /// both would simply return.
        /// </summary>
        [PreserveSig] int IsTaskpadViewPreferred();
        void SetStatusText([MarshalAs(UnmanagedType.LPWStr)] string pszStatusText);
        [PreserveSig] int RenameScopeItem(nint hScopeItem);
    }

    [ComImport, Guid("BEDEB620-F24D-11cf-8AFC-00AA003CA9F6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IConsoleNameSpace
    {
        void InsertItem(ref SCOPEDATAITEM item);
        void DeleteItem(nint hItem, int fDeleteThis);
        void SetItem(ref SCOPEDATAITEM item);
        void GetItem(ref SCOPEDATAITEM item);
        void GetChildItem(nint item, out nint pItemChild, out nint pCookie);
        void GetNextItem(nint item, out nint pItemNext, out nint pCookie);
        void GetParentItem(nint item, out nint pItemParent, out nint pCookie);
    }

    /// <summary>
    /// Re-declares the base members first, for the same slot reason as IConsole3, and then appends
    /// Expand and AddExtension.
    /// </summary>
    [ComImport, Guid("255F18CC-65DB-11D1-A7DC-00C04FD8D565"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IConsoleNameSpace2 : IConsoleNameSpace
    {
        void InsertItem(ref SCOPEDATAITEM item);
        void DeleteItem(nint hItem, int fDeleteThis);
        void SetItem(ref SCOPEDATAITEM item);
        void GetItem(ref SCOPEDATAITEM item);
        void GetChildItem(nint item, out nint pItemChild, out nint pCookie);
        void GetNextItem(nint item, out nint pItemNext, out nint pCookie);
        void GetParentItem(nint item, out nint pItemParent, out nint pCookie);
        void Expand(nint hItem);
        void AddExtension(nint hItem, ref Guid lpClsid);
    }

    [ComImport, Guid("E49F7A60-74AF-11D0-A286-00C04FD8FE93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IConsoleVerb
    {
        /// <summary>
        /// Each bool here is marshaled as a four-byte Win32 BOOL.
        /// </summary>
        void GetVerbState(MMC_CONSOLE_VERB eCmdID, MMC_BUTTON_STATE nState, [MarshalAs(UnmanagedType.Bool)] out bool pState);
        void SetVerbState(MMC_CONSOLE_VERB eCmdID, MMC_BUTTON_STATE nState, [MarshalAs(UnmanagedType.Bool)] bool bState);
        void SetDefaultVerb(MMC_CONSOLE_VERB eCmdID);
        void GetDefaultVerb(out MMC_CONSOLE_VERB peCmdID);
    }

    [ComImport, Guid("43136EB7-D36C-11CF-ADBC-00AA00A80033"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IContextMenuCallback
    {
        /// <summary>
        /// The in modifier passes the struct by reference, so native code receives a pointer to the
        /// marshaled item.
        /// </summary>
        void AddItem(in CONTEXTMENUITEM pItem);
    }

    [ComImport, Guid("E178BC0E-2ED0-4b5e-8097-42C9087E8B33"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IContextMenuCallback2
    {
        void AddItem(in CONTEXTMENUITEM2 pItem);
    }

    [ComImport, Guid("43136EB6-D36C-11CF-ADBC-00AA00A80033"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IContextMenuProvider
    {
        void AddItem(in CONTEXTMENUITEM pItem);
        void EmptyMenuList();
        void AddPrimaryExtensionItems(nint piExtension, nint piDataObject);
        void AddThirdPartyExtensionItems(nint piDataObject);
        void ShowContextMenu(nint hwndParent, int xPos, int yPos, out int plSelected);
    }

    [ComImport, Guid("69FB811E-6C1C-11D0-A2CB-00C04FD909DD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IControlbar
    {
        /// <summary>
        /// ppUnknown and the nint arguments are raw pointers, so the caller manages their
        /// references by hand.
        /// </summary>
        void Create(MMC_CONTROL_TYPE nType, nint pExtendControlbar, out nint ppUnknown);
        void Attach(MMC_CONTROL_TYPE nType, nint lpUnknown);
        void Detach(nint lpUnknown);
    }

    [ComImport, Guid("cc593830-b926-11d1-8063-0000f875a9ce"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDisplayHelp
    {
        void ShowTopic([MarshalAs(UnmanagedType.LPWStr)] string pszHelpTopic);
    }

    [ComImport, Guid("4F3B7A4F-CFAC-11CF-B8E3-00C04FD8D5B0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IExtendContextMenu
    {
        /// <summary>
        /// pInsertionAllowed is passed by reference, so the callee reads the incoming value and can
        /// write a changed one back.
        /// </summary>
        void AddMenuItems([MarshalAs(UnmanagedType.Interface)] object piDataObject, [MarshalAs(UnmanagedType.Interface)] object piCallback, ref int pInsertionAllowed);
        void Command(int lCommandID, [MarshalAs(UnmanagedType.Interface)] object piDataObject);
    }

    [ComImport, Guid("49506520-6F40-11D0-A98B-00C04FD8D565"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IExtendControlbar
    {
        void SetControlbar(nint pControlbar);
        void ControlbarNotify(MMC_NOTIFY_TYPE @event, nint arg, nint param);
    }

    [ComImport, Guid("85DE64DC-EF21-11cf-A285-00C04FD8DBE6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IExtendPropertySheet
    {
        void CreatePropertyPages([MarshalAs(UnmanagedType.Interface)] object lpProvider, nint handle, [MarshalAs(UnmanagedType.Interface)] object lpIDataObject);
        /// <summary>
        /// PreserveSig keeps S_FALSE distinct from S_OK; without it both would return normally.
        /// </summary>
        [PreserveSig] int QueryPagesFor([MarshalAs(UnmanagedType.Interface)] object lpDataObject);
    }

    /// <summary>
    /// Does not inherit IExtendPropertySheet, so it repeats those two members in the same order
    /// before GetWatermarks to keep the slots aligned.
    /// </summary>
    [ComImport, Guid("B7A87232-4A51-11D1-A7EA-00C04FD909DD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IExtendPropertySheet2
    {
        void CreatePropertyPages([MarshalAs(UnmanagedType.Interface)] object lpProvider, nint handle, [MarshalAs(UnmanagedType.Interface)] object lpIDataObject);
        [PreserveSig] int QueryPagesFor([MarshalAs(UnmanagedType.Interface)] object lpDataObject);
        /// <summary>
        /// Returns the HRESULT; the three handles come back as raw nint values, and bStretch comes
        /// back as a four-byte BOOL.
        /// </summary>
        [PreserveSig] int GetWatermarks([MarshalAs(UnmanagedType.Interface)] object lpIDataObject, out nint lphWatermark, out nint lphHeader, out nint lphPalette, [MarshalAs(UnmanagedType.Bool)] out bool bStretch);
    }

    [ComImport, Guid("8dee6511-554d-11d1-9fea-00600832db4a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IExtendTaskPad
    {
        /// <summary>
        /// arg and param are object parameters without MarshalAs, so interop marshals them as
        /// VARIANTs.
        /// </summary>
        void TaskNotify([MarshalAs(UnmanagedType.Interface)] object pdo, object arg, object param);
        void EnumTasks([MarshalAs(UnmanagedType.Interface)] object pdo, [MarshalAs(UnmanagedType.LPWStr)] string szTaskGroup, [MarshalAs(UnmanagedType.Interface)] out object ppEnumTASK);
        /// <summary>
        /// For an out LPWStr, the marshaler copies the native text into a managed string and frees
        /// the native buffer with CoTaskMemFree.
        /// </summary>
        void GetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszGroup, [MarshalAs(UnmanagedType.LPWStr)] out string pszTitle);
        void GetDescriptiveText([MarshalAs(UnmanagedType.LPWStr)] string pszGroup, [MarshalAs(UnmanagedType.LPWStr)] out string pszDescriptiveText);
    }

    [ComImport, Guid("43136EB8-D36C-11CF-ADBC-00AA00A80033"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IImageList
    {
        void ImageListSetIcon(nint pIcon, int nLoc);
        void ImageListSetStrip(nint pBMapSm, nint pBMapLg, int nStartLoc, int cMask);
    }

    [ComImport, Guid("85DE64DD-EF21-11cf-A285-00C04FD8DBE6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertySheetCallback
    {
        void AddPage(nint hPage);
        void RemovePage(nint hPage);
    }

    [ComImport, Guid("D700DD8E-2646-11D0-A2A7-00C04FD909DD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertySheetNotify
    {
        /// <summary>
        /// Returns the HRESULT as an int, so success codes other than S_OK stay visible.
        /// </summary>
        [PreserveSig] int Notify(nint lNotifyHandle, nint param);
    }

    [ComImport, Guid("85DE64DE-EF21-11cf-A285-00C04FD8DBE6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertySheetProvider
    {
        /// <summary>
        /// type is marshaled as a one-byte value, while the other flags in these interfaces use the
        /// four-byte BOOL; changing either width misaligns the native arguments.
        /// </summary>
        void CreatePropertySheet([MarshalAs(UnmanagedType.LPWStr)] string title, [MarshalAs(UnmanagedType.U1)] bool type, nint cookie, [MarshalAs(UnmanagedType.Interface)] object pDataObject, uint dwOptions);
        /// <summary>
        /// PreserveSig exposes the success code directly, so a found sheet and a missing one can be
        /// told apart without an exception.
        /// </summary>
        [PreserveSig] int FindPropertySheet(nint hItem, [MarshalAs(UnmanagedType.Interface)] object lpComponent, [MarshalAs(UnmanagedType.Interface)] object lpDataObject);
        void AddPrimaryPages([MarshalAs(UnmanagedType.Interface)] object lpUnknown, [MarshalAs(UnmanagedType.Bool)] bool bCreateHandle, nint hNotifyWindow, [MarshalAs(UnmanagedType.Bool)] bool bScopePane);
        void AddExtensionPages();
        void Show(nint window, int page);
    }
}
