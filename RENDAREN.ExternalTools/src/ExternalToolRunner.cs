/*
 * Runs catalogued command-line tools from a located installation and captures their output. Each
 * argument builder accepts only the tool ids it names, validates process ids, paths, hosts and
 * counts, and returns a fixed argument string. The Run wrappers call a builder and hand its string
 * to RunCoreAsync, together with the publisher and licence flags and a timeout. RunCoreAsync
 * starts the process without a shell and reads standard output in chunks up to 32 MiB while
 * standard error is read alongside. It kills the process tree on timeout or cancellation.
 * CaptureTriageAsync also checks that the dump was written, and RunAsync resolves a tool by id and
 * passes the request's own arguments.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace RENDAREN.ExternalTools;

/// <summary>
/// Starts an approved Sysinternals executable with a fixed argument profile and captures its output.
/// The argument builders validate their input and throw before anything is started.
/// </summary>
public static class ExternalToolRunner
{
    /// <summary>
    /// The 32 MiB limit applies to standard output, which is read into memory.
    /// </summary>
    const int MaxOutputBytes = 32 * 1024 * 1024;
    static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Debug capture runs for a fixed 30-second window. Reaching the window's end counts as a
    /// normal finish, not a timeout.
    /// </summary>
    static readonly TimeSpan DebugCaptureWindow = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Tool only checks for null. Any id outside the switch throws NotSupportedException through
    /// Unsupported.
    /// </summary>
    public static string ReadOnlyArguments(ExternalTool tool) => Tool(tool).Id switch
    {
        "autorunsc" => "-accepteula -nobanner -a * -x",
        "coreinfo" => "-accepteula -nobanner -c -f -g -l -n",
        "pendmoves" or "pipelists" => "-accepteula -nobanner",
        _ => throw Unsupported(tool)
    };

    /// <summary>
    /// Pid rejects zero and negative ids before the string is built.
    /// </summary>
    public static string DebugOutputArguments(ExternalTool tool, int processId) =>
        Tool(tool).Id == "dbgviewcli" ? $"-accepteula -nobanner -csv -p {Pid(processId)}" : throw Unsupported(tool);

    /// <summary>
    /// handle takes the id after -p, while listdlls takes the bare id.
    /// </summary>
    public static string ProcessEvidenceArguments(ExternalTool tool, int processId) => Tool(tool).Id switch
    {
        "handle" => $"-accepteula -nobanner -a -v -p {Pid(processId)}",
        "listdlls" => $"-accepteula -nobanner -v {Pid(processId)}",
        _ => throw Unsupported(tool)
    };

    public static string ServicePermissionArguments(ExternalTool tool, string serviceName)
    {
        if (Tool(tool).Id != "accesschk") throw Unsupported(tool);
        // This rejects blank names, names longer than 256 characters, and names with a quote,
        // slash, backslash or control character, so the name cannot break out of the quoted
        // argument.
        if (string.IsNullOrWhiteSpace(serviceName) || serviceName.Length > 256 || serviceName.Any(c => c is '"' or '/' or '\\' || char.IsControl(c)))
            throw new ArgumentException("The service name is not valid.", nameof(serviceName));
        return $"-accepteula -nobanner -c -l \"{serviceName}\"";
    }

    public static string FileEvidenceArguments(ExternalTool tool, string fullPath) =>
        Tool(tool).Id == "sigcheck" ? $"-accepteula -nobanner -a -h -c {FullPath(fullPath, nameof(fullPath))}" : throw Unsupported(tool);

    /// <summary>
    /// The same output path is where CaptureTriageAsync later looks for the dump.
    /// </summary>
    public static string TriageCaptureArguments(ExternalTool tool, int processId, string outputPath) =>
        Tool(tool).Id == "procdump" ? $"-accepteula -mp {Pid(processId)} {FullPath(outputPath, nameof(outputPath))}" : throw Unsupported(tool);

    public static string TcpPingArguments(ExternalTool tool, string host, int port, int count)
    {
        if (Tool(tool).Id != "psping") throw Unsupported(tool);
        // CheckHostName recognises DNS names, IPv4 and IPv6 addresses. Anything else, including an
        // empty string, is Unknown.
        var kind = Uri.CheckHostName(host);
        if (kind == UriHostNameType.Unknown) throw new ArgumentException("The host name is not valid.", nameof(host));
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        if (count is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(count));
        // IPv6 addresses are bracketed so that the port colon is unambiguous. For example, "::1"
        // with port 443 becomes "[::1]:443".
        return $"-accepteula -nobanner -n {count} {(kind == UriHostNameType.IPv6 ? $"[{host}]" : host)}:{port}";
    }

    public static string NtfsFileArguments(ExternalTool tool, string fullPath) =>
        Tool(tool).Id is "streams" or "findlinks" ? $"-accepteula -nobanner {FullPath(fullPath, nameof(fullPath))}" : throw Unsupported(tool);

    /// <summary>
    /// Each wrapper builds its arguments before calling RunCoreAsync, so invalid input throws from
    /// the call itself and no process starts.
    /// </summary>
    public static Task<ExternalToolRunResult> RunReadOnlyAsync(ExternalTool tool, ExternalToolInstallation installation,
        bool trustedPublisher, bool userAcceptedLicense, CancellationToken cancellationToken = default) =>
        RunCoreAsync(tool, installation, ReadOnlyArguments(tool), trustedPublisher, userAcceptedLicense, DefaultTimeout, cancellationToken);

    /// <summary>
    /// Only debug output passes window: true and a live progress sink.
    /// </summary>
    public static Task<ExternalToolRunResult> RunDebugOutputAsync(ExternalTool tool, ExternalToolInstallation installation, int processId,
        bool trustedPublisher, bool userAcceptedLicense, CancellationToken cancellationToken = default, IProgress<ExternalToolRunResult>? live = null) =>
        RunCoreAsync(tool, installation, DebugOutputArguments(tool, processId), trustedPublisher, userAcceptedLicense, DebugCaptureWindow, cancellationToken, window: true, live);

    public static Task<ExternalToolRunResult> RunProcessEvidenceAsync(ExternalTool tool, ExternalToolInstallation installation, int processId,
        bool trustedPublisher, bool userAcceptedLicense, CancellationToken cancellationToken = default) =>
        RunCoreAsync(tool, installation, ProcessEvidenceArguments(tool, processId), trustedPublisher, userAcceptedLicense, DefaultTimeout, cancellationToken);

    public static Task<ExternalToolRunResult> RunServicePermissionsAsync(ExternalTool tool, ExternalToolInstallation installation, string serviceName,
        bool trustedPublisher, bool userAcceptedLicense, CancellationToken cancellationToken = default) =>
        RunCoreAsync(tool, installation, ServicePermissionArguments(tool, serviceName), trustedPublisher, userAcceptedLicense, DefaultTimeout, cancellationToken);

    public static Task<ExternalToolRunResult> RunFileEvidenceAsync(ExternalTool tool, ExternalToolInstallation installation, string fullPath,
        bool trustedPublisher, bool userAcceptedLicense, CancellationToken cancellationToken = default) =>
        RunCoreAsync(tool, installation, FileEvidenceArguments(tool, fullPath), trustedPublisher, userAcceptedLicense, DefaultTimeout, cancellationToken);

    public static Task<ExternalToolRunResult> RunTcpPingAsync(ExternalTool tool, ExternalToolInstallation installation, string host, int port, int count,
        bool trustedPublisher, bool userAcceptedLicense, CancellationToken cancellationToken = default) =>
        RunCoreAsync(tool, installation, TcpPingArguments(tool, host, port, count), trustedPublisher, userAcceptedLicense, DefaultTimeout, cancellationToken);

    public static Task<ExternalToolRunResult> RunNtfsFileAsync(ExternalTool tool, ExternalToolInstallation installation, string fullPath,
        bool trustedPublisher, bool userAcceptedLicense, CancellationToken cancellationToken = default) =>
        RunCoreAsync(tool, installation, NtfsFileArguments(tool, fullPath), trustedPublisher, userAcceptedLicense, DefaultTimeout, cancellationToken);

    public static async Task<ExternalToolCaptureResult> CaptureTriageAsync(ExternalTool tool, ExternalToolInstallation installation, int processId,
        string outputPath, bool trustedPublisher, bool userAcceptedLicense, CancellationToken cancellationToken = default)
    {
        // The tool's exit code is not checked here. Success is judged by the dump file alone.
        var result = await RunCoreAsync(tool, installation, TriageCaptureArguments(tool, processId, outputPath), trustedPublisher, userAcceptedLicense,
            DefaultTimeout, cancellationToken).ConfigureAwait(false);
        var dump = new FileInfo(outputPath);
        // A missing or empty dump fails with the exit code and standard error. Trim drops the
        // trailing space when standard error is empty.
        if (!dump.Exists || dump.Length == 0)
            throw new InvalidOperationException($"{tool.Name} wrote no dump (exit code {result.ExitCode}). {result.StandardError}".Trim());
        return new(tool.Id, result.ExecutableVersion, result.CapturedAtUtc, dump.FullName, dump.Length, result.StandardError);
    }

    /// <summary>Runs a catalogued tool found on this machine; the Suite licence must have been accepted.</summary>
    public static async Task<ExternalToolRunResult> RunAsync(ExternalToolRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var tool = SysinternalsCatalog.Find(request.ToolId) ?? throw new ArgumentException($"Unknown external tool '{request.ToolId}'.", nameof(request));
        // Discover runs on the thread pool, and the token only prevents it from starting. A null
        // result means the tool was not found.
        var installation = await Task.Run(() => ExternalToolLocator.Discover(tool), cancellationToken).ConfigureAwait(false)
            ?? throw new FileNotFoundException($"{tool.Name} is not installed or not signed by Microsoft.", tool.ExecutableForCurrentArchitecture);
        // The publisher flag comes from the discovered installation and the licence flag from
        // SysinternalsLicense, not from the caller.
        return await RunCoreAsync(tool, installation, request.Arguments, installation.Trusted, SysinternalsLicense.IsAccepted,
            request.Timeout ?? DefaultTimeout, cancellationToken).ConfigureAwait(false);
    }

    static async Task<ExternalToolRunResult> RunCoreAsync(ExternalTool tool, ExternalToolInstallation installation, string arguments,
        bool trustedPublisher, bool userAcceptedLicense, TimeSpan timeout, CancellationToken cancellationToken,
        bool window = false, IProgress<ExternalToolRunResult>? live = null)
    {
        ArgumentNullException.ThrowIfNull(installation);
        // Both the caller's flag and the installation's own flag must be set.
        if (!trustedPublisher || !installation.Trusted)
            throw new UnauthorizedAccessException($"{tool.Name} is not a trusted Microsoft-signed executable.");
        if (!userAcceptedLicense)
            throw new InvalidOperationException("The Sysinternals license terms have not been accepted.");
        // Checking here means a call that is already cancelled never launches a process.
        cancellationToken.ThrowIfCancellationRequested();
        var version = installation.Version ?? "";
        var capturedAt = DateTimeOffset.UtcNow;
        // UseShellExecute must be false for output to be redirected. The working directory is the
        // executable's folder.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(installation.Path, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(installation.Path) ?? ""
            }
        };
        process.Start();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One linked token covers both caller cancellation and the timeout.
        limit.CancelAfter(timeout);
        // Stop kills the whole process tree. Errors from a process that exits at the same moment
        // are ignored.
        void Stop() { try { if (!process.HasExited) process.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or AggregateException) { } }
        // The registration calls Stop when either source cancels. The killed tool's pipes close,
        // which ends the reads below.
        using var stop = limit.Token.Register(Stop);
        // Standard error is drained at the same time, so a full error pipe cannot stall the tool
        // while standard output is read.
        var error = process.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        // The read takes no token. It ends when the tool exits or is killed and its output pipe
        // closes.
        while ((read = await process.StandardOutput.BaseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
        {
            // For example, with 10 bytes left under the limit, an 81920-byte chunk goes over it.
            // The tool is killed and the call throws without returning the buffered output.
            if (output.Length + read > MaxOutputBytes)
            {
                Stop();
                throw new InvalidDataException($"{tool.Name} returned more than {MaxOutputBytes / 1048576} MB of output.");
            }
            output.Write(buffer, 0, read);
            // Each live report carries a copy of all output so far, with exit code 0 and empty
            // standard error.
            live?.Report(new(tool.Id, version, capturedAt, 0, output.ToArray(), ""));
        }
        var standardError = await error.ConfigureAwait(false);
        process.WaitForExit();
        // Caller cancellation takes precedence over the timeout and surfaces as
        // OperationCanceledException.
        cancellationToken.ThrowIfCancellationRequested();
        // In window mode the timeout is the expected end, so the output gathered so far is
        // returned with exit code 0.
        if (limit.IsCancellationRequested && !window)
            throw new TimeoutException($"{tool.Name} did not finish within {timeout.TotalSeconds:0} seconds.");
        return new(tool.Id, version, capturedAt, limit.IsCancellationRequested ? 0 : process.ExitCode, output.ToArray(), standardError);
    }

    static ExternalTool Tool(ExternalTool tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        return tool;
    }

    static NotSupportedException Unsupported(ExternalTool tool) => new($"{tool.Name} has no approved argument profile for this capture.");

    /// <summary>
    /// For example, 0 or -5 throw ArgumentOutOfRangeException, while 1234 is returned unchanged.
    /// </summary>
    static int Pid(int processId) => processId > 0 ? processId : throw new ArgumentOutOfRangeException(nameof(processId));

    /// <summary>
    /// The path must be fully qualified and free of quotes, and it is returned wrapped in quotes.
    /// For example, C:\Temp\a b.dmp becomes "C:\Temp\a b.dmp", while a relative a.dmp is rejected.
    /// </summary>
    static string FullPath(string path, string name) =>
        !string.IsNullOrWhiteSpace(path) && path.IndexOf('"') < 0 && Path.IsPathFullyQualified(path)
            ? $"\"{path}\"" : throw new ArgumentException("A fully qualified path is required.", name);
}
