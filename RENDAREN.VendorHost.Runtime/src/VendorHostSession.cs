/*
 * Owns one launched helper process and its pipe server. Listen raises NavigationRequested for each
 * NAVIGATE line that has a non-empty target. Attach puts the helper's window, taken from READY,
 * under the caller's window and sizes it. Dispose asks that window to close, kills the process if
 * it is still running after two seconds, and releases both handles.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace RENDAREN.VendorHost.Runtime;

/// <summary>A running vendor helper: its child window (READY line) and its navigation pipe.</summary>
public sealed class VendorHostSession : IDisposable
{
    private readonly Process process;
    private readonly NamedPipeServerStream pipe;
    private bool disposed;

    internal VendorHostSession(Process process, NamedPipeServerStream pipe)
    {
        this.process = process;
        this.pipe = pipe;
    }

    /// <summary>
    /// Starts as an empty READY, so Handle reads 0 and the window calls do nothing until the
    /// launcher sets the real message.
    /// </summary>
    public VendorHostMessage Ready { get; internal set; } = new("READY", new Dictionary<string, string>());
    public VendorHostMessage? VisualRender { get; internal set; }
    public bool HasExited => disposed || process.HasExited;
    public event EventHandler<VendorNavigationRequestedEventArgs>? NavigationRequested;

    /// <summary>
    /// Started without being awaited; a disposed or broken pipe ends the loop quietly through the
    /// filtered catch.
    /// </summary>
    internal async void Listen()
    {
        try
        {
            // After this await, NavigationRequested may be raised off the caller's thread.
            await pipe.WaitForConnectionAsync().ConfigureAwait(false);
            using var reader = new StreamReader(pipe);
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
                if (VendorHostMessage.Parse(line) is { Kind: "NAVIGATE" } message && message["target"] is { Length: > 0 } target)
                    NavigationRequested?.Invoke(this, new(target, message.Device));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    public void Attach(nint parent, int width, int height)
    {
        if (!OperatingSystem.IsWindows() || Ready.Handle == 0) return;
        SetParent(Ready.Handle, parent);
        Resize(width, height);
    }

    public void Resize(int width, int height)
    {
        if (OperatingSystem.IsWindows() && Ready.Handle != 0) MoveWindow(Ready.Handle, 0, 0, width, height, true);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            if (!process.HasExited)
            {
                // The helper's window is first asked to close; the process is killed only if it is
                // still running after 2000 ms.
                if (OperatingSystem.IsWindows() && Ready.Handle != 0) PostMessage(Ready.Handle, 0x0010, 0, 0);
                if (!process.WaitForExit(2000)) process.Kill();
            }
        }
        catch (InvalidOperationException) { }
        // Reached even when HasExited throws because the process never started, so the pipe and
        // process handles are still released.
        pipe.Dispose();
        process.Dispose();
    }

    [DllImport("user32.dll")] private static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll")] private static extern bool MoveWindow(nint hwnd, int x, int y, int width, int height, bool repaint);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, int message, nint wParam, nint lParam);
}
