/*
 * Runs a helper executable that hosts a management console for one tool name and embeds its window
 * in a ServerManagerView. Commands go to the helper as JSON through Send, while its replies arrive
 * as JSON lines on standard output and are posted to the UI context, where they update the
 * session's state and notify the view. Attach starts the helper or re-parents its existing window,
 * Detach unparents it, CanClose asks the helper before closing, and Stop ends it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using RENDAREN.Theming;

namespace RENDAREN.App.Hosting;

internal sealed partial class ServerManagerSession
{
    /// <summary>
    /// One session per tool name; Get creates a session on first request and returns that same one
    /// afterwards, and Shutdown empties the table.
    /// </summary>
    private static readonly Dictionary<string, ServerManagerSession> sessions = new();
    private readonly string tool;
    /// <summary>
    /// Captured when the session is built; the output reader and exit watcher run off the UI thread
    /// and post their state changes here.
    /// </summary>
    private readonly SynchronizationContext ui = SynchronizationContext.Current
        ?? new WindowsFormsSynchronizationContext();
    private readonly object writeLock = new();
    private ServerManagerView? host;
    /// <summary>
    /// Pending answer to a CanClose request; it exists only while CanClose waits and is completed
    /// by the helper's reply, an error or the helper exiting.
    /// </summary>
    private TaskCompletionSource<bool>? closeReply;
    private bool closing;
    /// <summary>
    /// Set when the helper itself asks to close, so the next CanClose returns true without asking
    /// again; each Attach clears it.
    /// </summary>
    private bool closeApproved;
    /// <summary>
    /// Marks a deliberate stop so replies and exit notices from the old process are ignored.
    /// </summary>
    private bool stopping;

    private ServerManagerSession(string tool) => this.tool = tool;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetParent(nint child, nint parent);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);

    internal static ServerManagerSession Get(string tool = "server-manager")
        => sessions.TryGetValue(tool, out var value) ? value : sessions[tool] = new(tool);

    internal Process? Process { get; private set; }
    internal bool Ready { get; private set; }
    internal string? Error { get; private set; }
    internal nint Child { get; private set; }
    internal int ThemeRevision { get; private set; }
    internal int CaptureRevision { get; private set; }
    internal int Faults { get; private set; }
    internal string? ToolPolicy { get; private set; }
    internal string? ContextServer { get; private set; }
    internal bool AdministratorRequired { get; private set; }

    /// <summary>
    /// Only one view may host the session at a time; attaching the same view again is allowed.
    /// </summary>
    internal void Attach(ServerManagerView view, ThemePalette palette)
    {
        if (host is not null && host != view)
            throw new InvalidOperationException("Server Manager is already hosted.");
        host = view;
        closeApproved = false;
        // With no helper running, state is reset and a new helper is started; with one already
        // running, only its existing window is moved under the new view.
        if (Process is null)
        {
            stopping = false;
            Error = null;
            Ready = false;
            AdministratorRequired = false;
            Child = 0;
            ThemeRevision = 0;
            try
            {
                string helper = Path.Combine(AppContext.BaseDirectory,
                    "ManagementHost", "RENDAREN.ServerManager.Host.exe");
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(Strings.Availability_WindowsOnly);
                if (!File.Exists(helper)) throw new FileNotFoundException(Strings.ServerManager_HelperMissing, helper);
                ProcessStartInfo startInfo = new(helper)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardInputEncoding = new UTF8Encoding(false),
                    StandardOutputEncoding = Encoding.UTF8,
                    Arguments = $"--parent {Environment.ProcessId}",
                    WorkingDirectory = Environment.SystemDirectory
                };
                Process = Process.Start(startInfo) ?? throw new InvalidOperationException(Strings.ServerManager_LoadFailed);
                Process.StandardInput.AutoFlush = true;
                Send(new
                {
                    Command = "Initialize",
                    Parent = view.Handle.ToInt64(),
                    Width = view.ClientSize.Width,
                    Height = view.ClientSize.Height,
                    Language = System.Globalization.CultureInfo.CurrentUICulture.Name,
                    Tool = tool,
                    Palette = Transport(palette),
                    Assembly = tool == "iis"
                        ? IisManagerCompatibility.AssemblyPath(helper)
                        : ServerManagerCompatibility.AssemblyPath(helper)
                });
                Process process = Process;
                _ = Read(process);
                // Drains standard error until the helper exits, then reports the exit on the UI
                // context unless the process was replaced, stopped on purpose or needs
                // administrator rights; a blank error stream falls back to a tool-specific
                // message, an error already recorded is kept, and a waiting CanClose is released
                // with true.
                _ = Task.Run(async () =>
                {
                    string error = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync();
                    ui.Post(_ =>
                    {
                        if (Process != process || stopping || AdministratorRequired) return;
                        if (Error is null)
                        {
                            string message = string.IsNullOrWhiteSpace(error)
                                ? tool == "iis" ? Strings.IisManager_LoadFailed : Strings.ServerManager_UnexpectedExit
                                : error;
                            Error = message;
                        }
                        Ready = false;
                        closeReply?.TrySetResult(true);
                        host?.Changed();
                    }, null);
                });
            }
            catch (Exception exception)
            {
                // Any startup failure is kept as the error text and the partly started helper is
                // stopped.
                Error = exception.ToString();
                Stop();
            }
        }
        else if (Child != 0)
        {
            // Style index -16 is GWL_STYLE; setting 0x40000000 (WS_CHILD) and clearing 0x80000000
            // (WS_POPUP) turns the window back into a child before it is re-parented.
            SetWindowLongPtr(Child, -16,
                (nint)((GetWindowLongPtr(Child, -16).ToInt64() | 0x40000000L) & ~0x80000000L));
            SetParent(Child, view.Handle);
        }
        ApplyTheme(palette);
        Sync();
    }

    private async Task Read(Process process)
    {
        try
        {
            // Reads one JSON message per line until the output closes; lines that fail to parse
            // are skipped.
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                WindowsServerManagerMessage message;
                try { message = ServerManagerProtocol.Parse(line); }
                catch (JsonException) { continue; }
                ui.Post(_ =>
                {
                    if (Process != process || stopping) return;
                    if (message.Handle != 0) Child = (nint)message.Handle;
                    switch (message.State)
                    {
                        case "Ready": Ready = true; break;
                        case "AdministratorRequired": AdministratorRequired = true; break;
                        case "ThemeApplied": ThemeRevision++; break;
                        case "Captured": CaptureRevision++; break;
                        case "Error":
                            Error = message.Text ?? (tool == "iis" ? Strings.IisManager_LoadFailed : Strings.ServerManager_LoadFailed);
                            closeReply?.TrySetResult(false);
                            break;
                        case "Fault": Trace.TraceWarning("{0} host: {1}", tool, message.Text); Faults++; break;
                        case "CanClose": closeReply?.TrySetResult(true); break;
                        case "CloseDenied": closeReply?.TrySetResult(false); break;
                        // The helper asked to close itself, so approval is remembered and the
                        // view's close request passes CanClose straight away.
                        case "CloseRequested":
                            closeApproved = true;
                            host?.RequestClose();
                            break;
                        case "ToolPolicy": ToolPolicy = message.Text; break;
                        case "ContextServer": ContextServer = message.Text; break;
                        case "OpenTool":
                            {
                                // Text holds a JSON tool request, which is passed on only when the
                                // named file exists.
                                ToolRequest? request = JsonSerializer.Deserialize<ToolRequest>(message.Text!);
                                if (request is not null && File.Exists(request.Path))
                                    host?.RequestTool(request.Path, request.Arguments, request.Server);
                                break;
                            }
                    }
                    host?.Changed();
                }, null);
            }
        }
        catch (Exception exception)
        {
            // A read failure becomes the session error unless the process was stopped or replaced.
            ui.Post(_ =>
            {
                if (stopping || Process != process) return;
                Error = exception.ToString();
                host?.Changed();
            }, null);
        }
    }

    internal void Sync()
    {
        ServerManagerView? view = host;
        if (view is null || !view.IsHandleCreated || view.IsDisposed) return;
        // Sizes are clamped to at least 1 pixel, so a collapsed view still sends positive bounds;
        // a 0x300 client area, for example, is sent as 1x300.
        Send(new
        {
            Command = "Bounds",
            Parent = view.Handle.ToInt64(),
            Width = Math.Max(1, view.ClientSize.Width),
            Height = Math.Max(1, view.ClientSize.Height)
        });
        // The embedded window is shown only while the view is visible, the helper is ready and no
        // error is recorded.
        Send(new { Command = "Visible", Visible = view.Visible && Ready && Error is null });
    }

    internal void ApplyTheme(ThemePalette palette) => Send(new { Command = "Theme", Palette = Transport(palette) });

    private static object Transport(ThemePalette palette) => new
    {
        palette.IsDark,
        palette.ClassicRendering,
        FontFamily = palette.FontFamily ?? "Segoe UI",
        Canvas = palette.Canvas.ToArgb(),
        Surface = palette.Surface.ToArgb(),
        Raised = palette.Raised.ToArgb(),
        Text = palette.Text.ToArgb(),
        Muted = palette.Muted.ToArgb(),
        Accent = palette.Accent.ToArgb(),
        Selection = palette.Selection.ToArgb(),
        Border = palette.Border.ToArgb(),
        Header = palette.Header.ToArgb(),
        Success = palette.Success.ToArgb(),
        Warning = palette.Warning.ToArgb(),
        Danger = palette.Danger.ToArgb(),
        Info = palette.Info.ToArgb()
    };

    internal bool CanClose(Form owner)
    {
        // Re-entrant calls made during the pumped wait below are refused.
        if (closing) return false;
        // Closing is allowed without asking when the helper already approved it, isn't running,
        // has exited, isn't ready or has failed.
        if (closeApproved || Process is null || Process.HasExited || !Ready || Error is not null)
            return true;
        closing = true;
        closeReply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        bool ownerEnabled = owner?.Enabled ?? false;
        try
        {
            // The owner is disabled while waiting, so user input can't reach it during the pumped
            // loop below.
            if (ownerEnabled) owner!.Enabled = false;
            Send(new { Command = "CanClose" });
            System.Diagnostics.Stopwatch timeout = System.Diagnostics.Stopwatch.StartNew();
            // Polls in 15 ms steps for up to five minutes; a timeout leaves the task incomplete,
            // so the result is false and the close is refused.
            while (!closeReply.Task.IsCompleted && timeout.Elapsed < TimeSpan.FromMinutes(5))
            {
                // The reply is posted back through this same message pump.
                Application.DoEvents();
                closeReply.Task.Wait(15);
            }
            return closeReply.Task.IsCompletedSuccessfully && closeReply.Task.Result;
        }
        finally
        {
            // Always clears the pending reply, and re-enables the owner only if it was enabled
            // before and isn't disposed.
            closing = false;
            closeReply = null;
            if (ownerEnabled && owner is { IsDisposed: false }) owner.Enabled = true;
        }
    }

    internal void Detach(ServerManagerView view)
    {
        if (host != view) return;
        Send(new { Command = "Visible", Visible = false });
        if (Child != 0)
        {
            // Hides the window (0 is SW_HIDE), moves it to the desktop and flips WS_CHILD back to
            // WS_POPUP, the reverse of the re-parenting in Attach.
            ShowWindow(Child, 0);
            SetParent(Child, 0);
            SetWindowLongPtr(Child, -16,
                (nint)((GetWindowLongPtr(Child, -16).ToInt64() & ~0x40000000L) | 0x80000000L));
        }
        host = null;
        // A ready helper with no error keeps running for the next Attach; an unready or failed one
        // is stopped.
        if (!Ready || Error is not null) Stop();
    }

    private void Stop()
    {
        Process? process = Process;
        if (process is null) return;
        Send(new { Command = "Exit" });
        // Set right after the exit command, so the exit watcher and reader ignore whatever this
        // process does next.
        stopping = true;
        try
        {
            process.StandardInput.Close();
            // Only a helper that never became ready or has failed is killed; a ready one is left
            // to exit after its input closes.
            if (!Ready || Error is not null)
                if (!process.HasExited) process.Kill();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
        process.Dispose();
        Process = null;
        Child = 0;
        Ready = false;
    }

    internal static void Shutdown()
    {
        // Stops every session's helper and forgets the sessions, so a later Get starts a fresh
        // one.
        foreach (ServerManagerSession session in sessions.Values) session.Stop();
        sessions.Clear();
    }

    private sealed record ToolRequest(string Path, string Arguments, string Server);
}
