/*
 * Embeds the shared ADAC session window inside a WinForms control, with a status label, a
 * dismissible notice strip and an error-details button around it. When its handle is created, the
 * control attaches to DsacSession and subscribes to Changed. Each change re-renders the labels
 * through ShowState, marshalled to the UI thread when needed. The control detaches when its handle
 * is destroyed or it is disposed. ParentWindow and UnparentWindow switch the WPF window's native
 * handle between a child of this control and a top-level popup. SyncVisibility shows and sizes
 * that window only while this view is the session's Host.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using RENDAREN.Core;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App.Hosting;

/// <summary>Hosts ADAC's window (DsacSession) as a child of this control. Every member that reaches the WPF session
/// sits in its own method behind OperatingSystem.IsWindows(); elsewhere the view says that ADAC needs Windows.</summary>
internal sealed class DsacView : UserControl
{
    private readonly Label status = new() { Name = "status", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(24) };
    private readonly Label notices = new() { Dock = DockStyle.Top, Height = 46, Padding = new Padding(12, 6, 12, 6), Visible = false };
    private readonly RendarenButton details = new() { Dock = DockStyle.Bottom, Height = 42, Visible = false };
    private ThemePalette palette;
    /// <summary>
    /// True from Attach until Detach; the overrides, CanClose and ApplyTheme reach the session only
    /// while it is set.
    /// </summary>
    private bool attached;
    /// <summary>
    /// Native handle of the reparented ADAC window, or 0 when none is parented; UnparentWindow and
    /// SyncVisibility test it.
    /// </summary>
    private nint child;

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    internal DsacView(ThemePalette palette)
    {
        this.palette = palette;
        Name = "EmbeddedAdCenter";
        status.Text = OperatingSystem.IsWindows() ? Strings.Dsac_Loading : Strings.Availability_WindowsOnly;
        details.Text = Strings.Dsac_Details;
        details.Click += (_, _) => ShowError();
        notices.Click += (_, _) => DismissNotices();
        // Status is added before notices and details because WinForms docks controls from the
        // highest index down, so the Fill label takes only what the top and bottom strips leave.
        Controls.Add(status);
        Controls.Add(notices);
        Controls.Add(details);
        ApplyTheme(palette);
    }

    internal event EventHandler? CloseRequested;
    internal void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// A view that never attached can always close; an attached one asks the session, and no
    /// current session also counts as closable.
    /// </summary>
    internal bool CanClose() => !attached || SessionCanClose();

    internal void ApplyTheme(ThemePalette next)
    {
        palette = next;
        BackColor = status.BackColor = next.Surface;
        ForeColor = status.ForeColor = notices.ForeColor = details.ForeColor = next.Text;
        notices.BackColor = details.BackColor = next.Header;
        if (attached) ThemeSession(next);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Attaching waits for a handle, since ParentWindow uses Handle as the parent; a recreated
        // handle runs this again after DestroyHandle detached.
        if (OperatingSystem.IsWindows()) Attach();
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (attached) SyncVisibility(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (attached) SyncVisibility(); }
    /// <summary>
    /// Detaching happens before base.DestroyHandle, so the session is released while this control's
    /// handle still exists.
    /// </summary>
    protected override void DestroyHandle() { if (attached) Detach(); base.DestroyHandle(); }
    protected override void Dispose(bool disposing) { if (disposing && attached) Detach(); base.Dispose(disposing); }

    /// <summary>
    /// NoInlining keeps this session-touching body out of callers such as OnHandleCreated, so it is
    /// compiled only when actually called.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Attach()
    {
        var session = DsacSession.Get();
        attached = true;
        // Removing before adding keeps exactly one subscription when Attach runs again for a
        // recreated handle.
        session.Changed -= OnChanged;
        session.Changed += OnChanged;
        session.Attach(this, palette);
        ShowState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Detach()
    {
        attached = false;
        // Attached is cleared first; with no current session, there is nothing more to release.
        if (DsacSession.Current is not { } session) return;
        session.Changed -= OnChanged;
        session.Detach(this);
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        // Changed can arrive after disposal or before a handle exists, and BeginInvoke needs a
        // live handle.
        if (IsDisposed || !IsHandleCreated) return;
        // The session may raise Changed on another thread; BeginInvoke posts ShowState to the UI
        // thread without waiting for it.
        if (InvokeRequired) BeginInvoke(new Action(ShowState));
        else ShowState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowState()
    {
        if (IsDisposed || DsacSession.Current is not { } session) return;
        // Not ready and no error shows the loading text; an error shows its message plus the
        // details button; ready without error hides the label, so the child window is what shows.
        status.Visible = !session.Ready || session.Error is not null;
        status.Text = session.Error?.Message ?? Strings.Dsac_Loading;
        details.Visible = session.Error is not null;
        notices.Text = string.Join(Environment.NewLine, session.Notices);
        // The dismissal flag lives on the session, so later ShowState calls keep the strip hidden
        // until the session resets it.
        notices.Visible = session.Notices.Count > 0 && !session.NoticesDismissed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowError()
    {
        // The dialog title is the catalog name of the "ad-center" tool; error.ToString() passes
        // the full exception text, stack included, as the details.
        if (DsacSession.Current?.Error is { } error)
            RendarenErrorDialog.Show(FindForm(), ToolCatalog.All.Single(t => t.Id == "ad-center").Name, error.Message, error.ToString());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DismissNotices()
    {
        if (DsacSession.Current is { } session) session.NoticesDismissed = true;
        notices.Visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SessionCanClose() => DsacSession.Current?.CanClose() != false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ThemeSession(ThemePalette next) => DsacSession.Current?.ApplyTheme(next);

    /// <summary>Makes ADAC's window a child of this control (WS_CHILD instead of WS_POPUP).</summary>
    internal void ParentWindow(System.Windows.Window window)
    {
        // EnsureHandle creates the native window even if the WPF window has never been shown.
        child = new WindowInteropHelper(window).EnsureHandle();
        // Style index -16 is GWL_STYLE: the WS_CHILD bit is set and WS_POPUP is cleared before
        // reparenting, so the window behaves as a child.
        SetWindowLongPtr(child, -16, (nint)(((long)GetWindowLongPtr(child, -16) | 0x40000000L) & ~0x80000000L));
        SetParent(child, Handle);
    }

    internal void UnparentWindow()
    {
        if (child == 0) return;
        // This reverses ParentWindow: the window returns to the desktop, then gets its popup style
        // back; zeroing child makes a second call do nothing.
        SetParent(child, 0);
        SetWindowLongPtr(child, -16, (nint)(((long)GetWindowLongPtr(child, -16) & ~0x40000000L) | 0x80000000L));
        child = 0;
    }

    /// <summary>Shows ADAC's window over the whole control once its data is loaded, and hides it otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SyncVisibility()
    {
        // This only acts when the session has a window and this view is its host, so resizes of
        // other views leave it alone.
        if (DsacSession.Current is not { Window: { } window } session || !ReferenceEquals(session.Host, this)) return;
        if (Visible && session.Ready && session.Error is null && child != 0)
        {
            window.Show();
            // The window is placed at the client origin and sized to the client area, with at
            // least 1×1; flags SWP_NOZORDER and SWP_NOACTIVATE keep its z-order and focus.
            SetWindowPos(child, 0, 0, 0, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), 0x0010 | 0x0004);
        }
        else window.Hide();
        // Labels are refreshed after every show or hide so they cover exactly the cases where the
        // window is hidden.
        ShowState();
    }
}
