/*
 * Runs an extension script in a child PowerShell process. RunAsync checks the selection, elevation
 * and parameters, then re-reads the reviewed text. RunContentAsync starts the process with a fixed
 * loader and sends the script and a JSON payload through standard input. Both output streams are
 * drained concurrently and capped, and a linked token ends the run on cancellation or after ten
 * minutes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
namespace RENDAREN.MMC.Hosting;

/// <summary>Executes reviewed extension scripts in a separate Windows PowerShell process.</summary>
internal static class ExtensionRunner
{
    /// <summary>
    /// Output carries standard error only when the run counts as failed.
    /// </summary>
    internal sealed record Result(bool Succeeded, string Output);

    /// <summary>Executes a reviewed script after checking the selection, elevation and parameters.</summary>
    public static async Task<Result> RunAsync(ExtensionCatalog catalog, ExtensionScript script, ExtensionContext context, CancellationToken cancellation, IReadOnlyDictionary<string, string>? parameters = null)
    {
        if (!script.Matches(context)) throw new InvalidOperationException(Strings.Extensions_SelectionChanged);
        if (script.Admin && !ExtensionCatalog.IsElevated) throw new UnauthorizedAccessException(Strings.Extensions_AdminRequired);
        IReadOnlyDictionary<string, string> arguments = script.ValidateParameters(parameters);
        // ReadReviewed runs last, so an edit made since Reload raises InvalidDataException instead
        // of executing.
        return await RunContentAsync(catalog.ReadReviewed(script), context, cancellation, arguments).ConfigureAwait(false);
    }

    internal static async Task<Result> RunContentAsync(string content, ExtensionContext context, CancellationToken cancellation, IReadOnlyDictionary<string, string>? parameters = null)
    {
        cancellation.ThrowIfCancellationRequested();
        // The loader splits stdin at the first NUL into script text and JSON, and sets the Context
        // as read-only $RendarenContext. It splats Parameters as strings and merges all streams
        // into 240-column text. It exits 1 if anything was thrown or $Error is non-empty.
        const string Loader =
            "[Console]::InputEncoding = [Text.Encoding]::UTF8\r\n" +
            "[Console]::OutputEncoding = [Text.Encoding]::UTF8\r\n" +
            "$inputText = [Console]::In.ReadToEnd()\r\n" +
            "$parts = $inputText.Split([char]0, 2)\r\n" +
            "$ErrorActionPreference = 'Stop'\r\n" +
            "try {\r\n" +
            "    $payload = $parts[1] | ConvertFrom-Json\r\n" +
            "    Set-Variable -Name RendarenContext -Value $payload.Context -Option ReadOnly\r\n" +
            "    $arguments = @{}\r\n" +
            "    foreach ($property in $payload.Parameters.PSObject.Properties) { $arguments[$property.Name] = [string]$property.Value }\r\n" +
            "    & ([ScriptBlock]::Create($parts[0])) @arguments *>&1 | Out-String -Stream -Width 240 | Write-Output\r\n" +
            "    if ($Error.Count -gt 0) { exit 1 }\r\n" +
            "} catch { [Console]::Error.WriteLine($_.ToString()); exit 1 }";
        // With UseShellExecute off, "pwsh" is resolved from PATH, while on Windows an absolute
        // system path is used.
        ProcessStartInfo start = new(OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe") : "pwsh") {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.System) : Path.GetTempPath()
        };
        // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode.
        foreach (string argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(Loader)) })
            start.ArgumentList.Add(argument);
        using Process process = new() { StartInfo = start };
        process.Start();
        using CancellationTokenSource watchdog = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        watchdog.CancelAfter(TimeSpan.FromMinutes(10));
        // Both pipes are drained before any input is written, so a child filling one pipe cannot
        // stall while this side waits.
        Task<string> output = ReadBoundedAsync(process.StandardOutput, watchdog.Token), error = ReadBoundedAsync(process.StandardError, watchdog.Token);
        try
        {
            // The payload is, for example, Get-Date\0{"Context":…,"Parameters":{}}. Closing stdin
            // lets ReadToEnd in the loader return.
            await process.StandardInput.WriteAsync((content + "\0" + JsonSerializer.Serialize(new { Context = context, Parameters = parameters ?? new Dictionary<string, string>() })).AsMemory(), watchdog.Token).ConfigureAwait(false);
            process.StandardInput.Close();
            await process.WaitForExitAsync(watchdog.Token).ConfigureAwait(false);
            string stdout = await output.ConfigureAwait(false), stderr = await error.ConfigureAwait(false);
            // Non-blank stderr fails the run unless it is CLIXML without an error record, so
            // serialized non-error records such as progress are tolerated.
            bool failed = process.ExitCode != 0 || !string.IsNullOrWhiteSpace(stderr) && (!stderr.TrimStart().StartsWith("#< CLIXML", StringComparison.Ordinal) || stderr.Contains("S=\"Error\"", StringComparison.Ordinal));
            return new Result(!failed, stdout + (failed ? Environment.NewLine + stderr : ""));
        }
        finally
        {
            // The finally block runs on success, failure and timeout: it stops the readers and
            // kills any still-running process tree before disposal.
            watchdog.Cancel();
            if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync().ConfigureAwait(false); }
            try { await Task.WhenAll(output, error).ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Reads to end of stream even past the cap so the child never blocks on a full pipe. With
    /// 1,048,000 characters kept and 4,096 read, for example, it appends 576, and the truncation
    /// note is added once at the end.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken cancellation)
    {
        StringBuilder result = new();
        char[] buffer = new char[4096];
        bool truncated = false;
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), cancellation).ConfigureAwait(false)) > 0)
        {
            int remaining = Math.Max(0, 1024 * 1024 - result.Length);
            result.Append(buffer, 0, Math.Min(read, remaining));
            truncated |= read > remaining;
        }
        if (truncated) result.AppendLine().Append(Strings.Extensions_OutputTruncated);
        return result.ToString();
    }
}
