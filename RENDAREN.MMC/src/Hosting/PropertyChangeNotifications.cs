/*
 * Routes property-change notices from snap-in property sheets back to the session that opened
 * them. Install registers a class factory for the node manager CLSID in this process. When asked
 * for IPropertySheetNotify, that factory returns a local object; every other request goes to
 * mmcndmgr.dll's own factory. CreateHandle hands out a unique handle per (console, session,
 * object, pane) and records it in Registry. A later Notify with that handle is looked up, skipped
 * if the session is gone, and otherwise posted to the console's UI thread. Handles leave the
 * registry through ReleaseHandles or, for a whole session, ReleaseSession.
 */
using RENDAREN.MMC.Interop;
using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Registers a class object for CLSID_NodeManager (43136EB5-D36C-11CF-ADBC-00AA00A80033).
/// Its CreateInstance returns this snap-in's IPropertySheetNotify when that interface is requested,
/// and forwards every other request to mmcndmgr.dll's own class factory.
/// </summary>
internal static class PropertyChangeNotifications
{
    private static readonly Guid ClsidNodeManager = new("43136EB5-D36C-11CF-ADBC-00AA00A80033");
    private static readonly Guid IidClassFactory = new("00000001-0000-0000-C000-000000000046");

    /// <summary>
    /// These are the GlobalAlloc flags and size for the handle block; the code uses only the
    /// block's address as the handle and never reads or writes its contents.
    /// </summary>
    private const uint GPTR = 64u;
    private const int NotifyHandleSize = 64;
    private const uint CLSCTX_INPROC_SERVER = 1u;
    private const uint REGCLS_MULTIPLEUSE = 1u;

    /// <summary>Maps MMCN_PROPERTY_CHANGE handles back to (session, console, object, scope/result flag).</summary>
    internal static readonly NotifyHandleRegistry Registry = new();

    private static NodeManagerClassFactory? _factory;
    private static uint _registrationCookie;

    [System.Runtime.InteropServices.DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(
        ref Guid rclsid,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] object pUnk,
        uint dwClsContext,
        uint flags,
        out uint lpdwRegister);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string lpFileName);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

    public static void Install()
    {
        // Install runs at most once. A second call returns here even when the first registration
        // failed, because _factory is set before registering and the HRESULT is only traced.
        if (_factory != null || !OperatingSystem.IsWindows()) // the NodeManager hook is a COM registration: Windows only
        {
            return;
        }

        _factory = new NodeManagerClassFactory();
        Guid clsid = ClsidNodeManager;
        int hr = CoRegisterClassObject(ref clsid, _factory, CLSCTX_INPROC_SERVER, REGCLS_MULTIPLEUSE, out _registrationCookie);
        SnapInDiagnostics.Trace("PropertyChangeNotifications.Install: CoRegisterClassObject(CLSID_NodeManager) = 0x" + hr.ToString("X8"));
    }

    public static IntPtr CreateHandle(MmcConsole console, SnapInSession session, object snapInObject, bool scopePane, List<IntPtr>? createdHandles = null)
    {
        // A fresh allocation gives each call a distinct address to use as the notify handle.
        IntPtr handle = Win32.GlobalAlloc(GPTR, NotifyHandleSize);
        // If allocation fails, the zero handle comes back unregistered. If console or session is
        // null, the handle is returned but never registered or added to createdHandles, so a
        // Notify carrying it is traced as unknown and ignored.
        if (handle != IntPtr.Zero && console != null && session != null)
        {
            Registry.Register(handle, new SessionTarget(console, session, snapInObject, scopePane));
            // createdHandles lets the caller collect every handle made for one sheet and free them
            // together through ReleaseHandles.
            createdHandles?.Add(handle);
        }

        return handle;
    }

    public static void ReleaseHandles(IEnumerable<IntPtr> handles) => Registry.Unregister(handles);

    /// <summary>
    /// Removes the targets owned by this session; SessionTarget.Owner returns the session itself.
    /// </summary>
    public static void ReleaseSession(SnapInSession session) => Registry.UnregisterOwner(session);

    /// <summary>Invoked by the registered IPropertySheetNotify COM object.</summary>
    internal static bool OnNotify(IntPtr handle, IntPtr param)
    {
        // A handle can be unknown after ReleaseHandles or ReleaseSession, and a found target can
        // outlive its session; both cases return false without dispatching.
        bool found = Registry.TryGet(handle, out IPropertyChangeTarget? target);
        bool live = found && target!.IsAlive;
        SnapInDiagnostics.Trace($"IPropertySheetNotify.Notify(handle=0x{handle.ToInt64():X}, param=0x{param.ToInt64():X}) -> {(!found ? "unknown or released handle, ignored" : !live ? "session already destroyed, ignored" : target.Description)}");
        if (!live)
        {
            return false;
        }

        // Dispatch only queues the work, so true means the notice was posted, not that the session
        // has handled it.
        target.Dispatch(param);
        return true;
    }

    /// <summary>Wraps one (console, session, snap-in object, pane) notification target in the registry.</summary>
    private sealed class SessionTarget : IPropertyChangeTarget
    {
        private readonly MmcConsole _console;
        private readonly SnapInSession _session;
        private readonly object _snapInObject;
        private readonly bool _scopePane;

        public SessionTarget(MmcConsole console, SnapInSession session, object snapInObject, bool scopePane)
        {
            _console = console;
            _session = session;
            _snapInObject = snapInObject;
            _scopePane = scopePane;
        }

        public object Owner => _session;
        public bool IsAlive => !_session.IsDestroyed;
        public string Description => $"'{_session.Info.Name}', scopePane={_scopePane}";

        public void Dispatch(IntPtr param)
        {
            // The session is called on the console's UI thread rather than the caller's thread. It
            // is checked again inside because it may be destroyed between posting and running.
            _console.PostToUiThread(() =>
            {
                if (!_session.IsDestroyed)
                {
                    _session.NotifyPropertyChange(_console, _snapInObject, _scopePane, param);
                }
            });
        }
    }

    // COM object handed out for IPropertySheetNotify: each Notify call is passed to OnNotify,
    // and failures are traced instead of being returned to the caller.
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    private sealed class PropertySheetNotify : IPropertySheetNotify
    {
        public int Notify(IntPtr lNotifyHandle, IntPtr param)
        {
            try
            {
                OnNotify(lNotifyHandle, param);
            }
            catch (Exception ex)
            {
                SnapInDiagnostics.Trace("IPropertySheetNotify.Notify failed: " + ex);
            }

            // The result of OnNotify is dropped, false included, so the caller always sees S_OK.
            return 0; // S_OK
        }
    }

    // CreateInstance(IID_IPropertySheetNotify) returns this snap-in's IPropertySheetNotify; every other request
    // loads mmcndmgr.dll's DllGetClassObject directly and forwards to the real NodeManager.
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    private sealed class NodeManagerClassFactory : IClassFactory
    {
        private const int S_OK = 0;
        private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
        private const int E_NOINTERFACE = unchecked((int)0x80004002);

        private IClassFactory? _realFactory;
        private bool _realFactoryLookedUp;

        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            // A new PropertySheetNotify is made per request. All of them share the static
            // Registry, so any instance resolves any handle.
            if (riid == typeof(IPropertySheetNotify).GUID)
            {
                if (pUnkOuter != IntPtr.Zero)
                {
                    return CLASS_E_NOAGGREGATION;
                }

                // GetComInterfaceForObject returns a referenced pointer, and that reference passes
                // to the caller through ppvObject.
                ppvObject = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(new PropertySheetNotify(), typeof(IPropertySheetNotify));
                return S_OK;
            }

            IClassFactory? real = GetRealFactory();
            SnapInDiagnostics.Trace("NodeManager class factory: " + riid.ToString("B") + " forwarded to mmcndmgr.dll (" + (real == null ? "unavailable" : "ok") + ")");
            // pUnkOuter and riid pass through unchanged, so the real factory decides aggregation
            // for other interfaces. If mmcndmgr.dll could not be used, every such request gets
            // E_NOINTERFACE.
            return real != null ? real.CreateInstance(pUnkOuter, ref riid, out ppvObject) : E_NOINTERFACE;
        }

        /// <summary>
        /// Lock counts are ignored and always succeed.
        /// </summary>
        public int LockServer(bool fLock) => S_OK;

        /// <summary>
        /// StdCall matches the calling convention of the DllGetClassObject export called through
        /// this delegate.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        private delegate int DllGetClassObjectFn(
            ref Guid rclsid,
            ref Guid riid,
            out IntPtr ppv);

        private IClassFactory? GetRealFactory()
        {
            if (_realFactoryLookedUp)
            {
                return _realFactory;
            }

            // The flag is set before the attempt, so a failed load, a missing export or an
            // exception is never retried; later calls return the cached result, null included.
            _realFactoryLookedUp = true;
            try
            {
                IntPtr module = LoadLibrary("mmcndmgr.dll");
                IntPtr proc = module == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(module, "DllGetClassObject");
                if (proc == IntPtr.Zero)
                {
                    return null;
                }

                DllGetClassObjectFn dllGetClassObject = System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<DllGetClassObjectFn>(proc);
                Guid clsid = ClsidNodeManager;
                Guid iid = IidClassFactory;
                // A non-negative HRESULT counts as success, but a null pointer is still treated as
                // failure.
                if (dllGetClassObject(ref clsid, ref iid, out IntPtr unk) >= 0 && unk != IntPtr.Zero)
                {
                    try
                    {
                        _realFactory = (IClassFactory)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(unk);
                    }
                    finally
                    {
                        // The runtime callable wrapper holds its own reference, so the one
                        // returned by DllGetClassObject is released here.
                        System.Runtime.InteropServices.Marshal.Release(unk);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception leaves _realFactory null, so forwarding then answers E_NOINTERFACE.
                SnapInDiagnostics.Trace("NodeManager class factory: loading mmcndmgr.dll failed: " + ex.Message);
            }

            return _realFactory;
        }
    }
}
