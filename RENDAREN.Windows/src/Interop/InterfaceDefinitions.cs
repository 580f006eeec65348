/*
 * Declares the COM interfaces and one struct used by this interop layer. Managed classes implement
 * the ComVisible interfaces and hand them to native code. The ComImport ones describe native
 * objects that managed code calls. Each Guid attribute fixes the interface identity, and member
 * order fixes the vtable slots, so reordering or inserting members sends calls to the wrong
 * method. PreserveSig members return the HRESULT as an int instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RENDAREN.Windows.Interop;

/// <summary>
/// Laid out sequentially as four 32-bit ints; keep the field order, since native methods receive
/// this struct by value or by reference.
/// </summary>
internal struct NativeRect
{
  public int Left, Top, Right, Bottom;
}

[ComVisible(true)]
[Guid("887C2734-2811-49F0-ACF9-7C18EB0147D5")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IControlPanelNavigation
{
  /// <summary>
  /// BrowserSite implements this, and the OpenControlPanel proxy calls it; the address is
  /// marshalled as a UTF-16 string.
  /// </summary>
  [PreserveSig] int Navigate([MarshalAs(UnmanagedType.LPWStr)] string address);
}

[ComVisible(true)]
[Guid("D11AD862-66DE-4DF4-BF6C-1F5621996AF1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOpenControlPanel
{
  /// <summary>
  /// GetPath writes into a buffer the caller owns; the managed proxy passes 65536 bytes with a
  /// capacity of 32768.
  /// </summary>
  [PreserveSig] int Open([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string page, IntPtr site);
  [PreserveSig] int GetPath([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr path, uint capacity);
  [PreserveSig] int GetCurrentView(out int view);
}

[ComVisible(true)]
[Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INativeServiceProvider
{
  /// <summary>
  /// BrowserSite sets the result to a zero pointer and returns a failure HRESULT for any service it
  /// does not serve.
  /// </summary>
  [PreserveSig] int QueryService(in Guid service, in Guid iid, out IntPtr result);
}

[ComVisible(true)]
[Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INativePropertyBag
{
  /// <summary>
  /// Both methods take raw VARIANT pointers, which NativePropertyBag copies in and out through
  /// oleaut32.
  /// </summary>
  [PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr variant, IntPtr errorLog);
  [PreserveSig] int Write([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr variant);
}

[ComVisible(true)]
[Guid("361BBDC7-E6EE-4E13-BE58-58E2240C810F")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IExplorerBrowserEvents
{
  [PreserveSig] int OnNavigationPending(IntPtr pidl);
  [PreserveSig] int OnViewCreated(IntPtr view);
  [PreserveSig] int OnNavigationComplete(IntPtr pidl);
  [PreserveSig] int OnNavigationFailed(IntPtr pidl);
}

[ComVisible(true)]
[Guid("00000001-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface INativeClassFactory
{
  /// <summary>
  /// ControlPanelNavigation uses this both to call the native factory and to register itself as a
  /// factory.
  /// </summary>
  [PreserveSig] int CreateInstance(IntPtr outer, in Guid iid, out IntPtr result);
  [PreserveSig] int LockServer([MarshalAs(UnmanagedType.Bool)] bool locked);
}

[ComImport]
[Guid("DFD3B6B5-C10C-4BE9-85F6-A66969F402F6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IExplorerBrowser
{
  /// <summary>
  /// A native object called from managed code; each method's HRESULT comes back unchanged as an
  /// int.
  /// </summary>
  [PreserveSig] int Initialize(IntPtr parent, in NativeRect bounds, IntPtr settings);
  [PreserveSig] int Destroy();
  [PreserveSig] int SetRect(IntPtr deferWindowPos, NativeRect bounds);
  [PreserveSig] int SetPropertyBag([MarshalAs(UnmanagedType.LPWStr)] string name);
  [PreserveSig] int SetEmptyText([MarshalAs(UnmanagedType.LPWStr)] string text);
  [PreserveSig] int SetFolderSettings(IntPtr settings);
  [PreserveSig] int Advise(IExplorerBrowserEvents events, out uint cookie);
  [PreserveSig] int Unadvise(uint cookie);
  [PreserveSig] int SetOptions(uint options);
  [PreserveSig] int GetOptions(out uint options);
  [PreserveSig] int BrowseToIDList(IntPtr pidl, uint flags);
  [PreserveSig] int BrowseToObject([MarshalAs(UnmanagedType.IUnknown)] object value, uint flags);
  [PreserveSig] int FillFromObject([MarshalAs(UnmanagedType.IUnknown)] object value, uint flags);
  [PreserveSig] int RemoveAll();
  [PreserveSig] int GetCurrentView(in Guid iid, out IntPtr view);
}

[ComImport]
[Guid("000214E6-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellFolder
{
  [PreserveSig] int ParseDisplayName(IntPtr hwnd, IntPtr context, [MarshalAs(UnmanagedType.LPWStr)] string name, ref uint eaten, out IntPtr pidl, ref uint attributes);
  [PreserveSig] int EnumObjects(IntPtr hwnd, uint flags, out IEnumIDList enumerator);
  [PreserveSig] int BindToObject(IntPtr pidl, IntPtr context, in Guid iid, out IntPtr result);
  [PreserveSig] int BindToStorage(IntPtr pidl, IntPtr context, in Guid iid, out IntPtr result);
  [PreserveSig] int CompareIDs(IntPtr parameter, IntPtr first, IntPtr second);
  [PreserveSig] int CreateViewObject(IntPtr hwnd, in Guid iid, out IntPtr result);
  /// <summary>
  /// SizeParamIndex makes the marshaller size the pidls array from the count argument: index 0
  /// here, index 1 in GetUIObjectOf.
  /// </summary>
  [PreserveSig] int GetAttributesOf(uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] IntPtr[] pidls, ref uint attributes);
  [PreserveSig] int GetUIObjectOf(IntPtr hwnd, uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=1)] IntPtr[] pidls, in Guid iid, IntPtr reserved, out IntPtr result);
  [PreserveSig] int GetDisplayNameOf(IntPtr pidl, uint flags, IntPtr name);
  [PreserveSig] int SetNameOf(IntPtr hwnd, IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string name, uint flags, out IntPtr newPidl);
}

[ComImport]
[Guid("CDE725B0-CCC9-4519-917E-325D72FAB4CE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFolderView
{
  [PreserveSig] int GetCurrentViewMode(out uint mode);
  [PreserveSig] int SetCurrentViewMode(uint mode);
  [PreserveSig] int GetFolder(in Guid iid, out IntPtr folder);
  [PreserveSig] int Item(int index, out IntPtr pidl);
  [PreserveSig] int ItemCount(uint flags, out int count);
}

[ComImport]
[Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IObjectWithSite
{
  /// <summary>
  /// Without PreserveSig, a failure HRESULT from these methods is raised as an exception.
  /// </summary>
  void SetSite([MarshalAs(UnmanagedType.IUnknown)] object site);
  void GetSite(in Guid iid, out IntPtr result);
}
