using System.ComponentModel;
using System.Diagnostics;

namespace RENDAREN.Collector;

/// <summary>Runs a tool of the system without a shell, the arguments one by one; at most
/// <c>maxOutput</c> characters of what it writes are kept. A tool that is not there gives null.</summary>
public sealed class SystemCommandRunner(int maxOutput = 4 * 1024 * 1024) : ICommandRunner
{
    public async Task<CommandResult> RunAsync(string file, IReadOnlyList<string> arguments, TimeSpan limit, CancellationToken stop)
    {
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true, CreateNoWindow = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // The output is parsed: the tools speak the C locale.
        if (!OperatingSystem.IsWindows()) start.Environment["LC_ALL"] = "C";

        using var process = new Process { StartInfo = start };
        try { process.Start(); }
        catch (Win32Exception) { return null!; }
        process.StandardInput.Close();

        var output = ReadAsync(process.StandardOutput);
        var errors = ReadAsync(process.StandardError);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(limit);
        var ended = Task.Run(process.WaitForExit);
        var timedOut = await Task.WhenAny(ended, Task.Delay(Timeout.Infinite, timeout.Token)) != ended;
        if (timedOut)
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            stop.ThrowIfCancellationRequested();
        }
        var text = await output;
        await errors;
        return new CommandResult(timedOut ? -1 : process.ExitCode, text, timedOut);
    }

    async Task<string> ReadAsync(StreamReader reader)
    {
        var kept = new System.Text.StringBuilder();
        var buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
            kept.Append(buffer, 0, Math.Min(read, Math.Max(0, maxOutput - kept.Length)));
        return kept.ToString();
    }
}
