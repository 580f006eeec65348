/*
 * Runs a display change as a provisional preview, negotiated over a named pipe that allows one
 * server instance. BeginAsync creates the server end and starts the guard, either as a task in
 * this process or as an elevated copy of this program. It waits up to 30 seconds for the guard to
 * connect, sends one command and reads the preview reply. The returned Session owns the pipe and
 * starts reading the final reply at once, so that reply arrives whether the user decides or the
 * guard's countdown ends first. DecideAsync sends keep or revert, and DisposeAsync closes the pipe
 * and waits briefly for the worker.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace RENDAREN.Display;

/// <summary>Starts a guarded preview of a display change.</summary>
public interface IDisplayPreviewService
{
    Task<IDisplayPreview> BeginAsync(DisplayChange change);
}

/// <summary>
/// The owner side of a preview session: a pipe named "rendaren-display-…", the guard worker on the
/// other end, and LF-terminated JSON GuardCommand/GuardReply. On Windows the worker is this program,
/// elevated, with <c>--display-guard</c>; elsewhere nothing elevates, so the guard runs in this process
/// on <paramref name="local"/>.
/// </summary>
public sealed class DisplayPreviewClient(IDisplayBackend? local) : IDisplayPreviewService
{
    /// <summary>
    /// A null backend selects the separate elevated process. So Windows uses the worker process,
    /// and other platforms run the guard locally on the screen-based backend.
    /// </summary>
    public DisplayPreviewClient() : this(OperatingSystem.IsWindows() ? null : LocalDisplay.Create()) { }

    /// <summary>
    /// A public change becomes a "preview" command that carries the change's expected fingerprint.
    /// </summary>
    public Task<IDisplayPreview> BeginAsync(DisplayChange change) => BeginAsync(new GuardCommand("preview", change, null, change.ExpectedFingerprint));

    internal async Task<IDisplayPreview> BeginAsync(GuardCommand command)
    {
        // A fresh GUID suffix gives each session its own pipe name.
        var name = "rendaren-display-" + Guid.NewGuid().ToString("N");
        // The server allows one instance, so only one client can connect to this name.
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            var worker = local is { } backend ? Task.Run(() => RunLocalAsync(name, backend)) : StartWorker(name);
            var connected = pipe.WaitForConnectionAsync();
            // The first task to finish decides the outcome. A connection proceeds, a worker that
            // ended reports its exit code, and the 30-second delay reports that no connection was
            // made.
            if (await Task.WhenAny(connected, worker, Task.Delay(TimeSpan.FromSeconds(30))) != connected)
                throw new InvalidOperationException(worker.IsCompleted ? $"The display preview worker ended ({worker.Result})." : "The display preview worker did not connect.");
            await connected;
            // The reader's leaveOpen flag is true, so the reader never closes the pipe that
            // Session still writes to.
            var reader = new StreamReader(pipe, new System.Text.UTF8Encoding(false), false, 1024, true);
            await WriteAsync(pipe, command);
            var preview = await DisplayGuard.ReadAsync<GuardReply>(reader, CancellationToken.None);
            // An "invalid" reply that has a state and a comma-separated error list is translated
            // one code at a time. For example, "A,B" becomes the texts for Error_A and Error_B,
            // joined by a space.
            if (preview.Status != "preview")
                throw new InvalidOperationException(preview is { Status: "invalid", State: not null, Error: { } codes } ? string.Join(" ", codes.Split(',').Select(c => DisplayTexts.Get("Error_" + c))) : preview.Error ?? preview.Status);
            return new Session(pipe, reader, worker, preview);
        }
        catch
        {
            // No Session exists yet to own the pipe, so any failure before that point disposes it
            // here.
            pipe.Dispose();
            throw;
        }
    }

    static async Task<int> RunLocalAsync(string name, IDisplayBackend backend)
    {
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The client gives up after 10 seconds if the server end is not listening.
        await pipe.ConnectAsync(10000);
        return await DisplayGuard.RunAsync(pipe, backend, DisplayWorker.Allowed);
    }

    static Task<int> StartWorker(string name)
    {
        // Shell execute with the runas verb requests elevation. The pipe name is the only argument
        // after --display-guard.
        var process = Process.Start(new ProcessStartInfo(typeof(DisplayPreviewClient).Assembly.Location, "--display-guard " + name) { UseShellExecute = true, Verb = "runas" })!;
        // The exit code appears in BeginAsync's error when the worker ends before connecting.
        return Task.Run(() => { process.WaitForExit(); return process.ExitCode; });
    }

    static async Task WriteAsync(Stream pipe, GuardCommand command)
    {
        // Each command is one JSON object followed by LF, which is the line framing the guard
        // reads.
        var bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(command) + "\n");
        await pipe.WriteAsync(bytes, 0, bytes.Length);
        await pipe.FlushAsync();
    }

    sealed class Session : IDisplayPreview
    {
        readonly Stream pipe;
        readonly Task<int> worker;

        public Session(Stream pipe, StreamReader reader, Task<int> worker, GuardReply preview)
        {
            this.pipe = pipe; this.worker = worker; Preview = preview;
            // The worker's last word: after a decision, or on its own when the countdown runs out.
            Completion = Task.Run(async () =>
            {
                // A broken pipe while reading becomes a synthetic "failed" reply, so Completion
                // does not fault with an IOException.
                try { return await DisplayGuard.ReadAsync<GuardReply>(reader, CancellationToken.None); }
                catch (IOException) { return new GuardReply("failed", Error: "The display preview worker ended without an outcome."); }
            });
        }

        public GuardReply Preview { get; }

        public Task<GuardReply> Completion { get; }

        public async Task<GuardReply> DecideAsync(bool keep)
        {
            // If the guard has already sent its outcome, nothing is written and that outcome is
            // returned.
            if (!Completion.IsCompleted)
            {
                // A failed write means the guard has gone. Completion then yields either its last
                // reply or the synthetic failure.
                try { await WriteAsync(pipe, new GuardCommand(keep ? "keep" : "revert")); }
                catch (IOException) { }
            }
            return await Completion;
        }

        public async ValueTask DisposeAsync()
        {
            pipe.Dispose();
            // Disposal waits at most 5 seconds for the worker to exit and then returns regardless.
            await Task.WhenAny(worker, Task.Delay(5000));
        }
    }
}
