/*
 * Hosts an embedded Server Manager or IIS Manager window inside the app, showing a status label
 * with details and elevation buttons until a shared session reports it is ready. The tool string
 * picks the texts and the control name. OnLoad fetches the ServerManagerSession for that tool and
 * attaches this view, and handle, size, visibility and focus changes are forwarded to it. Session
 * state is read through pass-through properties, Changed refreshes the overlay from them, and
 * commands go to the session as anonymous objects with a Command field; Detach runs when the
 * handle is destroyed or the control is disposed.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using RENDAREN.Admin;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App.Hosting;

internal class ServerManagerView : UserControl, IRendarenView, IRendarenCloseRequestedView
{
    private readonly string tool;
    private readonly RendarenButton elevate = new() { Dock = DockStyle.Bottom, Height = 46, Visible = false };
    private readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(24) };
    private readonly RendarenButton details = new() { Dock = DockStyle.Bottom, Height = 42, Visible = false };
    private ThemePalette palette;
    private ServerManagerSession? session;

    /// <summary>
    /// Single throws unless the catalog holds exactly one entry with Id "iis".
    /// </summary>
    private string Title => tool == "iis"
        ? ToolCatalog.All.Single(t => t.Id == "iis").Name
        : Strings.ServerManager_Title;
    private string Loading => tool == "iis" ? Strings.IisManager_Loading : Strings.ServerManager_Loading;
    private string LoadFailed => tool == "iis" ? Strings.IisManager_LoadFailed : Strings.ServerManager_LoadFailed;
    public Control Content => this;
    public event EventHandler? CloseRequested;

    internal ServerManagerView(ThemePalette palette, string tool = "server-manager")
    {
        this.tool = tool;
        this.palette = palette;
        Name = tool == "iis" ? "EmbeddedIisManager" : "EmbeddedServerManager";
        status.Text = Loading;
        details.Text = Strings.Dsac_Details;
        elevate.Text = Strings.IisManager_Elevate;
        elevate.Click += (_, _) => ElevationRequested?.Invoke();
        // The Fill-docked label is added first so the two bottom-docked buttons are laid out
        // before it and the label takes the remaining space.
        Controls.Add(status);
        Controls.Add(details);
        Controls.Add(elevate);
        // Shows the session's error text, or an empty string when there is none.
        details.Click += (_, _) => RendarenErrorDialog.Show(FindForm(), Title, LoadFailed, StartupError ?? "");
        Apply(palette);
    }

    /// <summary>
    /// These return defaults (false, null, 0) until OnLoad has fetched a session.
    /// </summary>
    internal bool Ready => session?.Ready == true;
    internal string? StartupError => session?.Error;
    internal nint ChildWindow => session?.Child ?? 0;
    internal int ThemeRevision => session?.ThemeRevision ?? 0;
    internal int CaptureRevision => session?.CaptureRevision ?? 0;
    internal Process? HelperProcess => session?.Process;
    internal string? ToolPolicy => session?.ToolPolicy;
    internal string? ContextServer => session?.ContextServer;
    internal bool AdministratorRequired => session?.AdministratorRequired == true;
    internal void InspectTools() => session?.Send(new { Command = "ToolPolicy" });
    internal void InvokeToolsEntry(string file) => session?.Send(new { Command = "InvokeToolsEntry", File = file });
    internal void InvokeServerConsole(string file) => session?.Send(new { Command = "InvokeServerConsole", File = file });
    internal void InspectApplication() => session?.Send(new { Command = "Inspect" });

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Obtained by tool name, so the session may outlive this view; Attach hands it this view
        // and the current palette.
        session = ServerManagerSession.Get(tool);
        session.Attach(this, palette);
        Changed();
    }

    private void Apply(ThemePalette next)
    {
        // Skips theme work while this control or its form is being torn down.
        if (Disposing || IsDisposed || FindForm() is { Disposing: true }) return;
        palette = next;
        BackColor = next.Surface;
        ForeColor = next.Text;
        status.BackColor = next.Surface;
        status.ForeColor = next.Text;
        details.BackColor = next.Header;
        details.ForeColor = next.Text;
        elevate.BackColor = next.Header;
        elevate.ForeColor = next.Text;
        session?.ApplyTheme(next);
    }

    public void ApplyTheme(ThemePalette palette) => Apply(palette);
    /// <summary>
    /// With no session the view can always close; otherwise the session decides, given the owning
    /// form.
    /// </summary>
    public bool CanClose() => session?.CanClose(FindForm()) != false;

    internal void Changed()
    {
        if (IsDisposed || Disposing || FindForm() is { Disposing: true }) return;
        // The label stays visible while loading and whenever an error exists, even after Ready.
        status.Visible = !Ready || StartupError is not null;
        details.Visible = StartupError is not null;
        elevate.Visible = AdministratorRequired;
        // Administrator-required text outranks the error text, which outranks loading: not ready,
        // no error and no admin flag shows Loading.
        status.Text = AdministratorRequired
            ? Strings.IisManager_AdministratorRequired
            : StartupError is null ? Loading : LoadFailed;
        // Lets the session resync after the overlay has changed.
        session?.Sync();
    }

    internal void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
    internal void RequestTool(string path, string arguments, string server) => ToolRequested?.Invoke(path, arguments, server);
    internal void CapturePreview(string path) => session?.Send(new { Command = "Capture", Path = path });
    internal void CaptureMenu(string path, bool highlight = false) => session?.Send(new { Command = "CaptureMenu", Path = path, Highlight = highlight });
    internal void CaptureServerDialog(string path) => session?.Send(new { Command = "CaptureServerDialog", Path = path });
    internal void NavigatePreview(string page) => session?.Send(new { Command = "Navigate", Page = page });
    internal event Action? ElevationRequested;
    internal event Action<string, string, string>? ToolRequested;
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); session?.Sync(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); session?.Sync(); }
    protected override void OnEnter(EventArgs e) { base.OnEnter(e); session?.Send(new { Command = "Focus" }); }
    /// <summary>
    /// Re-attaches only once OnLoad has created a session, covering a handle recreated after
    /// DestroyHandle detached it.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (session is not null) session.Attach(this, palette); }
    /// <summary>
    /// Detaches before the base destroys the handle, while it is still valid.
    /// </summary>
    protected override void DestroyHandle() { session?.Detach(this); base.DestroyHandle(); }
    protected override void Dispose(bool disposing) { if (disposing) session?.Detach(this); base.Dispose(disposing); }
}
