/*
 * Forwards a console file (.msc or .mmcx) opened on the command line to an already running
 * instance over a named pipe scoped to the session and user. TryParse splits the console path and
 * its raw arguments from the command line, TryForward sends them as one JSON line and waits for an
 * "ok" reply, and Listen runs the receiving end, checking each request again before opening it on
 * the UI thread. ReadBoundedLineAsync caps line length on both sides. Crash references are
 * resolved separately into dump file lists, and a development helper starts the service worker
 * from the build tree before asking the server.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace RENDAREN.App;

static class ConsoleForwarding {
    /// <summary>
    /// The longest request line, in characters, that the listener accepts before it rejects the
    /// message.
    /// </summary>
    internal const int MaxRequestLineLength = 36928;

    /// <summary>
    /// Built from the session id and the user's SID (or user name off Windows), so only instances
    /// in the same session and account find each other.
    /// </summary>
    static string PipeName => $"RENDAREN.App.{Process.GetCurrentProcess().SessionId}.{(OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : Environment.UserName)}";

    public static bool TryParse(string[] args, out string path, out string arguments) {
        path = ""; arguments = "";
        if (args.Length == 0 ||
            (!args[0].EndsWith(".msc", StringComparison.OrdinalIgnoreCase) &&
             !args[0].EndsWith(".mmcx", StringComparison.OrdinalIgnoreCase)))
            return false;
        path = args[0];
        // The console's arguments follow its file, wherever it stands (after --gui, say).
        var rest = Environment.CommandLine;
        // GetCommandLineArgs includes the program name at index 0, so skipping index + 1 tokens
        // drops the program and everything up to and including the console path; for app.exe --gui
        // c:\a.msc /x the index is 2, three tokens are skipped and "/x" remains.
        for (var skip = Array.IndexOf(Environment.GetCommandLineArgs(), path); skip >= 0; skip--) rest = SkipToken(rest);
        arguments = rest.Trim();
        return true;
    }

    /// <summary>
    /// On Windows, paths starting with a slash or backslash are refused before the fully-qualified
    /// check; the path is capped at 2048 characters and the arguments at 4096.
    /// </summary>
    internal static bool IsForwardableConsole(string path, string arguments)
        => !string.IsNullOrWhiteSpace(path) && path.Length <= 2048 && (path[0] is not ('/' or '\\') || !OperatingSystem.IsWindows()) &&
           Path.IsPathFullyQualified(path) &&
           (path.EndsWith(".msc", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".mmcx", StringComparison.OrdinalIgnoreCase)) &&
           arguments is not null && arguments.Length <= 4096;

    public static bool TryForward(string path, string arguments)
        => TryForwardTo(path, arguments, PipeName, TimeSpan.FromSeconds(5));

    internal static bool TryForwardTo(string path, string arguments,
        string pipeName, TimeSpan timeout) {
        try {
            // The path is normalized first so the check and the message both use the same absolute
            // form.
            var fullPath = Path.GetFullPath(path);
            if (!IsForwardableConsole(fullPath, arguments)) return false;
            using var deadline = new CancellationTokenSource(timeout);
            using var pipe = new NamedPipeClientStream(".", pipeName,
                PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // Connecting waits at most 1.5 seconds, within the overall deadline that also covers
            // the write and the reply.
            pipe.ConnectAsync(1500, deadline.Token).GetAwaiter().GetResult();
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                new Request(fullPath, arguments)) + "\n");
            pipe.WriteAsync(bytes, deadline.Token).AsTask().GetAwaiter().GetResult();
            using var reader = new StreamReader(pipe, Encoding.UTF8, true, 1024, leaveOpen: true);
            // The reply is capped at 16 characters; only an exact "ok" counts as forwarded.
            return ReadBoundedLineAsync(reader, 16, deadline.Token).GetAwaiter().GetResult() == "ok";
        } catch (Exception ex) when (ex is TimeoutException or IOException or InvalidDataException or
            UnauthorizedAccessException or OperationCanceledException or ArgumentException or
            NotSupportedException) { return false; }
    }

    /// <summary>
    /// Reads one character at a time up to the first CR or LF and returns the text before it. More
    /// than maximumChars characters without a line break throws InvalidDataException; end of stream
    /// returns what was read, or null if nothing was.
    /// </summary>
    internal static async Task<string?> ReadBoundedLineAsync(StreamReader reader,
        int maximumChars, CancellationToken token) {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumChars);
        var line = new StringBuilder(Math.Min(maximumChars, 1024));
        var character = new char[1];
        while (await reader.ReadAsync(character.AsMemory(0, 1), token).ConfigureAwait(false) == 1) {
            var value = character[0];
            if (value is '\n' or '\r') return line.ToString();
            // The check runs before appending, so exactly maximumChars characters are allowed;
            // with 16, "ok" plus a newline returns "ok".
            if (line.Length == maximumChars)
                throw new InvalidDataException("Console forwarding message is too large.");
            line.Append(value);
        }
        return line.Length == 0 ? null : line.ToString();
    }

    /// <summary>
    /// Serves one client at a time on a background task until the control is disposed, creating a
    /// new single-instance pipe server for each connection.
    /// </summary>
    public static void Listen(Control ui, Action<string, string> open) {
        Task.Run(async () => {
            while (!ui.IsDisposed)
                try {
                    using var pipe = new NamedPipeServerStream(PipeName,
                        PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe, Encoding.UTF8, true, 1024, leaveOpen: true);
                    // Declared outside the timeout block so the reply can be written after it; the
                    // using below disposes it before the reader and pipe.
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
                    using var _ = writer;
                    string reply;
                    using (var readTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5))) {
                        var line = await ReadBoundedLineAsync(reader, MaxRequestLineLength, readTimeout.Token);
                        var request = JsonSerializer.Deserialize<Request>(line ?? "");
                        // The file must also exist and the control must have a window handle,
                        // because the open call is posted with BeginInvoke.
                        reply = request is not null &&
                            IsForwardableConsole(request.Path, request.Arguments) &&
                            File.Exists(request.Path) && ui.IsHandleCreated
                            ? "ok" : "rejected";
                        if (reply == "ok") {
                            // Posted to the UI thread without waiting, so the reply goes out
                            // before the console is opened.
                            ui.BeginInvoke(new Action(() => open(request!.Path, request.Arguments)));
                        }
                    }
                    await writer.WriteLineAsync(reply);
                } catch (IOException) when (!ui.IsDisposed) {
                    await Task.Delay(1000);
                } catch (Exception ex) when (ex is JsonException or InvalidDataException or
                    ObjectDisposedException or InvalidOperationException or OperationCanceledException) {
                }
        });
    }

    /// <summary>
    /// Drops the first token: a quoted token ends at its closing quote, otherwise at the first
    /// space; with no terminator the result is empty.
    /// </summary>
    private static string SkipToken(string line) {
        line = line.TrimStart();
        if (line.Length == 0) return line;
        int i = line[0] == '"' ? line.IndexOf('"', 1) : line.IndexOf(' ');
        return i < 0 ? "" : line[(i + 1)..];
    }

    /// <summary>
    /// Field names Path and Arguments form the JSON on the pipe and must match on both ends.
    /// </summary>
    sealed record Request(string Path, string Arguments);
}

/// <summary>
/// Resolves a crash dump, a Windows Error Reporting report or report folder
/// into the dump files it refers to.
/// </summary>
static class CrashReferences {
    /// <summary>
    /// The reference must be fully qualified after environment expansion. Dump files return
    /// themselves if they exist. A .wer file returns the dumps it names; if it names none, only
    /// Report.wer falls back to its folder. Other paths must lie under \Microsoft\Windows\WER\, and
    /// a file there stands for its folder.
    /// </summary>
    public static IReadOnlyList<string> Resolve(string reference) {
        reference = Environment.ExpandEnvironmentVariables(reference);
        if (!Path.IsPathFullyQualified(reference)) return Array.Empty<string>();
        var path = Path.GetFullPath(reference);
        var extension = Path.GetExtension(path);
        if (extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".mdmp", StringComparison.OrdinalIgnoreCase))
            return File.Exists(path) ? [path] : Array.Empty<string>();
        if (extension.Equals(".wer", StringComparison.OrdinalIgnoreCase)) {
            if (!File.Exists(path)) return Array.Empty<string>();
            var files = ReportFiles(path, out var hasDumpReferences);
            // Once a report names any dump, its list is returned as is, even when none of the
            // named files exist.
            if (hasDumpReferences) return files;
            if (!Path.GetFileName(path).Equals("Report.wer", StringComparison.OrdinalIgnoreCase))
                return Array.Empty<string>();
            path = Path.GetDirectoryName(path)!;
        }
        else {
            if (!path.Contains(@"\Microsoft\Windows\WER\", StringComparison.OrdinalIgnoreCase))
                return Array.Empty<string>();
            if (File.Exists(path))
                path = Path.GetDirectoryName(path)!;
        }
        if (!Directory.Exists(path)) return Array.Empty<string>();
        var wer = path.IndexOf(@"\Microsoft\Windows\WER\", StringComparison.OrdinalIgnoreCase);
        if (wer >= 0) {
            var parts = path[(wer + @"\Microsoft\Windows\WER\".Length)..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // Folders inside WER must be at least one level below ReportArchive or ReportQueue;
            // WER\ReportArchive\AppCrash_x passes, WER\ReportArchive alone does not.
            if (parts.Length < 2 || (!parts[0].Equals("ReportArchive", StringComparison.OrdinalIgnoreCase) &&
                !parts[0].Equals("ReportQueue", StringComparison.OrdinalIgnoreCase)))
                return Array.Empty<string>();
        }
        // Only the folder's top level is searched, and results are sorted case-insensitively.
        return Directory.EnumerateFiles(path)
            .Where(p => Path.GetExtension(p).Equals(".dmp", StringComparison.OrdinalIgnoreCase) ||
                         Path.GetExtension(p).Equals(".mdmp", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    static IReadOnlyList<string> ReportFiles(string report, out bool hasDumpReferences) {
        hasDumpReferences = false;
        // Reports over 1 MiB yield nothing, and at most 10,000 lines are read.
        if (new FileInfo(report).Length > 1024 * 1024) return Array.Empty<string>();
        var files = new List<string>();
        foreach (var line in File.ReadLines(report).Take(10_000)) {
            var equals = line.IndexOf('=');
            if (equals < 0) continue;
            var key = line[..equals];
            // Only keys that start with File and end in .Path or .CabName are read.
            if (!key.StartsWith("File", StringComparison.OrdinalIgnoreCase) ||
                (!key.EndsWith(".Path", StringComparison.OrdinalIgnoreCase) &&
                 !key.EndsWith(".CabName", StringComparison.OrdinalIgnoreCase))) continue;
            var value = Environment.ExpandEnvironmentVariables(
                line[(equals + 1)..].Trim().Trim('"'));
            if (!Path.GetExtension(value).Equals(".dmp", StringComparison.OrdinalIgnoreCase) &&
                !Path.GetExtension(value).Equals(".mdmp", StringComparison.OrdinalIgnoreCase)) continue;
            // Set for any referenced dump, whether or not the file exists.
            hasDumpReferences = true;
            // Relative values are resolved against the report's own folder.
            var file = Path.GetFullPath(value, Path.GetDirectoryName(report)!);
            if (File.Exists(file)) files.Add(file);
        }
        return files.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}

static class DevelopmentServerConnection {
    /// <summary>
    /// Serializes the check-and-start of the worker so concurrent calls start at most one process
    /// at a time.
    /// </summary>
    private static readonly SemaphoreSlim startupGate = new(1, 1);
    private static Process? worker;

    /// <summary>
    /// True when a project file sits three folders above the binaries, as in a
    /// bin/Debug/&lt;target&gt; build layout.
    /// </summary>
    internal static bool IsBuildOutput
        => File.Exists(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "RENDAREN.App.csproj")));

    /// <summary>Asks RENDAREN.Service; a build output starts the service's worker from the build tree once, since no service is installed there.</summary>
    internal static async Task<RENDAREN.Core.ServerConnectionResponse> AskAsync(string operation, string? code, CancellationToken stop) {
        if (IsBuildOutput) {
            await startupGate.WaitAsync(stop);
            try {
                // Points at the sibling service project's Debug net48 build output.
                var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "RENDAREN.Service", "bin", "Debug", "net48", "RENDAREN.Service.exe"));
                // The worker is started again only when none was started or the earlier one has
                // exited, and only if the executable exists.
                if ((worker is null || worker.HasExited) && File.Exists(exe)) worker = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true });
            } finally { startupGate.Release(); }
        }
        return await RENDAREN.Core.ServerConnection.AskAsync(operation, code, stop);
    }
}
