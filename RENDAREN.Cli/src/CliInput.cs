using System.Text;

namespace RENDAREN.Cli;

/// <summary>
/// Where answers come from, read once and held. Reading a stream and asking it for declared
/// content are not the same question: a redirected file with no content and a console are
/// different, and an application that does not say which it reads cannot be used in a pipe
/// without guessing.
/// </summary>
public sealed class CliInput
{
    public CliInput(TextReader reader, CliInputKind kind) { this.reader = reader; Kind = kind; }

    public CliInputKind Kind { get; }

    /// <summary>
    /// One line, waiting at most for the time allowed. The read itself is on a background task,
    /// abandoned on timeout - a thread blocked in a native read cannot be cancelled, and leaving
    /// it is the only honest option left.
    /// </summary>
    public string? ReadLine(TimeSpan limit, CancellationToken stop)
    {
        if (Kind == CliInputKind.None) return null;
        pending ??= Task.Run(() => reader.ReadLine(), CancellationToken.None);
        if (!pending.Wait(limit > TimeSpan.Zero ? limit : TimeSpan.Zero, stop)) throw new TimeoutException();
        var result = pending.Result;
        pending = null;
        return result;
    }

    /// <summary>
    /// One secret from a console, which is the one place a line may be read without it being
    /// echoed. Nothing read here is ever shown or kept.
    /// </summary>
    public string? ReadSecret(TimeSpan limit, CancellationToken stop)
    {
        if (Kind != CliInputKind.Console) return ReadLine(limit, stop);
        var text = new StringBuilder();
        var deadline = Environment.TickCount64 + (long)limit.TotalMilliseconds;
        while (true)
        {
            stop.ThrowIfCancellationRequested();
            if (Environment.TickCount64 > deadline) throw new TimeoutException();
            if (!Console.KeyAvailable) { stop.WaitHandle.WaitOne(30); continue; }
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) return text.ToString();
            if (key.Key == ConsoleKey.Backspace) { if (text.Length > 0) text.Length--; continue; }
            if (!char.IsControl(key.KeyChar)) text.Append(key.KeyChar);
        }
    }

    private readonly TextReader reader;
    private Task<string?>? pending;
}
