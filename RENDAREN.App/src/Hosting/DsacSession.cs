/*
 * Runs the ADAC WPF application in this process as one shared session, driving its internal
 * members through reflection, and parents its main window into one DsacView host at a time. Get
 * creates the session lazily. Attach builds the window once, applies the theme, reactivates a
 * deactivated page and starts the background data load. Detach deactivates the page, then hides
 * and unparents the window. Failures in Attach, in data startup and in ADAC dispatcher errors go
 * through Fail into Error. Shutdown tears the session down through the static Current instance.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using RENDAREN.Theming;
using WpfApplication = System.Windows.Application;

namespace RENDAREN.App.Hosting;

sealed class DsacSession
{
    /// <summary>
    /// Both flag sets include non-public members because the hosted types are driven through their
    /// internal members.
    /// </summary>
    const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    WpfApplication? app;
    Type? appType;
    Assembly? assembly;
    Task? startup;
    DsacTheme? theme;
    /// <summary>
    /// Set only by Shutdown, so OnClosing lets the window really close instead of cancelling it.
    /// </summary>
    bool shuttingDown;
    /// <summary>
    /// Set when the window's own close was accepted, so CanClose skips the prompts; reset on every
    /// Attach and Detach.
    /// </summary>
    bool closeApproved;
    /// <summary>
    /// True after the page was told NavigateAway or a close was requested; Attach then replays
    /// Navigating and Navigated once and clears it.
    /// </summary>
    bool pageDeactivated;

    internal static DsacSession? Current { get; private set; }

    internal static DsacSession Get()
    {
        Current ??= new DsacSession();
        return Current;
    }

    internal Window? Window { get; private set; }
    internal DsacView? Host { get; private set; }
    /// <summary>
    /// A host counts as a parent only while it is not disposed and already has a native handle.
    /// </summary>
    internal bool HasParent
    {
        get
        {
            var host = Host;
            return host is not null && !host.IsDisposed && host.IsHandleCreated;
        }
    }

    internal bool Ready { get; private set; }
    internal Exception? Error { get; private set; }
    internal List<string> Notices { get; } = [];
    internal bool NoticesDismissed { get; set; }
    internal string? SettingsError { get; private set; }

    internal void AddNotice(string message)
    {
        Notices.Add(message);
        NoticesDismissed = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void RecordSettingsError(Exception error) => SettingsError = error.ToString();

    internal event EventHandler? Changed;

    internal void Attach(DsacView host, ThemePalette palette)
    {
        // Only one view can host the window; attaching the same view again is allowed and just
        // refreshes state.
        if (Host is not null && !ReferenceEquals(Host, host))
            throw new InvalidOperationException("ADAC is already hosted in another view.");
        Host = host;
        closeApproved = false;
        // After a failure nothing is rebuilt; listeners are only told to show the stored Error.
        if (Error is not null)
        {
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        try
        {
            EnsureWindow(palette);
            host.ParentWindow(Window!);
            theme!.Apply(palette);
            // Replays the navigation events with the navigation service's selected item, so a page
            // deactivated by Detach or a close request becomes active again.
            if (Ready && pageDeactivated)
            {
                if (CurrentPage() is { } page)
                {
                    var navigation = appType!.GetProperty("NavService", Static)!.GetValue(null)!;
                    Invoke(page, "Navigating", navigation.GetType().GetProperty("SelectedItem")!.GetValue(navigation)!);
                    Invoke(page, "Navigated");
                }
                pageDeactivated = false;
            }
            // The data load starts only on the first successful attach; later attaches reuse the
            // same task.
            startup ??= StartDataAsync();
            host.SyncVisibility();
        }
        catch (Exception problem) { Fail(problem); }
    }

    void EnsureWindow(ThemePalette palette)
    {
        if (Window is not null || Error is not null) return;
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("ADAC requires the UI STA thread.");
        // A user domain equal to the machine name means a local account, which is rejected before
        // any ADAC type is loaded.
        if (Environment.UserDomainName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Strings.Dsac_DomainRequired);
        assembly = DsacCompatibility.Assembly;
        appType = assembly.GetType("Microsoft.ActiveDirectory.UI.App", true)!;
        // WPF allows one Application per AppDomain, so an existing one blocks creating the ADAC
        // App.
        if (WpfApplication.Current is not null)
            throw new InvalidOperationException(Strings.Dsac_ApplicationConflict);
        assembly.GetType("Microsoft.ActiveDirectory.UI.Common.Utility", true)!
            .GetProperty("ApplicationDispatcher", Static)!.SetValue(null, Dispatcher.CurrentDispatcher);
        app = (WpfApplication)Activator.CreateInstance(appType)!;
        // Explicit shutdown keeps the App alive when its main window closes or hides; only
        // Shutdown ends it.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        app.DispatcherUnhandledException += OnDispatcherError;
        Invoke(app, "LoadApplicationResources");
        Invoke(app, "Preset");
        assembly.GetType("Microsoft.ActiveDirectory.UI.Wpf.BusyCursorManager", true)!
            .GetMethod("Initialize", Static)!.Invoke(null, null);
        Invoke(app, "InitMainWindow");
        Window = app.MainWindow;
        appType.GetField("_lastWindowState", Instance)!.SetValue(app, WindowState.Normal);
        // Borderless, non-resizable, out of the taskbar and pinned at 0,0, the window fits its use
        // as an embedded child.
        Window.WindowStyle = WindowStyle.None;
        Window.ResizeMode = ResizeMode.NoResize;
        Window.ShowInTaskbar = false;
        Window.WindowStartupLocation = WindowStartupLocation.Manual;
        Window.WindowState = WindowState.Normal;
        Window.Left = Window.Top = 0;
        Window.Closing += OnClosing;
        theme = new DsacTheme(app, Window, palette, false);
        // Lets keyboard input reach the modeless WPF window while a Windows Forms message loop is
        // running.
        ElementHost.EnableModelessKeyboardInterop(Window);
    }

    async Task StartDataAsync()
    {
        try
        {
            // GetData runs on a pool thread with blank worker arguments; after the await,
            // PrepareDataComplete runs on the caller's synchronization context.
            await Task.Run(() => Invoke(app!, "GetData", null, new DoWorkEventArgs(null)));
            Invoke(app!, "PrepareDataComplete", null, new RunWorkerCompletedEventArgs(null, null, false));
            // Waiting at ApplicationIdle priority drains queued higher-priority work first, so
            // Ready is set only after the UI has processed the completion.
            app!.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            Ready = true;
            Host?.SyncVisibility();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception problem) { Fail(problem); }
    }

    void OnDispatcherError(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var text = e.Exception.ToString();
        // Only exceptions whose text mentions the ADAC or management UI namespaces are handled and
        // turned into a failure; others propagate as usual.
        if (!text.Contains("Microsoft.ActiveDirectory.", StringComparison.Ordinal) &&
            !text.Contains("Microsoft.Management.UI", StringComparison.Ordinal)) return;
        e.Handled = true;
        Fail(e.Exception);
    }

    void Fail(Exception error)
    {
        // GetBaseException keeps the innermost error, unwrapping the TargetInvocationException
        // layers that reflection calls add.
        Error = error.GetBaseException();
        Window?.Hide();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        if (shuttingDown) return;
        // A close already cancelled by another handler is left alone; otherwise the close is
        // cancelled and turned into a request to the host.
        bool shouldShutdown = !e.Cancel;
        e.Cancel = true;
        if (!shouldShutdown) return;
        closeApproved = true;
        pageDeactivated = true;
        Host?.RequestClose();
    }

    internal bool CanClose()
    {
        // Nothing needs confirming when the window itself approved the close, data never loaded,
        // the session failed or no window exists.
        if (closeApproved || !Ready || Error is not null || Window is null) return true;
        // Either ADAC call returning false vetoes the close.
        if (!(bool)assembly!.GetType("Microsoft.ActiveDirectory.UI.PropertyPages.PropertyPageFactory", true)!
                .GetMethod("CloseAllPropertyPages", Static)!.Invoke(null, null)!)
            return false;
        return (bool)assembly.GetType("Microsoft.ActiveDirectory.UI.Common.ADMuxBackgroundWorker", true)!
            .GetMethod("StopBackgroundWorksWithPrompt", Static)!.Invoke(null, null)!;
    }

    internal void Detach(DsacView host)
    {
        if (!ReferenceEquals(Host, host)) return;
        // The page is deactivated at most once; an error here is stored without Fail, so Changed
        // is not raised.
        if (Ready && Error is null && !pageDeactivated)
        {
            try
            {
                if (CurrentPage() is { } page) Invoke(page, "NavigateAway");
                pageDeactivated = true;
            }
            catch (Exception problem) { Error = problem.GetBaseException(); }
        }
        Window?.Hide();
        host.UnparentWindow();
        Host = null;
        closeApproved = false;
    }

    /// <summary>
    /// Returns null when there is no window or the view model lacks a CurrentPageViewModel
    /// property.
    /// </summary>
    object? CurrentPage()
        => Window?.GetType().GetField("_viewModel", Instance)?.GetValue(Window)?.GetType()
            .GetProperty("CurrentPageViewModel", Instance)?.GetValue(Window.GetType().GetField("_viewModel", Instance)!.GetValue(Window));

    internal void ApplyTheme(ThemePalette palette) => theme?.Apply(palette);

    /// <summary>
    /// Looks up the named method among public and non-public instance methods of the runtime type;
    /// a missing name throws.
    /// </summary>
    internal static object? Invoke(object target, string method, params object?[]? args)
        => target.GetType().GetMethod(method, Instance)!.Invoke(target, args);

    internal static void Shutdown()
    {
        var session = Current;
        // Does nothing if no session ever created the App.
        if (session?.app is null) return;
        session.shuttingDown = true;
        if (session.Host is { } host) session.Detach(host);
        session.theme?.Dispose();
        session.app.DispatcherUnhandledException -= session.OnDispatcherError;
        // While the data load is still running, the window, runspace pool and App stay in place;
        // only detaching, theme disposal and unhooking happen.
        if (session.startup is { IsCompleted: false }) return;
        try
        {
            session.Window?.Close();
        }
        catch (Exception error)
        {
            Trace.WriteLine(error);
        }
        var engine = session.assembly?.GetType("Microsoft.ActiveDirectory.UI.PowerShellHosting.PshHostingEngine");
        // The runspace pool is torn down only when ADAC actually created one.
        if (engine is not null && engine.GetField("_runspacePool", Static)?.GetValue(null) is not null)
        {
            try { engine.GetMethod("UninitializeRunspacePool", Static)!.Invoke(null, null); }
            catch (Exception error) { Trace.WriteLine(error); }
        }
        session.app.Shutdown();
    }
}
