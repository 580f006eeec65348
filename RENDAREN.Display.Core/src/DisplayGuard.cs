/*
 * Acts as the helper side of a preview session. It checks the pipe name, connects to the owner's
 * pipe within ten seconds, and hands the stream to the session loop. Commands are read as
 * LF-terminated JSON under a size cap. Failures go to a per-user log that is emptied once it
 * passes 128 KiB.
 */
namespace RENDAREN.Display;

public sealed record GuardCommand(string Action, DisplayChange? Change = null, DisplayProfile? Profile = null, string? ExpectedFingerprint = null);
public sealed record GuardReply(string Status, DisplayState? State = null, string? Error = null, int Seconds = 0);

public static partial class DisplayGuard
{
    public static async Task<T> ReadAsync<T>(StreamReader reader, CancellationToken token)
    {
        var line = new System.Text.StringBuilder();
        // Reading one character per call leaves the reader just past the LF, so the next call
        // starts at the next command.
        var character = new char[1];
        // Every command is one compact JSON document terminated by LF.
        while (true)
        {
            if (await reader.ReadAsync(character.AsMemory(), token) == 0)
            {
                // End of stream with nothing buffered throws, but a final line without an LF is
                // still parsed.
                if (line.Length == 0) throw new IOException("The preview connection closed.");
                break;
            }
            if (character[0] == '\n') break;
            // The cap is checked before appending, so the text never exceeds 262,144 characters.
            if (line.Length == 256 * 1024) throw new InvalidOperationException("Display request is too large.");
            line.Append(character[0]);
        }
        // The JSON literal null deserializes to null and is rejected.
        return System.Text.Json.JsonSerializer.Deserialize<T>(line.ToString())
            ?? throw new InvalidOperationException("Invalid display request.");
    }

    public static async Task<int> ConnectWorkerAsync(string pipeName, Func<bool> allowed)
    {
        // A name without the prefix, or longer than 100 characters, returns 64 without connecting.
        if (!pipeName.StartsWith("rendaren-display-", StringComparison.Ordinal) || pipeName.Length > 100) return 64;
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await pipe.ConnectAsync(timeout.Token);
        return await RunAsync(pipe, new NativeDisplay(), allowed);
    }

    private static void WriteFailure(string error)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Display");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "rollback.log");
            if (File.Exists(path) && new FileInfo(path).Length > 128 * 1024) File.WriteAllText(path, "");
            File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " " + error + Environment.NewLine);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// With leaveOpen set to true, disposing the writer flushes without closing the pipe, and UTF-8
    /// is written without a BOM.
    /// </summary>
    private sealed class PipeWriter(Stream stream) : StreamWriter(stream, new System.Text.UTF8Encoding(false), 4096, true)
    {
        protected override void Dispose(bool disposing)
        {
            // The owner may close its pipe after failure/cancel; best-effort reply only.
            try { base.Dispose(disposing); } catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
        }
    }
}
