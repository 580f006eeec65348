/*
 * Puts itself in place of the process's class object for one COM class. The constructor fetches
 * the registered factory, keeps it, and registers this instance instead. CreateInstance passes
 * most requests to the kept factory but wraps plain requests in an OpenControlPanel proxy. That
 * proxy's Open sends namespace paths to an IControlPanelNavigation service on the caller's site.
 * Dispose revokes the registration and releases the kept factory.
 */
using System.Runtime.InteropServices;

namespace RENDAREN.Windows.Interop;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class ControlPanelNavigation : INativeClassFactory, IDisposable
{
  private static readonly Guid ClassId = new("06622D85-6856-4460-8DE1-A81921B41C4B");
  private readonly INativeClassFactory original;
  private uint cookie;

  [DllImport("ole32.dll")] private static extern int CoGetClassObject(in Guid clsid, uint context, IntPtr server, in Guid iid, out IntPtr result);
  [DllImport("ole32.dll")] private static extern int CoRegisterClassObject(in Guid clsid, [MarshalAs(UnmanagedType.IUnknown)] object factory, uint context, uint flags, out uint cookie);
  [DllImport("ole32.dll")] private static extern int CoRevokeClassObject(uint cookie);
  [DllImport("shlwapi.dll", EntryPoint = "IUnknown_QueryService")] private static extern int QueryService(IntPtr site, in Guid service, in Guid iid, out IntPtr result);

  internal ControlPanelNavigation()
  {
    Marshal.ThrowExceptionForHR(CoGetClassObject(ClassId, 1, IntPtr.Zero, typeof(INativeClassFactory).GUID, out var raw));
    // The wrapper holds its own reference, so the raw pointer is released at once; if registration
    // then fails, the wrapper is released before the exception is thrown.
    try { original = (INativeClassFactory)Marshal.GetObjectForIUnknown(raw); } finally { Marshal.Release(raw); }
    var hr = CoRegisterClassObject(ClassId, this, 1, 2, out cookie);
    if (hr < 0) { Marshal.ReleaseComObject(original); Marshal.ThrowExceptionForHR(hr); }
  }
  public int CreateInstance(IntPtr outer, in Guid iid, out IntPtr result)
  {
    result = IntPtr.Zero;
    try
    {
      // Aggregation requests, and any interface other than IOpenControlPanel or IUnknown, go
      // straight to the kept factory unwrapped.
      if (outer != IntPtr.Zero || (iid != typeof(IOpenControlPanel).GUID && iid != Guid.Parse("00000000-0000-0000-C000-000000000046")))
      {
        return original.CreateInstance(outer, iid, out result);
      }
      var hr = original.CreateInstance(IntPtr.Zero, typeof(IOpenControlPanel).GUID, out var raw);
      if (hr < 0) return hr;
      IOpenControlPanel value;
      try { value = (IOpenControlPanel)Marshal.GetObjectForIUnknown(raw); } finally { Marshal.Release(raw); }
      var proxy = new OpenControlPanel(value);
      result = iid == typeof(IOpenControlPanel).GUID
        ? Marshal.GetComInterfaceForObject(proxy, typeof(IOpenControlPanel))
        : Marshal.GetIUnknownForObject(proxy);
      return 0;
    }
    catch (Exception ex) { return Marshal.GetHRForException(ex); }
  }
  /// <summary>
  /// Reports success without passing the lock on to the kept factory.
  /// </summary>
  public int LockServer(bool locked) => 0;

  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.None)]
  public sealed class OpenControlPanel : IOpenControlPanel
  {
    private IOpenControlPanel sn;

    public OpenControlPanel(IOpenControlPanel native) => sn = native;
    public int GetPath(string name, IntPtr path, uint capacity) => sn.GetPath(name, path, capacity);
    public int GetCurrentView(out int view) => sn.GetCurrentView(out view);
    public int Open(string name, string page, nint site)
    {
      nint nav = 0, path = 0;
      try
      {
        // Falls back to the native Open when the site is zero or offers no IControlPanelNavigation
        // service; a later check does the same for paths that do not start with ::.
        if (site == 0 || QueryService(site, typeof(IControlPanelNavigation).GUID, typeof(IControlPanelNavigation).GUID, out nav) < 0 || nav == 0)
          return sn.Open(name, page, site);
        // 65536 bytes hold the 32768 UTF-16 characters given to GetPath as its capacity.
        path = Marshal.AllocCoTaskMem(65536);
        var hr = sn.GetPath(name, path, 32768);
        if (hr < 0) return hr;
        var value = Marshal.PtrToStringUni(path) ?? "";
        if (!value.StartsWith("::", StringComparison.Ordinal)) return sn.Open(name, page, site);
        // Example: path ::{g} with page P becomes ::{g}\P, page ?p gives ::{g}?p, and an empty or
        // null page leaves the path unchanged.
        if (!string.IsNullOrEmpty(page)) value += (page.StartsWith('?') ? "" : "\\") + page;
        var navigation = (IControlPanelNavigation)Marshal.GetObjectForIUnknown(nav);
        try { return navigation.Navigate(value); } finally { if (Marshal.IsComObject(navigation)) Marshal.ReleaseComObject(navigation); }
      }
      catch (Exception ex) { return Marshal.GetHRForException(ex); }
      finally { if (path != 0) Marshal.FreeCoTaskMem(path); if (nav != 0) Marshal.Release(nav); }
    }
  }

  public void Dispose()
  {
    // A zero cookie means already disposed, so repeated calls do nothing.
    if (cookie == 0) return;
    CoRevokeClassObject(cookie);
    cookie = 0;
    Marshal.ReleaseComObject(original);
  }
}
