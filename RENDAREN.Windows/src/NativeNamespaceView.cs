/*
 * Hosts the shell's own IExplorerBrowser view of a namespace address. The BrowserSite answers the Control Panel's
 * navigation requests so that links inside the view stay in this control. Windows shell only: off Windows Navigate
 * throws PlatformNotSupportedException.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RENDAREN.Windows.Interop;

namespace RENDAREN.Windows;

/// <summary>
/// Creates one explorer browser lazily on the first Navigate and reuses it until CloseView; the
/// browser's notifications surface as NavigationCompleted and NavigationFailed.
/// </summary>
public sealed class NativeNamespaceView : Control
{
    private static readonly Guid ExplorerBrowserClass = new("71F96385-DDD6-48D3-A0C1-AE06E8B055FB");
    private static readonly Guid ShellView = new("000214E3-0000-0000-C000-000000000046");
    /// <summary>
    /// browser, events and cookie belong together: Browser sets all three, CloseView clears them,
    /// and cookie is the Advise registration that Unadvise removes.
    /// </summary>
    private IExplorerBrowser? browser;
    private BrowserEvents? events;
    private uint cookie;
    /// <summary>
    /// One site for the control's lifetime; it is attached to every browser that gets created and
    /// disposed with the control.
    /// </summary>
    private readonly BrowserSite site = new();

    public event EventHandler? NavigationCompleted;
    public event EventHandler? NavigationFailed;
    public string? CurrentAddress { get; private set; }
    public Action<string>? Trace { get; set; }

    public NativeNamespaceView()
    {
        // A navigation request from inside the view is queued with BeginInvoke, so Navigate runs
        // after the site's callback has returned; the 0 reports success to the caller.
        site.Navigate = address =>
        {
            BeginInvoke(() => Navigate(address));
            return 0;
        };
    }

    /// <summary>The Control Panel's start page, in any of the forms an address takes; a page below it is not.</summary>
    public static bool IsControlPanelHome(string? address)
    {
        // Strips a leading "shell:", trailing backslashes and then one trailing "\0" segment
        // before comparing case-insensitively with two class IDs. Example: MainForm's Home loses
        // "shell:" and "\0" and matches the first ID.
        var value = Regex.Replace(address ?? "", @"^shell:", "", RegexOptions.IgnoreCase).TrimEnd('\\');
        if (value.EndsWith(@"\0", StringComparison.Ordinal)) value = value[..^2];
        return value.Equals("::{26EE0668-A00A-44D7-9371-BEB064C98683}", StringComparison.OrdinalIgnoreCase)
            || value.Equals("::{21EC2020-3AEA-1069-A2DD-08002B30309D}", StringComparison.OrdinalIgnoreCase);
    }

    public void Navigate(string address)
    {
        // The site receives the trace hook and the address before the browser exists or navigates.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        site.Trace = Trace;
        site.SetNamespace(address);
        var current = Browser();
        // CurrentAddress changes even if the parse or browse below throws.
        CurrentAddress = address;
        Trace?.Invoke("Navigate: " + address);
        // The parsed PIDL belongs to this method and is freed in finally whether BrowseToIDList
        // succeeds or fails; a failed parse throws before there is anything to free.
        var hr = ShellFolder.SHParseDisplayName(address, 0, out var pidl, 0, out _);
        if (hr < 0) throw new COMException(address, hr);
        try
        {
            hr = current.BrowseToIDList(pidl, 0);
            if (hr < 0) throw new COMException(address, hr);
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    /// <summary>
    /// Sets the site, then calls Initialize to host the browser in this control's client area, then
    /// sets options and subscribes to events; after the first call it only returns the stored
    /// browser.
    /// </summary>
    private IExplorerBrowser Browser()
    {
        if (browser is not null) return browser;
        var created = (IExplorerBrowser)Activator.CreateInstance(Type.GetTypeFromCLSID(ExplorerBrowserClass, true)!)!;
        ((IObjectWithSite)created).SetSite(site);
        // FOLDERSETTINGS is two 32-bit fields, hence 8 bytes, freed as soon as Initialize returns.
        var settings = Marshal.AllocCoTaskMem(8);
        try
        {
            Marshal.WriteInt32(settings, 0, 1); // FOLDERSETTINGS: FVM_ICON, no flags
            Marshal.WriteInt32(settings, 4, 0);
            Marshal.ThrowExceptionForHR(created.Initialize(Handle, Bounds(), settings));
        }
        finally { Marshal.FreeCoTaskMem(settings); }
        created.SetOptions(0x04 | 0x40); // EBO_ALWAYSNAVIGATE | EBO_NOBORDER
        events = new BrowserEvents(this);
        created.Advise(events, out cookie);
        return browser = created;
    }

    /// <summary>
    /// Coordinates are relative to the control: origin 0,0 and the current client size.
    /// </summary>
    private NativeRect Bounds() => new() { Right = ClientSize.Width, Bottom = ClientSize.Height };

    /// <summary>
    /// True when the browser currently has a shell view; the pointer fetched for the test is
    /// released at once.
    /// </summary>
    public bool HasNativeView()
    {
        if (browser is null || browser.GetCurrentView(ShellView, out var view) < 0 || view == IntPtr.Zero) return false;
        Marshal.Release(view);
        return true;
    }

    /// <summary>
    /// Item count of the current folder view, or null when there is no browser, no folder view, or
    /// the count call fails.
    /// </summary>
    public int? GetViewItemCount()
    {
        if (browser is null || browser.GetCurrentView(typeof(IFolderView).GUID, out var raw) < 0 || raw == IntPtr.Zero) return null;
        // The runtime wrapper holds its own reference, so the raw pointer is released right away
        // and the wrapper is released in finally.
        var view = (IFolderView)Marshal.GetObjectForIUnknown(raw);
        Marshal.Release(raw);
        try { return view.ItemCount(2, out var count) < 0 ? null : count; } // SVGIO_ALLVIEW
        finally { Marshal.ReleaseComObject(view); }
    }

    /// <summary>
    /// Unsubscribes, destroys and releases the browser; the site is kept, and the next Navigate
    /// builds a new browser.
    /// </summary>
    public void CloseView()
    {
        if (browser is null) return;
        browser.Unadvise(cookie);
        browser.Destroy();
        Marshal.ReleaseComObject(browser);
        browser = null;
        events = null;
        CurrentAddress = null;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Keeps the hosted view the size of the control; before the first navigation there is no
        // browser to resize.
        browser?.SetRect(IntPtr.Zero, Bounds());
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CloseView();
            site.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Forwards completion and failure to the owner's events, and accepts pending and view-created
    /// notifications with 0 without acting on them.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class BrowserEvents(NativeNamespaceView owner) : IExplorerBrowserEvents
    {
        public int OnNavigationPending(IntPtr pidl) => 0;
        public int OnViewCreated(IntPtr view) => 0;
        public int OnNavigationComplete(IntPtr pidl)
        {
            owner.NavigationCompleted?.Invoke(owner, EventArgs.Empty);
            return 0;
        }
        public int OnNavigationFailed(IntPtr pidl)
        {
            owner.NavigationFailed?.Invoke(owner, EventArgs.Empty);
            return 0;
        }
    }
}
